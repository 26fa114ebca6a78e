using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// Runs statements against one SQLite database file with foreign keys enforced. A call given
    /// a connection runs on it (and so inside its transaction) and leaves it open; a call without
    /// one opens, uses and closes its own connection. Results are read completely before the
    /// reader closes. Errors come back as the SQLiteException raised.
    /// </summary>
    public class Connector : IDisposable
    {
        private readonly string connectionString;

        public Connector(string dataFile)
        {
            this.connectionString = string.Format("Data Source={0}; Version=3; Foreign Keys=True;", dataFile);
            ConnectionString = this.connectionString;
        }

        /// <summary>
        /// The connection string of the database file last opened through a connector.
        /// </summary>
        public static string ConnectionString { get; private set; }

        /// <summary>
        /// A new connection to the file; the caller opens and disposes it.
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            return new SQLiteConnection(this.connectionString);
        }

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public int Execute(string sql, IEnumerable<SQLiteQueryParameter> parameters, SQLiteConnection connection)
        {
            return Run(sql, parameters, connection, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Returns the number of rows affected and gives the row id of the last insert.
        /// </summary>
        public int Execute(string sql, IEnumerable<SQLiteQueryParameter> parameters, SQLiteConnection connection, out long lastInsertRowId)
        {
            long rowId = 0;
            int result = Run(sql, parameters, connection, command =>
            {
                int rows = command.ExecuteNonQuery();
                rowId = command.Connection.LastInsertRowId;
                return rows;
            });

            lastInsertRowId = rowId;
            return result;
        }

        public int Execute(string sql, SQLiteQueryParameter p1, SQLiteQueryParameter p2, SQLiteConnection connection)
        {
            return Execute(sql, new[] { p1, p2 }, connection);
        }

        /// <summary>
        /// First column of the first row converted to T; default(T) when there is no row or the
        /// value is NULL. The transaction is the connection's own, so it is not needed to run.
        /// </summary>
        public T SelectValue<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters = null, SQLiteTransaction transaction = null, SQLiteConnection connection = null)
        {
            return Run(sql, parameters, connection ?? transaction?.Connection, command => DataConversion.ConvertTo<T>(command.ExecuteScalar()));
        }

        /// <summary>
        /// Every row mapped onto a T by column name.
        /// </summary>
        public IEnumerable<T> Select<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters = null)
        {
            return Read(sql, parameters, null, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(DataConversion.MapEntity<T>(reader));
                }
                return result;
            });
        }

        public IEnumerable<T> Select<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters, IRowMapper<T> mapper, SQLiteConnection connection = null)
        {
            return Read(sql, parameters, connection, reader =>
            {
                List<T> result = new List<T>();
                while (reader.Read())
                {
                    result.Add(mapper.Map(reader));
                }
                return result;
            });
        }

        /// <summary>
        /// The first row mapped onto a T by column name; default(T) when there is no row.
        /// </summary>
        public T SelectEntity<T>(string sql, IEnumerable<SQLiteQueryParameter> parameters = null)
        {
            return Read(sql, parameters, null, reader => reader.Read() ? DataConversion.MapEntity<T>(reader) : default(T));
        }

        public void Dispose()
        { }

        internal TResult Read<TResult>(string sql, IEnumerable<SQLiteQueryParameter> parameters, SQLiteConnection connection, Func<SQLiteDataReader, TResult> read)
        {
            return Run(sql, parameters, connection, command =>
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    return read(reader);
                }
            });
        }

        private TResult Run<TResult>(string sql, IEnumerable<SQLiteQueryParameter> parameters, SQLiteConnection connection, Func<SQLiteCommand, TResult> action)
        {
            if (connection != null)
            {
                return Run(connection, sql, parameters, action);
            }

            using (SQLiteConnection own = GetConnection())
            {
                own.Open();
                return Run(own, sql, parameters, action);
            }
        }

        private static TResult Run<TResult>(SQLiteConnection connection, string sql, IEnumerable<SQLiteQueryParameter> parameters, Func<SQLiteCommand, TResult> action)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                if (parameters != null)
                {
                    foreach (SQLiteQueryParameter parameter in parameters)
                    {
                        sql = DataConversion.Bind(sql, parameter.Name, parameter.Value, (name, value) => command.Parameters.AddWithValue(name, value));
                    }
                }

                command.CommandText = sql;
                return action(command);
            }
        }
    }
}
