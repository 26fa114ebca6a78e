/*
 * Opens a connection and reports the outcome as a bool.
 */
namespace Brinevex.Pos.Facade.Services
{
    public interface IConnectionService
    {
        bool Connect();
    }
}
