using System;

namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// A repository bound to one SQLite database file.
    /// </summary>
    public interface IDataRepository : IDisposable
    {
        string DataFile { get; set; }
    }
}
