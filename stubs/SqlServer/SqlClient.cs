// Stand-in for the SQL Server client provider (System.Data.SqlClient); it is NOT the real provider.
// SQL Server cannot run on the development and test machines, so this small assembly keeps each
// catalog ("Initial Catalog"/"Database" of the connection string) as a SQLite file in the folder
// named by SQLSERVER_STANDIN_FOLDER (default: <temp>/sqlserver-standin), creates a missing catalog
// by running the T-SQL script named by SQLSERVER_STANDIN_SCRIPT, and translates the T-SQL the
// project sends into SQLite before running it. Values come back with the SQL Server types of the
// declared columns, text compares without regard to case, and a foreign-key violation raises
// SqlException 547. Only the members the project calls exist.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string connectionString;
        private string database = "";
        private string dataSource = "";
        internal SQLiteConnection Inner;
        internal SqlTransaction CurrentTransaction;

        public SqlConnection() { }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                var builder = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                database = Read(builder, "Initial Catalog", "Database") ?? "";
                dataSource = Read(builder, "Data Source", "Server") ?? "";
            }
        }

        private static string Read(DbConnectionStringBuilder builder, params string[] keys)
        {
            foreach (string key in keys)
            {
                object value;
                if (builder.TryGetValue(key, out value)) return Convert.ToString(value);
            }
            return null;
        }

        public override string Database { get { return database; } }

        public override string DataSource { get { return dataSource; } }

        public override string ServerVersion { get { return "16.00.0000"; } }

        public override ConnectionState State { get { return Inner == null ? ConnectionState.Closed : ConnectionState.Open; } }

        public override void ChangeDatabase(string databaseName)
        {
            bool open = Inner != null;
            Close();
            database = databaseName;
            if (open) Open();
        }

        public override void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection is already open.");
            Inner = Catalogs.Open(database);
        }

        public override void Close()
        {
            if (Inner == null) return;
            Inner.Dispose();
            Inner = null;
            CurrentTransaction = null;
        }

        public new SqlTransaction BeginTransaction()
        {
            return (SqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null) throw new InvalidOperationException("BeginTransaction requires an open connection.");
            CurrentTransaction = new SqlTransaction(this, Inner.BeginTransaction());
            return CurrentTransaction;
        }

        public new SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection connection;
        internal SQLiteTransaction Inner;

        internal SqlTransaction(SqlConnection connection, SQLiteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public new SqlConnection Connection { get { return Inner == null ? null : connection; } }

        protected override DbConnection DbConnection { get { return Connection; } }

        public override IsolationLevel IsolationLevel { get { return IsolationLevel.ReadCommitted; } }

        public override void Commit()
        {
            if (Inner == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            Inner.Commit();
            Finish();
        }

        public override void Rollback()
        {
            if (Inner == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            Inner.Rollback();
            Finish();
        }

        private void Finish()
        {
            Inner.Dispose();
            Inner = null;
            if (connection.CurrentTransaction == this) connection.CurrentTransaction = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null)
            {
                // A transaction left open is rolled back, as when the server ends the session.
                try { Inner.Rollback(); } catch (Exception) { }
                Finish();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCommand : DbCommand
    {
        private SqlConnection connection;
        private SqlTransaction transaction;
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();

        public SqlCommand() { }

        public SqlCommand(string cmdText) { CommandText = cmdText; }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            this.connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
            : this(cmdText, connection)
        {
            this.transaction = transaction;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlConnection Connection { get { return connection; } set { connection = value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlConnection)value; }
        }

        public new SqlTransaction Transaction { get { return transaction; } set { transaction = value; } }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (SqlTransaction)value; }
        }

        public new SqlParameterCollection Parameters { get { return parameters; } }

        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        public new SqlParameter CreateParameter() { return new SqlParameter(); }

        protected override DbParameter CreateDbParameter() { return CreateParameter(); }

        public override void Cancel() { }

        public override void Prepare() { }

        public override int ExecuteNonQuery()
        {
            return Engine.Run(this, Engine.Mode.NonQuery).Affected;
        }

        public override object ExecuteScalar()
        {
            return Engine.Run(this, Engine.Mode.Scalar).Scalar;
        }

        public new SqlDataReader ExecuteReader()
        {
            return Engine.Run(this, Engine.Mode.Reader).Reader;
        }

        public new SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        private string name = "";
        private object value;
        private SqlDbType? sqlDbType;

        public SqlParameter() { }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
            : this(parameterName, dbType)
        {
            Size = size;
        }

        public SqlDbType SqlDbType
        {
            get { return sqlDbType ?? SqlDbType.NVarChar; }
            set { sqlDbType = value; }
        }

        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get { return name; }
            set { name = value ?? ""; }
        }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public override void ResetDbType() { sqlDbType = null; }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        internal SqlParameterCollection() { }

        public SqlParameter Add(SqlParameter value)
        {
            items.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public new SqlParameter this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public new SqlParameter this[string parameterName]
        {
            get { return items[IndexOf(parameterName)]; }
            set { items[IndexOf(parameterName)] = value; }
        }

        public override int Count { get { return items.Count; } }

        public override object SyncRoot { get { return ((ICollection)items).SyncRoot; } }

        public override int Add(object value)
        {
            items.Add((SqlParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values) Add(value);
        }

        public override void Clear() { items.Clear(); }

        public override bool Contains(object value) { return items.Contains(value as SqlParameter); }

        public override bool Contains(string value) { return IndexOf(value) >= 0; }

        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }

        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public override int IndexOf(object value) { return items.IndexOf(value as SqlParameter); }

        public override int IndexOf(string parameterName)
        {
            string key = Engine.Bare(parameterName);
            return items.FindIndex(p => string.Equals(Engine.Bare(p.ParameterName), key, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) { items.Insert(index, (SqlParameter)value); }

        public override void Remove(object value) { items.Remove(value as SqlParameter); }

        public override void RemoveAt(int index) { items.RemoveAt(index); }

        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }

        protected override DbParameter GetParameter(int index) { return items[index]; }

        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }

        protected override void SetParameter(int index, DbParameter value) { items[index] = (SqlParameter)value; }

        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = (SqlParameter)value; }
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(int number, string message, Exception inner = null)
            : base(message, inner)
        {
            Number = number;
        }

        /// <summary>The SQL Server error number (547 for a constraint conflict).</summary>
        public int Number { get; }

        public override int ErrorCode { get { return Number; } }
    }

    public sealed class SqlDataReader : DbDataReader
    {
        internal sealed class ResultSet
        {
            public string[] Names;
            public Type[] Types;
            public bool[] Declared;
            public List<object[]> Rows = new List<object[]>();
        }

        private readonly List<ResultSet> sets;
        private readonly int affected;
        private int setIndex;
        private int rowIndex = -1;
        private bool closed;

        internal SqlDataReader(List<ResultSet> sets, int affected)
        {
            this.sets = sets;
            this.affected = affected;
        }

        private ResultSet Set { get { return setIndex < sets.Count ? sets[setIndex] : null; } }

        private object[] Row
        {
            get
            {
                if (closed) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
                if (Set == null || rowIndex < 0 || rowIndex >= Set.Rows.Count) throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                return Set.Rows[rowIndex];
            }
        }

        public override int FieldCount { get { return Set == null ? 0 : Set.Names.Length; } }

        public override bool HasRows { get { return Set != null && Set.Rows.Count > 0; } }

        public override bool IsClosed { get { return closed; } }

        public override int RecordsAffected { get { return affected; } }

        public override int Depth { get { return 0; } }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }

        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override bool Read()
        {
            if (Set == null || closed) return false;
            rowIndex++;
            return rowIndex < Set.Rows.Count;
        }

        public override bool NextResult()
        {
            if (closed || setIndex >= sets.Count) return false;
            setIndex++;
            rowIndex = -1;
            return setIndex < sets.Count;
        }

        public override void Close() { closed = true; }

        public override string GetName(int ordinal) { return Set.Names[ordinal]; }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
            {
                if (string.Equals(Set.Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            throw new IndexOutOfRangeException(name);
        }

        public override Type GetFieldType(int ordinal) { return Set.Types[ordinal] ?? typeof(object); }

        public override string GetDataTypeName(int ordinal) { return Engine.SqlTypeName(GetFieldType(ordinal)); }

        public override object GetValue(int ordinal) { return Row[ordinal]; }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }

        public override bool IsDBNull(int ordinal) { return Row[ordinal] is DBNull; }

        // A column with a declared type holds exactly that type (a wrong getter fails as it would
        // on the server); a computed column converts, since its type is only inferred here.
        private T Get<T>(int ordinal)
        {
            object value = Row[ordinal];
            if (value is T) return (T)value;
            if (value is DBNull) throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
            if (Set.Declared[ordinal] && !(typeof(T) == typeof(string) && value is string)) 
                throw new InvalidCastException("Unable to cast object of type '" + value.GetType() + "' to type '" + typeof(T) + "'.");
            if (typeof(T) == typeof(DateTime) && value is string) return (T)(object)DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (typeof(T) == typeof(Guid)) return (T)(object)Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override bool GetBoolean(int ordinal) { return Get<bool>(ordinal); }

        public override byte GetByte(int ordinal) { return Get<byte>(ordinal); }

        public override char GetChar(int ordinal) { return Get<char>(ordinal); }

        public override DateTime GetDateTime(int ordinal) { return Get<DateTime>(ordinal); }

        public override decimal GetDecimal(int ordinal) { return Get<decimal>(ordinal); }

        public override double GetDouble(int ordinal) { return Get<double>(ordinal); }

        public override float GetFloat(int ordinal) { return Get<float>(ordinal); }

        public override Guid GetGuid(int ordinal) { return Get<Guid>(ordinal); }

        public override short GetInt16(int ordinal) { return Get<short>(ordinal); }

        public override int GetInt32(int ordinal) { return Get<int>(ordinal); }

        public override long GetInt64(int ordinal) { return Get<long>(ordinal); }

        public override string GetString(int ordinal) { return Get<string>(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = Get<byte[]>(ordinal);
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = Get<string>(ordinal);
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }
}
