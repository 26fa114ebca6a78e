using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Brinevex.Data
{
    /// <summary>
    /// Base of the SQL Server repositories. Every call opens its own connection and runs in
    /// autocommit; results are read completely before it returns.
    /// </summary>
    public abstract class Repository
    {
        /// <summary>
        /// First column of the first row converted to T; default(T) for no row or NULL.
        /// </summary>
        protected T Get<T>(string sql, params QueryParameter[] parameters)
        {
            return Get<T>(sql, (IEnumerable<QueryParameter>)parameters);
        }

        protected T Get<T>(string sql, IEnumerable<QueryParameter> parameters)
        {
            using (var connector = new Connector())
            {
                return connector.SelectValue<T>(sql, parameters);
            }
        }

        protected T Get<T>(string sql, IRowMapper<T> mapper)
        {
            return Get(sql, (IEnumerable<QueryParameter>)null, mapper);
        }

        /// <summary>
        /// Maps the first row only; default(T) when there is no row.
        /// </summary>
        protected T Get<T>(string sql, IEnumerable<QueryParameter> parameters, IRowMapper<T> mapper)
        {
            return Read(sql, parameters, reader => reader.Read() ? mapper.Map(reader) : default(T));
        }

        protected T Get<T>(string sql, QueryParameter p1, QueryParameter p2, IRowMapper<T> mapper)
        {
            return Get(sql, new[] { p1, p2 }, mapper);
        }

        /// <summary>
        /// First column of every row converted to T.
        /// </summary>
        protected IEnumerable<T> GetList<T>(string sql, params QueryParameter[] parameters)
        {
            using (var connector = new Connector())
            {
                return connector.Select<T>(sql, parameters);
            }
        }

        protected IEnumerable<T> GetList<T>(string sql, IRowMapper<T> mapper)
        {
            return GetList(sql, (IEnumerable<QueryParameter>)null, mapper);
        }

        protected IEnumerable<T> GetList<T>(string sql, IEnumerable<QueryParameter> parameters, IRowMapper<T> mapper)
        {
            using (var connector = new Connector())
            {
                return connector.Select(sql, parameters, mapper);
            }
        }

        protected IEnumerable<T> GetList<T>(string sql, QueryParameter p1, QueryParameter p2, IRowMapper<T> mapper)
        {
            return GetList(sql, new[] { p1, p2 }, mapper);
        }

        protected IEnumerable<T> GetList<T>(string sql, QueryParameter p1, QueryParameter p2, QueryParameter p3, IRowMapper<T> mapper)
        {
            return GetList(sql, new[] { p1, p2, p3 }, mapper);
        }

        protected IEnumerable<T> GetList<T>(string sql, IDataExtractor<T> extractor)
        {
            return GetList(sql, (IEnumerable<QueryParameter>)null, extractor);
        }

        /// <summary>
        /// Hands the unread reader to the extractor; its result is read before the reader closes.
        /// </summary>
        protected IEnumerable<T> GetList<T>(string sql, IEnumerable<QueryParameter> parameters, IDataExtractor<T> extractor)
        {
            return Read(sql, parameters, reader => extractor.Extract(reader).ToList());
        }

        protected IEnumerable<T> GetList<T, U>(string sql, IDataExtractor<T, U> extractor, U args)
        {
            return Read(sql, null, reader => extractor.Extract(reader, args).ToList());
        }

        /// <summary>
        /// Every row mapped onto a T by column name.
        /// </summary>
        protected IEnumerable<T> GetEntities<T>(string sql, params QueryParameter[] parameters)
        {
            return Read(sql, parameters, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(DataConversion.MapEntity<T>(reader));
                }
                return result;
            });
        }

        /// <summary>
        /// The first row mapped onto a T by column name; default(T) when there is no row.
        /// </summary>
        protected T GetEntity<T>(string sql, params QueryParameter[] parameters)
        {
            return Read(sql, parameters, reader => reader.Read() ? DataConversion.MapEntity<T>(reader) : default(T));
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        protected int Execute(string sql, params QueryParameter[] parameters)
        {
            return Execute(sql, (IEnumerable<QueryParameter>)parameters);
        }

        protected int Execute(string sql, IEnumerable<QueryParameter> parameters)
        {
            using (var connector = new Connector())
            {
                return connector.Execute(sql, parameters);
            }
        }

        private static TResult Read<TResult>(string sql, IEnumerable<QueryParameter> parameters, System.Func<SqlDataReader, TResult> read)
        {
            using (var connector = new Connector())
            {
                return connector.Read(sql, parameters, null, read);
            }
        }
    }
}
