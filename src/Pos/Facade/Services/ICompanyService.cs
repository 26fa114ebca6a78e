using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Import;
using Brinevex.Pos.Core.Models.Reporting;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface ICompanyService
    {
        Company GetCompany();
        void Save(Company company);
    }
}
