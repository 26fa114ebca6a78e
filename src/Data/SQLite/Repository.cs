using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// Base of the SQLite repositories, bound to the database file in <see cref="DataFile"/>.
    /// Every call opens its own connection and runs in autocommit; results are read completely
    /// before it returns.
    /// </summary>
    public abstract class Repository : IDataRepository
    {
        public string DataFile { get; set; }

        public virtual void Dispose()
        { }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        protected int Execute(string sql, params SQLiteQueryParameter[] parameters)
        {
            return Execute(sql, (IEnumerable<SQLiteQueryParameter>)parameters);
        }

        protected int Execute(string sql, IEnumerable<SQLiteQueryParameter> parameters)
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.Execute(sql, parameters, null);
            }
        }

        /// <summary>
        /// Returns the number of rows affected and gives the row id of the last insert.
        /// </summary>
        protected int Execute(string sql, IEnumerable<SQLiteQueryParameter> parameters, out long lastInsertRowId)
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.Execute(sql, parameters, null, out lastInsertRowId);
            }
        }

        /// <summary>
        /// First column of the first row converted to T; default(T) for no row or NULL.
        /// </summary>
        protected T Get<T>(string sql, params SQLiteQueryParameter[] parameters)
        {
            return Get<T>(sql, (IEnumerable<SQLiteQueryParameter>)parameters);
        }

        protected T Get<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters)
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.SelectValue<T>(sql, parameters);
            }
        }

        protected T Get<T>(string sql, IRowMapper<T> mapper)
        {
            return Get(sql, (IEnumerable<SQLiteQueryParameter>)null, mapper);
        }

        /// <summary>
        /// Maps the first row only; default(T) when there is no row.
        /// </summary>
        protected T Get<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters, IRowMapper<T> mapper)
        {
            return Read(sql, parameters, reader => reader.Read() ? mapper.Map(reader) : default(T));
        }

        /// <summary>
        /// First column of every row converted to T.
        /// </summary>
        protected IEnumerable<T> GetList<T>(string sql, params SQLiteQueryParameter[] parameters)
        {
            return Read(sql, parameters, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(DataConversion.ConvertTo<T>(reader.GetValue(0)));
                }
                return result;
            });
        }

        protected IEnumerable<T> GetList<T>(string sql, IRowMapper<T> mapper)
        {
            return GetList(sql, (IEnumerable<SQLiteQueryParameter>)null, mapper);
        }

        protected IEnumerable<T> GetList<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters, IRowMapper<T> mapper)
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.Select(sql, parameters, mapper);
            }
        }

        protected IEnumerable<T> GetList<T>(string sql, IDataExtractor<T> extractor)
        {
            return GetList(sql, (IEnumerable<SQLiteQueryParameter>)null, extractor);
        }

        /// <summary>
        /// Hands the unread reader to the extractor; its result is read before the reader closes.
        /// </summary>
        protected IEnumerable<T> GetList<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters, IDataExtractor<T> extractor)
        {
            return Read(sql, parameters, reader => extractor.Extract(reader).ToList());
        }

        protected IEnumerable<T> GetList<T, U>(string sql, IDataExtractor<T, U> extractor, U args)
        {
            return Read(sql, null, reader => extractor.Extract(reader, args).ToList());
        }

        private TResult Read<TResult>(string sql, IEnumerable<SQLiteQueryParameter> parameters, System.Func<SQLiteDataReader, TResult> read)
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.Read(sql, parameters, null, read);
            }
        }
    }
}
