using System.Collections.Generic;
using System.Data;

namespace Brinevex
{
    /// <summary>
    /// Reads a whole result set into a result of its own shape. The reader is passed unread;
    /// the extractor calls Read() itself. Shared by the SQL Server and the SQLite back ends.
    /// </summary>
    public interface IDataExtractor<T>
    {
        IEnumerable<T> Extract(IDataReader reader);
    }

    /// <summary>
    /// Extractor that takes an extra argument.
    /// </summary>
    public interface IDataExtractor<T, U>
    {
        IEnumerable<T> Extract(IDataReader reader, U args);
    }
}
