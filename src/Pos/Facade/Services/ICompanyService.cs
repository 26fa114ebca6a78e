/*
 * Reads and saves the company's details.
 */
using Brinevex.Pos.Core.Models;

namespace Brinevex.Pos.Facade.Services
{
    public interface ICompanyService
    {
        Company GetCompany();
        void Save(Company company);
    }
}
