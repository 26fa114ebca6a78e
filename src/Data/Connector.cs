using Brinevex.Data.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Brinevex.Data
{
    /// <summary>
    /// Runs statements against the SQL Server database chosen by <see cref="Connect"/>. A call
    /// given a transaction runs on that transaction's connection and leaves it open; a call
    /// without one opens, uses and closes its own connection. Results are read completely before
    /// the reader closes. A foreign-key violation is raised as <see cref="DataConstraintException"/>.
    /// </summary>
    public class Connector : IDisposable
    {
        private const int ForeignKeyViolation = 547;

        /// <summary>
        /// The connection string set by the last successful <see cref="Connect"/>.
        /// </summary>
        public static string ConnectionString { get; private set; }

        /// <summary>
        /// Opens a connection to validate the settings (throws when it fails) and keeps the
        /// connection string for every later connector.
        /// </summary>
        public void Connect(string server, string database, string userName, string password, int timeout)
        {
            string connectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Connect Timeout={4}",
                server, database, userName, password, timeout);

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
            }

            ConnectionString = connectionString;
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public int Execute(string sql, IEnumerable<QueryParameter> parameters = null, SqlTransaction transaction = null)
        {
            return Run(sql, parameters, transaction, command => command.ExecuteNonQuery());
        }

        public int Execute(string sql, QueryParameter p1, QueryParameter p2, SqlTransaction transaction)
        {
            return Execute(sql, new[] { p1, p2 }, transaction);
        }

        public int Execute(string sql, QueryParameter p1, QueryParameter p2, QueryParameter p3, QueryParameter p4, SqlTransaction transaction)
        {
            return Execute(sql, new[] { p1, p2, p3, p4 }, transaction);
        }

        /// <summary>
        /// First column of the first row converted to T; default(T) when there is no row or the
        /// value is NULL.
        /// </summary>
        public T SelectValue<T>(string sql, IEnumerable<QueryParameter> parameters = null, SqlTransaction transaction = null)
        {
            return Run(sql, parameters, transaction, command => DataConversion.ConvertTo<T>(command.ExecuteScalar()));
        }

        /// <summary>
        /// First column of every row converted to T.
        /// </summary>
        public IEnumerable<T> Select<T>(string sql, IEnumerable<QueryParameter> parameters = null, SqlTransaction transaction = null)
        {
            return Read(sql, parameters, transaction, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(DataConversion.ConvertTo<T>(reader.GetValue(0)));
                }
                return result;
            });
        }

        public IEnumerable<T> Select<T>(string sql, IEnumerable<QueryParameter> parameters, IRowMapper<T> mapper, SqlTransaction transaction = null)
        {
            return Read(sql, parameters, transaction, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(mapper.Map(reader));
                }
                return result;
            });
        }

        public void Dispose()
        { }

        internal TResult Read<TResult>(string sql, IEnumerable<QueryParameter> parameters, SqlTransaction transaction, Func<SqlDataReader, TResult> read)
        {
            return Run(sql, parameters, transaction, command =>
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    return read(reader);
                }
            });
        }

        private static TResult Run<TResult>(string sql, IEnumerable<QueryParameter> parameters, SqlTransaction transaction, Func<SqlCommand, TResult> action)
        {
            if (transaction != null)
            {
                return Run(transaction.Connection, transaction, sql, parameters, action);
            }

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return Run(connection, null, sql, parameters, action);
            }
        }

        private static TResult Run<TResult>(SqlConnection connection, SqlTransaction transaction, string sql, IEnumerable<QueryParameter> parameters, Func<SqlCommand, TResult> action)
        {
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.Transaction = transaction;

                if (parameters != null)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        if (parameter is ImageQueryParameter)
                        {
                            command.Parameters.Add(new SqlParameter("@" + parameter.Name, SqlDbType.VarBinary, -1) { Value = parameter.Value ?? DBNull.Value });
                        }
                        else
                        {
                            sql = DataConversion.Bind(sql, parameter.Name, parameter.Value, (name, value) => command.Parameters.AddWithValue("@" + name, value));
                        }
                    }
                }

                command.CommandText = sql;

                try
                {
                    return action(command);
                }
                catch (SqlException ex) when (ex.Number == ForeignKeyViolation)
                {
                    throw new DataConstraintException(ex.Message, ex);
                }
            }
        }
    }
}
