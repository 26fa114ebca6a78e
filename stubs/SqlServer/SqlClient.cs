// Stand-in for the SQL Server client provider (System.Data.SqlClient); it is not the real provider.
// SQL Server cannot run on the development and test machines, so this small assembly keeps each
// catalog ("Initial Catalog" of the connection string) as a SQLite file in the folder named by
// SQLSERVER_STANDIN_FOLDER, creates a missing catalog by running the T-SQL script named by
// SQLSERVER_STANDIN_SCRIPT, and turns the T-SQL the project sends into SQLite (Engine.cs).
// Values come back with the SQL Server types of the declared columns, text compares without regard
// to case, and a foreign-key violation raises SqlException 547. Only the members the project calls
// are written out; the other members that the ADO.NET base classes require throw NotSupportedException.

using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private readonly string catalog;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            catalog = builder.TryGetValue("Initial Catalog", out object name) ? Convert.ToString(name, CultureInfo.InvariantCulture) : "";
        }

        internal SQLiteConnection Inner { get; private set; }

        public override void Open()
        {
            Inner = Catalogs.Open(catalog);
        }

        public override void Close()
        {
            if (Inner != null)
            {
                Inner.Dispose();
                Inner = null;
            }
        }

        public new SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(this, Inner.BeginTransaction());
        }

        public override string ConnectionString
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override string Database => throw new NotSupportedException();

        public override ConnectionState State => throw new NotSupportedException();

        public override string DataSource => throw new NotSupportedException();

        public override string ServerVersion => throw new NotSupportedException();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A transaction of the connection's SQLite file; disposing it without a commit rolls it back.
    /// </summary>
    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection connection;
        private readonly SQLiteTransaction inner;

        internal SqlTransaction(SqlConnection connection, SQLiteTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        public new SqlConnection Connection => connection;

        protected override DbConnection DbConnection => throw new NotSupportedException();

        public override IsolationLevel IsolationLevel => throw new NotSupportedException();

        public override void Commit()
        {
            inner.Commit();
        }

        public override void Rollback()
        {
            inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A command text with its parameters. SQLite transactions belong to the connection, so the
    /// transaction the caller sets is the one its connection already runs in.
    /// </summary>
    public sealed class SqlCommand : IDisposable
    {
        public SqlConnection Connection { get; set; }

        public SqlTransaction Transaction { get; set; }

        public string CommandText { get; set; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery()
        {
            return Engine.Run(this).Affected;
        }

        public object ExecuteScalar()
        {
            Result result = Engine.Run(this).Result;
            return result != null && result.Rows.Count > 0 ? result.Rows[0][0] : null;
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(Engine.Run(this).Result ?? new Result(new string[0], new bool[0]));
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlParameter
    {
        internal SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// The stand-in sends every value as it is, so the type and the size change nothing.
        /// </summary>
        public SqlParameter(string parameterName, SqlDbType dbType, int size)
            : this(parameterName, null)
        {
        }

        internal string ParameterName { get; }

        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection
    {
        internal readonly List<SqlParameter> Items = new List<SqlParameter>();

        internal SqlParameterCollection()
        {
        }

        public SqlParameter Add(SqlParameter value)
        {
            Items.Add(value);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number = 0, Exception inner = null)
            : base(message, inner)
        {
            Number = number;
        }

        /// <summary>
        /// 547 for a foreign-key violation, 0 for every other failure.
        /// </summary>
        public int Number { get; }
    }

    /// <summary>
    /// Reads the first result set of a command, which the engine has already read completely.
    /// </summary>
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly Result result;
        private int row = -1;

        internal SqlDataReader(Result result)
        {
            this.result = result;
        }

        public override int FieldCount => result.Names.Length;

        public override object this[int ordinal] => GetValue(ordinal);

        public override bool Read()
        {
            row++;
            return row < result.Rows.Count;
        }

        public override string GetName(int ordinal)
        {
            return result.Names[ordinal];
        }

        public override object GetValue(int ordinal)
        {
            return result.Rows[row][ordinal];
        }

        public override bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) is DBNull;
        }

        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);

        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);

        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);

        public override double GetDouble(int ordinal) => Get<double>(ordinal);

        public override int GetInt32(int ordinal) => Get<int>(ordinal);

        public override string GetString(int ordinal) => Get<string>(ordinal);

        /// <summary>
        /// A declared column gives only its own type, and NULL none, so a wrong getter fails; a
        /// computed column has no declared type and converts.
        /// </summary>
        private T Get<T>(int ordinal)
        {
            object value = GetValue(ordinal);
            if (value is T typed)
            {
                return typed;
            }
            if (value is DBNull || result.Declared[ordinal])
            {
                throw new InvalidCastException("Column " + ordinal + " holds " + (value is DBNull ? "NULL" : value.GetType().Name) + ", not " + typeof(T).Name + ".");
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override object this[string name] => throw new NotSupportedException();

        public override int Depth => throw new NotSupportedException();

        public override bool HasRows => throw new NotSupportedException();

        public override bool IsClosed => throw new NotSupportedException();

        public override int RecordsAffected => throw new NotSupportedException();

        public override bool NextResult() => throw new NotSupportedException();

        public override byte GetByte(int ordinal) => throw new NotSupportedException();

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();

        public override char GetChar(int ordinal) => throw new NotSupportedException();

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();

        public override string GetDataTypeName(int ordinal) => throw new NotSupportedException();

        public override Type GetFieldType(int ordinal) => throw new NotSupportedException();

        public override float GetFloat(int ordinal) => throw new NotSupportedException();

        public override Guid GetGuid(int ordinal) => throw new NotSupportedException();

        public override short GetInt16(int ordinal) => throw new NotSupportedException();

        public override long GetInt64(int ordinal) => throw new NotSupportedException();

        public override int GetOrdinal(string name) => throw new NotSupportedException();

        public override int GetValues(object[] values) => throw new NotSupportedException();

        public override IEnumerator GetEnumerator() => throw new NotSupportedException();
    }
}
