/*
 * Internal repository whose OptimizeDatabase method has an empty body.
 */
using Brinevex.Data;

namespace Brinevex.Networking.Data
{
    internal class SystemRepository
    {
        internal void OptimizeDatabase()
        {
        }
    }
}
