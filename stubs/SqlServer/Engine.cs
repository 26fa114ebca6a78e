// Part of the stand-in for the SQL Server client provider (System.Data.SqlClient); NOT the real
// provider. This file keeps the catalogs (one SQLite file each) and turns the T-SQL the project
// sends into SQLite: the batch is read statement by statement, DECLARE/SET/SELECT @v = ... keep
// their variables here, IF ... BEGIN ... END ELSE runs the chosen branch, EXEC xp_instance_regread,
// DBCC CHECKIDENT, BACKUP DATABASE and RESTORE VERIFYONLY are carried out here, and every other
// statement is rewritten (TOP, OUTPUT INSERTED, ISNULL, GETDATE, DATEPART/YEAR/MONTH/DAY, CAST and
// CONVERT, IDENT_CURRENT, SCOPE_IDENTITY, OBJECT_ID, sys.identity_columns, N'' literals, string +,
// dbo. scalar functions, IDENTITY and (MAX) in CREATE TABLE) before SQLite runs it.

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class Catalogs
    {
        private static readonly object gate = new object();

        internal static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_FOLDER");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>The server's default backup folder (answered to xp_instance_regread).</summary>
        internal static string BackupFolder
        {
            get
            {
                string folder = Path.Combine(Folder, "Backup");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        internal static string FileOf(string catalog)
        {
            string name = string.IsNullOrEmpty(catalog) ? "master" : catalog;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(Folder, name.ToLowerInvariant() + ".db");
        }

        internal static SQLiteConnection Open(string catalog)
        {
            string file = FileOf(catalog);
            lock (gate)
            {
                if (!File.Exists(file)) Create(file);
            }
            return Connect(file, false);
        }

        internal static SQLiteConnection Connect(string file, bool readOnly)
        {
            var connection = new SQLiteConnection("Data Source=" + file + ";Foreign Keys=True;BusyTimeout=30000" +
                (readOnly ? ";Read Only=True;FailIfMissing=True" : ";Journal Mode=Wal"));
            connection.Open();
            connection.BindFunction(new SQLiteFunctionAttribute("PWDENCRYPT", 1, FunctionType.Scalar), new PwdEncrypt());
            connection.BindFunction(new SQLiteFunctionAttribute("PWDCOMPARE", 2, FunctionType.Scalar), new PwdCompare());
            return connection;
        }

        /// <summary>
        /// A new catalog is what a server gives after CREATE DATABASE followed by the schema script:
        /// the script (SQLSERVER_STANDIN_SCRIPT) runs batch by batch (GO lines) into a temporary
        /// file that becomes the catalog only when every batch succeeded.
        /// </summary>
        private static void Create(string file)
        {
            string temp = file + ".creating";
            if (File.Exists(temp)) File.Delete(temp);
            using (var connection = Connect(temp, false))
            using (var transaction = connection.BeginTransaction())
            {
                string script = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_SCRIPT");
                if (!string.IsNullOrEmpty(script))
                {
                    foreach (string batch in Regex.Split(File.ReadAllText(script), @"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        if (batch.Trim().Length == 0) continue;
                        try
                        {
                            new Batch(connection, true, null, 30).Execute(batch);
                        }
                        catch (SQLiteException e)
                        {
                            throw Engine.Map(e);
                        }
                    }
                }
                transaction.Commit();
            }
            File.Move(temp, file);
            foreach (string extra in new[] { "-wal", "-shm" })
            {
                if (File.Exists(temp + extra)) File.Delete(temp + extra);
            }
        }

        // PWDENCRYPT/PWDCOMPARE in the server's own format: 0x0200, a 4-byte salt, then
        // SHA2-512 of the UTF-16 password followed by the salt.
        private sealed class PwdEncrypt : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull) return DBNull.Value;
                byte[] salt = RandomNumberGenerator.GetBytes(4);
                return Hash(Convert.ToString(args[0], CultureInfo.InvariantCulture), salt);
            }
        }

        private sealed class PwdCompare : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                byte[] hash = args[1] as byte[];
                if (args[0] == null || args[0] is DBNull || hash == null || hash.Length != 70 || hash[0] != 2 || hash[1] != 0) return 0L;
                byte[] computed = Hash(Convert.ToString(args[0], CultureInfo.InvariantCulture), hash.Skip(2).Take(4).ToArray());
                return computed.SequenceEqual(hash) ? 1L : 0L;
            }
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            byte[] digest = SHA512.HashData(Encoding.Unicode.GetBytes(password).Concat(salt).ToArray());
            return new byte[] { 2, 0 }.Concat(salt).Concat(digest).ToArray();
        }
    }

    internal enum K { Word, Quoted, String, Number, Var, Punct, Blob }

    internal sealed class Tok
    {
        public readonly K Kind;
        public readonly string Text;

        public Tok(K kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public bool Is(string word) { return Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }

        public bool IsP(string punct) { return Kind == K.Punct && Text == punct; }

        /// <summary>The identifier or literal content without brackets or quotes.</summary>
        public string Name
        {
            get
            {
                if (Kind == K.Quoted) return Text.Substring(1, Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\"");
                if (Kind == K.String) return Text.Substring(1, Text.Length - 2).Replace("''", "'");
                return Text;
            }
        }

        public override string ToString() { return Text; }
    }

    internal static class Engine
    {
        internal enum Mode { NonQuery, Scalar, Reader }

        internal sealed class Outcome
        {
            public int Affected;
            public object Scalar;
            public SqlDataReader Reader;
        }

        internal static string Bare(string name)
        {
            return (name ?? "").TrimStart('@', ':', '$');
        }

        internal static string SqlTypeName(Type type)
        {
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "bigint";
            if (type == typeof(short)) return "smallint";
            if (type == typeof(byte)) return "tinyint";
            if (type == typeof(bool)) return "bit";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(double)) return "float";
            if (type == typeof(float)) return "real";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(byte[])) return "varbinary";
            if (type == typeof(Guid)) return "uniqueidentifier";
            if (type == typeof(string)) return "nvarchar";
            return "sql_variant";
        }

        internal static Outcome Run(SqlCommand command, Mode mode)
        {
            string what = mode == Mode.NonQuery ? "ExecuteNonQuery" : mode == Mode.Scalar ? "ExecuteScalar" : "ExecuteReader";
            SqlConnection connection = command.Connection;
            if (connection == null) throw new InvalidOperationException(what + ": Connection property has not been initialized.");
            if (connection.Inner == null) throw new InvalidOperationException(what + " requires an open and available Connection. The connection's current state is closed.");
            if (connection.CurrentTransaction != null && command.Transaction != connection.CurrentTransaction)
                throw new InvalidOperationException(what + " requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized.");
            if (command.Transaction != null && command.Transaction.Connection != connection)
                throw new InvalidOperationException("The transaction is either not associated with the current connection or has been completed.");
            if (command.CommandType != CommandType.Text) throw new NotSupportedException("Only CommandType.Text is available in this stand-in.");
            if (string.IsNullOrWhiteSpace(command.CommandText)) throw new InvalidOperationException(what + ": CommandText property has not been initialized");

            var parameters = new Dictionary<string, SqlParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlParameter parameter in command.Parameters) parameters[Bare(parameter.ParameterName)] = parameter;

            var batch = new Batch(connection.Inner, connection.CurrentTransaction != null, parameters, command.CommandTimeout);
            try
            {
                batch.Execute(command.CommandText);
            }
            catch (SQLiteException e)
            {
                throw Map(e);
            }

            var outcome = new Outcome { Affected = batch.Affected };
            if (mode == Mode.Reader) outcome.Reader = new SqlDataReader(batch.Sets, batch.Affected);
            if (mode == Mode.Scalar && batch.Sets.Count > 0 && batch.Sets[0].Rows.Count > 0 && batch.Sets[0].Names.Length > 0)
                outcome.Scalar = batch.Sets[0].Rows[0][0];
            return outcome;
        }

        internal static SqlException Map(SQLiteException e)
        {
            string message = e.Message ?? "";
            if (message.Contains("FOREIGN KEY constraint failed"))
                return new SqlException(547, "The statement conflicted with a FOREIGN KEY constraint. The statement has been terminated.", e);
            if (message.Contains("CHECK constraint failed"))
                return new SqlException(547, "The statement conflicted with a CHECK constraint. The statement has been terminated.", e);
            if (message.Contains("UNIQUE constraint failed") || message.Contains("PRIMARY KEY constraint failed"))
                return new SqlException(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. (" + message + ")", e);
            if (message.Contains("NOT NULL constraint failed"))
                return new SqlException(515, "Cannot insert the value NULL into a column that does not allow nulls. (" + message + ")", e);
            if (message.Contains("no such table"))
                return new SqlException(208, "Invalid object name. (" + message + ")", e);
            if (message.Contains("no such column"))
                return new SqlException(207, "Invalid column name. (" + message + ")", e);
            if (message.Contains("syntax error"))
                return new SqlException(102, "Incorrect syntax. (" + message + ")", e);
            if (e.ResultCode == SQLiteErrorCode.Busy || e.ResultCode == SQLiteErrorCode.Locked)
                return new SqlException(-2, "Execution Timeout Expired. (" + message + ")", e);
            return new SqlException(50000, message, e);
        }

        // ------------------------------------------------------------------ tokens

        internal static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (depth > 0 && i < n);
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; start = i; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < n && sql[i + 1] == close) { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    if (i >= n) throw new SqlException(105, "Unclosed quotation mark after the character string '" + sql.Substring(start) + "'.");
                    i++;
                    list.Add(new Tok(c == '\'' ? K.String : K.Quoted, sql.Substring(start, i - start)));
                    continue;
                }
                if (c == '@')
                {
                    i++;
                    if (i < n && sql[i] == '@') i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
                    list.Add(new Tok(K.Var, sql.Substring(start, i - start)));
                    continue;
                }
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < n && Uri.IsHexDigit(sql[i])) i++;
                    string hex = sql.Substring(start + 2, i - start - 2);
                    list.Add(new Tok(K.Blob, "X'" + (hex.Length % 2 == 1 ? "0" : "") + hex + "'"));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < n && (sql[j] == '+' || sql[j] == '-')) j++;
                        if (j < n && char.IsDigit(sql[j]))
                        {
                            i = j;
                            while (i < n && char.IsDigit(sql[i])) i++;
                        }
                    }
                    list.Add(new Tok(K.Number, sql.Substring(start, i - start)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
                    list.Add(new Tok(K.Word, sql.Substring(start, i - start)));
                    continue;
                }
                if (i + 1 < n)
                {
                    string two = sql.Substring(i, 2);
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "||" || two == ".." || two == "::")
                    {
                        list.Add(new Tok(K.Punct, two == "!<" ? ">=" : two == "!>" ? "<=" : two));
                        i += 2;
                        continue;
                    }
                }
                list.Add(new Tok(K.Punct, c.ToString()));
                i++;
            }
            return list;
        }

        /// <summary>Index of the parenthesis that closes the one at <paramref name="open"/>.</summary>
        internal static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsP("(")) depth++;
                else if (t[i].IsP(")") && --depth == 0) return i;
            }
            throw new SqlException(102, "Incorrect syntax: missing ')'.");
        }

        /// <summary>Splits [from, to) at the commas outside parentheses.</summary>
        internal static List<int[]> Split(List<Tok> t, int from, int to)
        {
            var parts = new List<int[]>();
            int depth = 0, start = from;
            for (int i = from; i < to; i++)
            {
                if (t[i].IsP("(")) depth++;
                else if (t[i].IsP(")")) depth--;
                else if (depth == 0 && t[i].IsP(","))
                {
                    parts.Add(new[] { start, i });
                    start = i + 1;
                }
            }
            if (to > start || parts.Count > 0) parts.Add(new[] { start, to });
            return parts;
        }

        // ------------------------------------------------------------------ types

        /// <summary>The .NET type SqlClient gives for a SQL Server type name, and the decimal scale.</summary>
        internal static Type TypeOf(string sqlType, out int scale)
        {
            scale = -1;
            if (string.IsNullOrEmpty(sqlType)) return null;
            Match m = Regex.Match(sqlType.Trim(), @"^\[?(\w+)\]?\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            string name = m.Groups[1].Value.ToUpperInvariant();
            switch (name)
            {
                case "BIT": return typeof(bool);
                case "INT": case "INTEGER": return typeof(int);
                case "BIGINT": return typeof(long);
                case "SMALLINT": return typeof(short);
                case "TINYINT": return typeof(byte);
                case "DECIMAL": case "NUMERIC":
                    scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                    return typeof(decimal);
                case "MONEY": case "SMALLMONEY": scale = 4; return typeof(decimal);
                case "FLOAT": return typeof(double);
                case "REAL": return typeof(float);
                case "DATE": case "DATETIME": case "DATETIME2": case "SMALLDATETIME": return typeof(DateTime);
                case "CHAR": case "NCHAR": case "VARCHAR": case "NVARCHAR": case "TEXT": case "NTEXT": case "XML": case "SYSNAME": return typeof(string);
                case "BINARY": case "VARBINARY": case "IMAGE": case "BLOB": return typeof(byte[]);
                case "UNIQUEIDENTIFIER": return typeof(Guid);
                default: return null;
            }
        }

        internal static bool IsText(string sqlType)
        {
            int scale;
            return TypeOf(sqlType, out scale) == typeof(string);
        }

        private static readonly Regex DateText = new Regex(@"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d{1,7})?$");

        private static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd" };

        /// <summary>A stored SQLite value as the SQL Server type of its column (or, for a computed
        /// column without one, the type the server would most likely give).</summary>
        internal static object ToClr(object raw, Type type, int scale)
        {
            if (raw == null || raw is DBNull) return DBNull.Value;
            if (type == null)
            {
                if (raw is long) return (long)raw >= int.MinValue && (long)raw <= int.MaxValue ? (object)(int)(long)raw : raw;
                if (raw is string && DateText.IsMatch((string)raw)) return ParseDate((string)raw);
                return raw;
            }
            if (type == typeof(bool))
            {
                if (raw is string) return ((string)raw).Trim() == "1" || string.Equals(((string)raw).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(DateTime))
            {
                DateTime date = raw is string ? ParseDate((string)raw) : Convert.ToDateTime(raw, CultureInfo.InvariantCulture);
                return date;
            }
            if (type == typeof(string)) return Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (type == typeof(byte[])) return raw as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(raw, CultureInfo.InvariantCulture));
            if (type == typeof(Guid)) return raw is byte[] ? new Guid((byte[])raw) : Guid.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture));
            if (type == typeof(decimal))
            {
                decimal value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                return scale >= 0 ? Math.Round(value, scale, MidpointRounding.AwayFromZero) : value;
            }
            if (raw is double && (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)))
                raw = Math.Truncate((double)raw);
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string text)
        {
            DateTime date;
            if (DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date;
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>A parameter value as SQLite stores it; dates as sortable text like GETDATE().</summary>
        internal static object ToSqlite(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is string || value is byte[] || value is long || value is double) return value;
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset) return ((DateTimeOffset)value).DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is decimal || value is float) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (value is int || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is char) return value.ToString();
            if (value is Guid) return ((Guid)value).ToString("D").ToUpperInvariant();
            if (value is TimeSpan) return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            throw new ArgumentException("No mapping exists from object type " + value.GetType().FullName + " to a known managed provider native type.");
        }
    }

    /// <summary>One command text run against one catalog: its variables, result sets and row count.</summary>
    internal sealed class Batch
    {
        private static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "DBCC", "BACKUP", "RESTORE", "PRINT", "RETURN",
            "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "USE", "TRUNCATE"
        };

        private static readonly HashSet<string> NotAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN", "ON", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "AS", "SET", "VALUES", "END"
        };

        private const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        private const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";

        private readonly SQLiteConnection db;
        private readonly bool inTransaction;
        private readonly Dictionary<string, SqlParameter> parameters;
        private readonly int timeout;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> variableTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool noCount;
        private bool returned;

        internal readonly List<SqlDataReader.ResultSet> Sets = new List<SqlDataReader.ResultSet>();
        internal int Affected = -1;

        internal Batch(SQLiteConnection db, bool inTransaction, Dictionary<string, SqlParameter> parameters, int timeout)
        {
            this.db = db;
            this.inTransaction = inTransaction;
            this.parameters = parameters ?? new Dictionary<string, SqlParameter>();
            this.timeout = timeout;
        }

        internal void Execute(string text)
        {
            List<Tok> t = Engine.Tokenize(text);
            int first = 0;
            while (first < t.Count && t[first].IsP(";")) first++;
            // CREATE FUNCTION/VIEW/PROCEDURE/TRIGGER make up a whole batch on the server.
            if (first < t.Count && t[first].Is("CREATE"))
            {
                int k = first + 1;
                if (k + 1 < t.Count && t[k].Is("OR") && t[k + 1].Is("ALTER")) k += 2;
                if (k < t.Count && (t[k].Is("FUNCTION") || t[k].Is("VIEW") || t[k].Is("PROCEDURE") || t[k].Is("PROC") || t[k].Is("TRIGGER")))
                {
                    Create(t.GetRange(first, t.Count - first));
                    return;
                }
            }
            int pos = 0;
            Block(t, ref pos, false, false);
        }

        // ------------------------------------------------------------------ control flow

        private void Block(List<Tok> t, ref int pos, bool untilEnd, bool skip)
        {
            while (true)
            {
                while (pos < t.Count && t[pos].IsP(";")) pos++;
                if (pos >= t.Count)
                {
                    if (untilEnd) throw new SqlException(102, "Incorrect syntax: BEGIN without END.");
                    return;
                }
                if (untilEnd && t[pos].Is("END"))
                {
                    pos++;
                    return;
                }
                One(t, ref pos, skip);
            }
        }

        private void One(List<Tok> t, ref int pos, bool skip)
        {
            while (pos < t.Count && t[pos].IsP(";")) pos++;
            if (pos >= t.Count) return;
            if (t[pos].Is("BEGIN") && !(pos + 1 < t.Count && (t[pos + 1].Is("TRAN") || t[pos + 1].Is("TRANSACTION"))))
            {
                pos++;
                Block(t, ref pos, true, skip);
                return;
            }
            if (t[pos].Is("IF"))
            {
                int start = ++pos;
                int depth = 0;
                while (pos < t.Count && !(depth == 0 && t[pos].Kind == K.Word && Starters.Contains(t[pos].Text) && !t[pos].Is("SET")))
                {
                    if (t[pos].IsP("(")) depth++;
                    else if (t[pos].IsP(")")) depth--;
                    pos++;
                }
                bool condition = !skip && !returned && Truth(t.GetRange(start, pos - start));
                One(t, ref pos, skip || !condition);
                int save = pos;
                while (pos < t.Count && t[pos].IsP(";")) pos++;
                if (pos < t.Count && t[pos].Is("ELSE"))
                {
                    pos++;
                    One(t, ref pos, skip || condition);
                }
                else pos = save;
                return;
            }
            int begin = pos;
            pos = End(t, pos);
            if (!skip && !returned) Simple(t.GetRange(begin, pos - begin));
        }

        /// <summary>Where the statement starting at <paramref name="pos"/> ends (exclusive): at a ';',
        /// at an END or ELSE of the enclosing block, or where a keyword starts the next statement.</summary>
        private static int End(List<Tok> t, int pos)
        {
            string head = t[pos].Kind == K.Word ? t[pos].Text.ToUpperInvariant() : "";
            bool query = head == "SELECT" || head == "WITH" || head == "INSERT" || head == "UPDATE" || head == "DELETE";
            int more = head == "INSERT" || head == "WITH" ? 1 : 0;
            int depth = 0, cases = 0;
            for (int i = pos + 1; i < t.Count; i++)
            {
                Tok k = t[i];
                if (k.IsP("(")) { depth++; continue; }
                if (k.IsP(")")) { depth--; continue; }
                if (depth > 0) continue;
                if (k.IsP(";")) return i;
                if (k.Kind != K.Word) continue;
                if (k.Is("CASE")) { cases++; continue; }
                if (k.Is("END"))
                {
                    if (cases > 0) { cases--; continue; }
                    return i;
                }
                if (cases > 0) continue;
                if (k.Is("VALUES") && head == "INSERT") { more = 0; continue; }
                if (!Starters.Contains(k.Text) || t[i - 1].Is("ON")) continue;
                if (!query) return i;
                if (k.Is("SELECT") && (t[i - 1].Is("UNION") || t[i - 1].Is("ALL") || t[i - 1].Is("EXCEPT") || t[i - 1].Is("INTERSECT"))) continue;
                if (k.Is("SET") && (head == "UPDATE" || head == "WITH")) continue;
                if ((k.Is("SELECT") || k.Is("INSERT") || k.Is("UPDATE") || k.Is("DELETE")) && more > 0) { more--; continue; }
                return i;
            }
            return t.Count;
        }

        private bool Truth(List<Tok> condition)
        {
            var ctx = new Ctx(this);
            object value = Scalar("SELECT CASE WHEN " + Expr(condition, 0, condition.Count, ctx) + " THEN 1 ELSE 0 END", ctx, null);
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1;
        }

        // ------------------------------------------------------------------ statements

        private void Simple(List<Tok> s)
        {
            if (s.Count == 0) return;
            string head = s[0].Kind == K.Word ? s[0].Text.ToUpperInvariant() : "";
            switch (head)
            {
                case "DECLARE": Declare(s); return;
                case "SET": Set(s); return;
                case "PRINT": case "USE": case "GO": return;
                case "RETURN": returned = true; return;
                case "BEGIN": case "COMMIT": case "ROLLBACK": case "SAVE":
                    throw new NotSupportedException("Transactions inside a command text are not available in this stand-in; use SqlConnection.BeginTransaction.");
                case "EXEC": case "EXECUTE": Exec(s); return;
                case "DBCC": Dbcc(s); return;
                case "BACKUP": Backup(s); return;
                case "RESTORE": Restore(s); return;
                case "CREATE": Create(s); return;
            }
            if (head == "SELECT")
            {
                int item = 1;
                while (item < s.Count && (s[item].Is("DISTINCT") || s[item].Is("ALL"))) item++;
                if (item + 1 < s.Count && s[item].Kind == K.Var && s[item + 1].IsP("="))
                {
                    Assign(s, item);
                    return;
                }
            }
            var ctx = new Ctx(this);
            Type[] hints = head == "SELECT" || head == "WITH" ? Hints(s) : null;
            string sql = Expr(s, 0, s.Count, ctx);
            if (ctx.Returning != null) sql += " RETURNING " + ctx.Returning;
            Run(sql, ctx, hints, true);
        }

        private void Declare(List<Tok> s)
        {
            foreach (int[] part in Engine.Split(s, 1, s.Count))
            {
                int i = part[0];
                if (i >= part[1] || s[i].Kind != K.Var) throw new SqlException(102, "Incorrect syntax near 'DECLARE'.");
                string name = Engine.Bare(s[i].Text);
                i++;
                if (i < part[1] && s[i].Is("AS")) i++;
                if (i < part[1] && s[i].Is("TABLE")) throw new NotSupportedException("Table variables are not available in this stand-in.");
                int typeStart = i;
                while (i < part[1] && !s[i].IsP("=")) i++;
                variableTypes[name] = string.Join("", s.GetRange(typeStart, i - typeStart).Select(x => x.Text));
                variables[name] = DBNull.Value;
                if (i < part[1]) Store(name, Evaluate(s, i + 1, part[1]));
            }
        }

        private void Set(List<Tok> s)
        {
            if (s.Count > 1 && s[1].Kind == K.Var)
            {
                if (s.Count < 3 || !s[2].IsP("=")) throw new NotSupportedException("Only SET @variable = expression is available in this stand-in.");
                Store(Engine.Bare(s[1].Text), Evaluate(s, 3, s.Count));
                return;
            }
            if (s.Count > 2 && s[1].Is("NOCOUNT")) noCount = s[2].Is("ON");
            // Other SET options (IDENTITY_INSERT, ANSI_NULLS, QUOTED_IDENTIFIER, XACT_ABORT, ...) change nothing here.
        }

        private object Evaluate(List<Tok> s, int from, int to)
        {
            var ctx = new Ctx(this);
            return Scalar("SELECT " + Expr(s, from, to, ctx), ctx, null);
        }

        private void Store(string name, object value)
        {
            if (!variables.ContainsKey(name)) throw new SqlException(137, "Must declare the scalar variable \"@" + name + "\".");
            int scale;
            Type type = Engine.TypeOf(variableTypes[name], out scale);
            if (type != null && !(value is DBNull) && value != null && value.GetType() != type) value = Engine.ToClr(Engine.ToSqlite(value), type, scale);
            variables[name] = value ?? DBNull.Value;
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: the values of the last row are kept; with no row the
        /// variables keep theirs. @v = COALESCE(@v + sep, '') + x (the concatenation idiom) is an aggregate.</summary>
        private void Assign(List<Tok> s, int item)
        {
            int depth = 0, end = s.Count;
            for (int i = item; i < s.Count; i++)
            {
                if (s[i].IsP("(")) depth++;
                else if (s[i].IsP(")")) depth--;
                else if (depth == 0 && s[i].Is("FROM")) { end = i; break; }
            }
            var ctx = new Ctx(this);
            var names = new List<string>();
            var columns = new List<string>();
            foreach (int[] part in Engine.Split(s, item, end))
            {
                if (s[part[0]].Kind != K.Var || !s[part[0] + 1].IsP("=")) throw new NotSupportedException("A SELECT cannot both assign variables and return data.");
                string name = Engine.Bare(s[part[0]].Text);
                names.Add(name);
                columns.Add(AssignExpression(s, name, part[0] + 2, part[1], ctx));
            }
            string sql = "SELECT " + string.Join(", ", columns) + (end < s.Count ? " " + Expr(s, end, s.Count, ctx) : "");
            List<SqlDataReader.ResultSet> sets = Run(sql, ctx, null, false);
            if (sets.Count == 0 || sets[0].Rows.Count == 0) return;
            object[] last = sets[0].Rows[sets[0].Rows.Count - 1];
            for (int i = 0; i < names.Count; i++) Store(names[i], last[i]);
        }

        private string AssignExpression(List<Tok> s, string name, int from, int to, Ctx ctx)
        {
            // COALESCE(@v + sep, '') + x   or   ISNULL(@v + sep, '') + x
            if (to - from >= 10 && (s[from].Is("COALESCE") || s[from].Is("ISNULL")) && s[from + 1].IsP("("))
            {
                int close = Engine.Close(s, from + 1);
                List<int[]> args = Engine.Split(s, from + 2, close);
                if (args.Count == 2 && close + 1 < to && s[close + 1].IsP("+")
                    && s[args[0][0]].Kind == K.Var && string.Equals(Engine.Bare(s[args[0][0]].Text), name, StringComparison.OrdinalIgnoreCase)
                    && s[args[0][0] + 1].IsP("+"))
                {
                    string separator = Expr(s, args[0][0] + 2, args[0][1], ctx);
                    return "group_concat(" + Expr(s, close + 2, to, ctx) + ", " + separator + ")";
                }
            }
            for (int i = from; i < to; i++)
            {
                if (s[i].Kind == K.Var && string.Equals(Engine.Bare(s[i].Text), name, StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("This stand-in cannot translate an assignment that reads the variable it sets: " + string.Join(" ", s.GetRange(from, to - from)));
            }
            return Expr(s, from, to, ctx);
        }

        /// <summary>EXEC master..xp_instance_regread: the server's BackupDirectory value is the stand-in's backup folder.</summary>
        private void Exec(List<Tok> s)
        {
            int i = 1;
            var procedure = new StringBuilder();
            while (i < s.Count && (s[i].Kind == K.Word || s[i].Kind == K.Quoted || s[i].IsP(".") || s[i].IsP("..")))
                procedure.Append(s[i++].Name).Append(' ');
            string name = procedure.ToString().Trim().Split(' ', '.').Last();
            if (!name.Equals("xp_instance_regread", StringComparison.OrdinalIgnoreCase) && !name.Equals("xp_regread", StringComparison.OrdinalIgnoreCase))
                throw new SqlException(2812, "Could not find stored procedure '" + procedure.ToString().Trim() + "'.");
            string valueName = null, output = null;
            int position = 0;
            foreach (int[] part in Engine.Split(s, i, s.Count))
            {
                int a = part[0];
                string argument = null;
                if (a + 1 < part[1] && s[a].Kind == K.Var && s[a + 1].IsP("=")) { argument = Engine.Bare(s[a].Text); a += 2; }
                bool isOutput = part[1] - 1 > a && s[part[1] - 1].Is("OUTPUT");
                if (isOutput && s[a].Kind == K.Var) output = Engine.Bare(s[a].Text);
                else if (string.Equals(argument, "value_name", StringComparison.OrdinalIgnoreCase) || (argument == null && position == 2))
                    valueName = s[a].Kind == K.Var ? Convert.ToString(Value(Engine.Bare(s[a].Text))) : s[a].Name;
                position++;
            }
            if (output != null)
                Store(output, string.Equals(valueName, "BackupDirectory", StringComparison.OrdinalIgnoreCase) ? (object)Catalogs.BackupFolder : DBNull.Value);
        }

        /// <summary>DBCC CHECKIDENT('T'[, RESEED[, n]]) on sqlite_sequence, with the server's rule that a
        /// never-used table gets n itself next and a used one gets n + 1.</summary>
        private void Dbcc(List<Tok> s)
        {
            if (s.Count < 2 || !s[1].Is("CHECKIDENT")) return;
            if (s.Count < 4 || !s[2].IsP("(")) throw new SqlException(102, "Incorrect syntax near 'CHECKIDENT'.");
            List<int[]> args = Engine.Split(s, 3, Engine.Close(s, 2));
            string table = s[args[0][0]].Name;
            var ctx = new Ctx(this);
            object sql = Scalar("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = " + Quote(table) + " COLLATE NOCASE", ctx, null);
            if (sql == null || sql is DBNull) throw new SqlException(2501, "Cannot find a table or object with the name \"" + table + "\". Check the system catalog.");
            if (((string)sql).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) < 0) throw new SqlException(7997, "'" + table + "' does not contain an identity column.");
            table = (string)Scalar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = " + Quote(table) + " COLLATE NOCASE", ctx, null);
            if (args.Count < 2 || !s[args[1][0]].Is("RESEED")) return;
            object current = Scalar("SELECT seq FROM sqlite_sequence WHERE name = " + Quote(table), ctx, null);
            long value;
            if (args.Count >= 3)
            {
                value = Convert.ToInt64(Evaluate(s, args[2][0], args[2][1]), CultureInfo.InvariantCulture);
                if (current == null || current is DBNull) value -= 1;
            }
            else
            {
                object max = Scalar("SELECT MAX(rowid) FROM " + Ident(table), ctx, null);
                if (max == null || max is DBNull) return;
                value = Convert.ToInt64(max, CultureInfo.InvariantCulture);
            }
            Run("DELETE FROM sqlite_sequence WHERE name = " + Quote(table), ctx, null, false);
            Run("INSERT INTO sqlite_sequence (name, seq) VALUES (" + Quote(table) + ", " + value.ToString(CultureInfo.InvariantCulture) + ")", ctx, null, false);
        }

        /// <summary>BACKUP DATABASE name TO DISK = path: a consistent copy of the catalog file.</summary>
        private void Backup(List<Tok> s)
        {
            if (s.Count < 7 || !s[1].Is("DATABASE") || !s[3].Is("TO") || !s[4].Is("DISK") || !s[5].IsP("="))
                throw new NotSupportedException("Only BACKUP DATABASE <name> TO DISK = <path> is available in this stand-in.");
            if (inTransaction) throw new SqlException(3021, "Cannot perform a backup or restore operation within a transaction.");
            string catalog = Operand(s[2]);
            string path = Operand(s[6]);
            string file = Catalogs.FileOf(catalog);
            if (!File.Exists(file)) throw new SqlException(911, "Database '" + catalog + "' does not exist. Make sure that the name is entered correctly.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(folder))
                throw new SqlException(3201, "Cannot open backup device '" + path + "'. Operating system error 3(The system cannot find the path specified.).");
            if (File.Exists(path)) File.Delete(path);
            using (var source = Catalogs.Connect(file, false))
            using (var command = source.CreateCommand())
            {
                command.CommandText = "VACUUM INTO @path";
                command.Parameters.AddWithValue("@path", path);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>RESTORE VERIFYONLY FROM DISK = path: the file must be a whole, readable database.</summary>
        private void Restore(List<Tok> s)
        {
            if (s.Count < 6 || !s[1].Is("VERIFYONLY") || !s[2].Is("FROM") || !s[3].Is("DISK") || !s[4].IsP("="))
                throw new NotSupportedException("Only RESTORE VERIFYONLY FROM DISK = <path> is available in this stand-in.");
            string path = Operand(s[5]);
            if (!File.Exists(path))
                throw new SqlException(3201, "Cannot open backup device '" + path + "'. Operating system error 2(The system cannot find the file specified.).");
            string result;
            try
            {
                using (var backup = Catalogs.Connect(path, true))
                using (var command = backup.CreateCommand())
                {
                    command.CommandText = "PRAGMA quick_check";
                    result = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    command.ExecuteScalar();
                }
            }
            catch (SQLiteException e)
            {
                throw new SqlException(3241, "The media family on device '" + path + "' is incorrectly formed. SQL Server cannot process this media family. VERIFY DATABASE is terminating abnormally.", e);
            }
            if (result != "ok")
                throw new SqlException(3241, "The media family on device '" + path + "' is incorrectly formed (" + result + "). VERIFY DATABASE is terminating abnormally.");
        }

        private string Operand(Tok token)
        {
            if (token.Kind == K.Var) return Convert.ToString(Value(Engine.Bare(token.Text)), CultureInfo.InvariantCulture);
            return token.Name;
        }

        // ------------------------------------------------------------------ schema objects

        private void Create(List<Tok> s)
        {
            int k = 1;
            if (s[k].Is("OR") && s[k + 1].Is("ALTER")) k += 2;
            if (s[k].Is("TABLE")) { CreateTable(s, k + 1); return; }
            if (s[k].Is("VIEW"))
            {
                int start = k + 1;
                int i = start;
                while (i < s.Count && !s[i].Is("AS")) i++;
                var name = new List<Tok>(s.GetRange(start, i - start).Where(x => !x.IsP("(")));
                string viewName = name.Count >= 3 && name[1].IsP(".") ? name[2].Text : name[0].Text;
                var ctx = new Ctx(this);
                Run("CREATE VIEW " + viewName + " AS " + Expr(s, i + 1, s.Count, ctx), ctx, null, false);
                return;
            }
            if (s[k].Is("FUNCTION")) { CreateFunction(s, k + 1); return; }
            if (s[k].Is("PROCEDURE") || s[k].Is("PROC") || s[k].Is("TRIGGER"))
                throw new NotSupportedException("Stored procedures and triggers are not available in this stand-in.");
            // CREATE [UNIQUE] [NON]CLUSTERED INDEX ... [INCLUDE (...)] [WITH (...)] [ON filegroup]
            var kept = new List<Tok>();
            for (int i = 0; i < s.Count; i++)
            {
                if (s[i].Is("CLUSTERED") || s[i].Is("NONCLUSTERED")) continue;
                if ((s[i].Is("INCLUDE") || s[i].Is("WITH")) && i + 1 < s.Count && s[i + 1].IsP("(")) { i = Engine.Close(s, i + 1); continue; }
                if (s[i].Is("ON") && i + 1 < s.Count && (s[i + 1].Text.Equals("[PRIMARY]", StringComparison.OrdinalIgnoreCase) || s[i + 1].Is("PRIMARY"))) { i++; continue; }
                kept.Add(s[i]);
            }
            var c = new Ctx(this);
            Run(Expr(kept, 0, kept.Count, c), c, null, false);
        }

        /// <summary>CREATE TABLE: IDENTITY keys become INTEGER PRIMARY KEY AUTOINCREMENT (so sqlite_sequence
        /// keeps the identity), (MAX) goes, text columns compare without case, server-only options go.</summary>
        private void CreateTable(List<Tok> s, int k)
        {
            int open = k;
            while (open < s.Count && !s[open].IsP("(")) open++;
            string table = s[open - 1].Text;
            int close = Engine.Close(s, open);
            var definitions = new List<string>();
            var identity = new List<string>();
            long seed = 1;
            List<int[]> parts = Engine.Split(s, open + 1, close);
            string keyOfIdentity = null;
            foreach (int[] part in parts)
            {
                Tok first = s[part[0]];
                if (first.Is("PRIMARY") || first.Is("CONSTRAINT") || first.Is("FOREIGN") || first.Is("UNIQUE") || first.Is("CHECK") || first.Is("INDEX")) continue;
                for (int i = part[0]; i < part[1]; i++)
                {
                    if (s[i].Is("IDENTITY")) keyOfIdentity = first.Name;
                }
            }
            foreach (int[] part in parts)
            {
                Tok first = s[part[0]];
                bool constraint = first.Is("PRIMARY") || first.Is("CONSTRAINT") || first.Is("FOREIGN") || first.Is("UNIQUE") || first.Is("CHECK") || first.Is("INDEX");
                var ctx = new Ctx(this);
                if (constraint)
                {
                    var kept = new List<Tok>();
                    for (int i = part[0]; i < part[1]; i++)
                    {
                        if (s[i].Is("CLUSTERED") || s[i].Is("NONCLUSTERED") || s[i].Is("ASC")) continue;
                        if (s[i].Is("WITH") && i + 1 < part[1] && s[i + 1].IsP("(")) { i = Engine.Close(s, i + 1); continue; }
                        if (s[i].Is("ON") && i + 1 < part[1] && !s[i + 1].Is("DELETE") && !s[i + 1].Is("UPDATE")) { i++; continue; }
                        kept.Add(s[i]);
                    }
                    // PRIMARY KEY (IdentityColumn) moves onto the column itself.
                    int p = kept.FindIndex(x => x.Is("PRIMARY"));
                    if (p >= 0 && keyOfIdentity != null && kept.Count == p + 5 && kept[p + 2].IsP("(")
                        && string.Equals(kept[p + 3].Name, keyOfIdentity, StringComparison.OrdinalIgnoreCase)) continue;
                    definitions.Add(Expr(kept, 0, kept.Count, ctx));
                    continue;
                }
                int j = part[0] + 1;
                var type = new StringBuilder();
                string typeName = s[j].Name;
                bool isIdentity = false, isText = Engine.IsText(typeName), collated = false, key = false;
                type.Append(typeName.ToUpperInvariant());
                j++;
                if (j < part[1] && s[j].IsP("("))
                {
                    int c = Engine.Close(s, j);
                    if (!(c == j + 2 && s[j + 1].Is("MAX"))) type.Append('(').Append(string.Join(",", s.GetRange(j + 1, c - j - 1).Where(x => !x.IsP(",")).Select(x => x.Text))).Append(')');
                    j = c + 1;
                }
                var rest = new List<string>();
                for (int i = j; i < part[1]; i++)
                {
                    Tok x = s[i];
                    if (x.Is("IDENTITY"))
                    {
                        isIdentity = true;
                        if (i + 1 < part[1] && s[i + 1].IsP("("))
                        {
                            int c = Engine.Close(s, i + 1);
                            List<int[]> args = Engine.Split(s, i + 2, c);
                            if (args.Count > 0) seed = long.Parse(string.Join("", s.GetRange(args[0][0], args[0][1] - args[0][0]).Select(y => y.Text)), CultureInfo.InvariantCulture);
                            i = c;
                        }
                        continue;
                    }
                    if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ROWGUIDCOL") || x.Is("SPARSE")) continue;
                    if (x.Is("NOT") && i + 2 < part[1] && s[i + 1].Is("FOR") && s[i + 2].Is("REPLICATION")) { i += 2; continue; }
                    if (x.Is("PRIMARY")) key = true;
                    if (x.Is("COLLATE") && i + 1 < part[1])
                    {
                        collated = true;
                        rest.Add("COLLATE " + (s[i + 1].Text.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || s[i + 1].Text.IndexOf("_BIN", StringComparison.OrdinalIgnoreCase) >= 0 ? "BINARY" : "NOCASE"));
                        i++;
                        continue;
                    }
                    if (x.Is("CONSTRAINT") && i + 1 < part[1]) { i++; continue; }
                    if (x.Is("DEFAULT"))
                    {
                        int e = i + 1;
                        if (e < part[1] && (s[e].IsP("-") || s[e].IsP("+"))) e++;
                        e++;
                        if (i + 1 < part[1] && s[i + 1].Kind == K.Word && e < part[1] && s[e].IsP("(")) e = Engine.Close(s, e) + 1;
                        else if (i + 1 < part[1] && s[i + 1].IsP("(")) e = Engine.Close(s, i + 1) + 1;
                        rest.Add("DEFAULT (" + Expr(s, i + 1, e, ctx) + ")");
                        i = e - 1;
                        continue;
                    }
                    if (x.Is("REFERENCES"))
                    {
                        int e = i + 2;
                        rest.Add("REFERENCES " + Ident(s[i + 1].Name));
                        while (e < part[1] && !s[e].Is("ON") && !s[e].Is("NOT") && !s[e].Is("NULL") && !s[e].Is("DEFAULT") && !s[e].Is("CHECK")) rest.Add(s[e++].Text);
                        i = e - 1;
                        continue;
                    }
                    rest.Add(x.Kind == K.Quoted ? Ident(x.Name) : x.Text);
                }
                if (isIdentity)
                {
                    identity.Add(first.Name);
                    if (!key && string.Equals(first.Name, keyOfIdentity, StringComparison.OrdinalIgnoreCase)) rest.Insert(0, "PRIMARY KEY");
                    int pk = rest.FindIndex(x => x.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase));
                    if (pk >= 0) rest.Insert(pk + 2, "AUTOINCREMENT");
                    else if (rest.Contains("PRIMARY KEY")) rest.Insert(rest.IndexOf("PRIMARY KEY") + 1, "AUTOINCREMENT");
                    else throw new NotSupportedException("An IDENTITY column that is not the primary key is not available in this stand-in (" + table + "." + first.Name + ").");
                    definitions.Add(Ident(first.Name) + " INTEGER " + string.Join(" ", rest));
                    continue;
                }
                if (isText && !collated) rest.Add("COLLATE NOCASE");
                definitions.Add(Ident(first.Name) + " " + type + " " + string.Join(" ", rest));
            }
            var run = new Ctx(this);
            string tableName = s[open - 1].Name;
            Run("CREATE TABLE " + Ident(tableName) + " (" + string.Join(", ", definitions) + ")", run, null, false);
            if (identity.Count > 0 && seed != 1)
                Run("INSERT INTO sqlite_sequence (name, seq) VALUES (" + Quote(tableName) + ", " + (seed - 1).ToString(CultureInfo.InvariantCulture) + ")", run, null, false);
        }

        /// <summary>CREATE FUNCTION: a scalar function is kept, translated, in the catalog and put in
        /// place of each dbo.Name(...) call as a subquery. Bodies of the forms RETURN (expr) and
        /// DECLARE @r; SELECT @r = ... FROM ...; RETURN @r are understood.</summary>
        private void CreateFunction(List<Tok> s, int k)
        {
            int open = k;
            while (open < s.Count && !s[open].IsP("(")) open++;
            string name = s[open - 1].Name;
            int close = Engine.Close(s, open);
            var names = Engine.Split(s, open + 1, close).Where(p => p[1] > p[0]).Select(p => Engine.Bare(s[p[0]].Text).ToLowerInvariant()).ToList();
            int i = close + 1;
            while (i < s.Count && !s[i].Is("AS")) i++;
            i++;
            if (i < s.Count && s[i].Is("BEGIN")) i++;
            int end = s.Count;
            if (s[end - 1].IsP(";")) end--;
            if (s[end - 1].Is("END")) end--;
            var body = s.GetRange(i, end - i);
            var ctx = new Ctx(this);
            string sql = null;
            var assigned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            while (pos < body.Count)
            {
                while (pos < body.Count && body[pos].IsP(";")) pos++;
                if (pos >= body.Count) break;
                int start = pos;
                pos = End(body, pos);
                List<Tok> st = body.GetRange(start, pos - start);
                if (st[0].Is("DECLARE")) continue;
                if (st[0].Is("RETURN"))
                {
                    if (st.Count == 2 && st[1].Kind == K.Var && assigned.ContainsKey(Engine.Bare(st[1].Text))) sql = assigned[Engine.Bare(st[1].Text)];
                    else sql = "(" + Expr(st, 1, st.Count, ctx) + ")";
                    break;
                }
                if (st[0].Is("SELECT") && st.Count > 3 && st[1].Kind == K.Var && st[2].IsP("="))
                {
                    int from = st.FindIndex(x => x.Is("FROM"));
                    if (from < 0) from = st.Count;
                    string variable = Engine.Bare(st[1].Text);
                    string expression = AssignExpression(st, variable, 3, from, ctx);
                    assigned[variable] = "(SELECT " + expression + (from < st.Count ? " " + Expr(st, from, st.Count, ctx) : "") + ")";
                    continue;
                }
                throw new NotSupportedException("This stand-in cannot translate the function body statement: " + string.Join(" ", st));
            }
            if (sql == null) throw new NotSupportedException("Function " + name + " has no RETURN.");
            Run("CREATE TABLE IF NOT EXISTS __function (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)", new Ctx(this), null, false);
            using (var command = db.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO __function (name, parameters, body) VALUES (@n, @p, @b)";
                command.Parameters.AddWithValue("@n", name);
                command.Parameters.AddWithValue("@p", string.Join(",", names));
                command.Parameters.AddWithValue("@b", sql);
                command.ExecuteNonQuery();
            }
        }

        private string Inline(string name, List<string> arguments)
        {
            object[] row = null;
            using (var command = db.CreateCommand())
            {
                command.CommandText = "SELECT parameters, body FROM sqlite_master M, __function F WHERE M.name = '__function' AND F.name = @n";
                command.Parameters.AddWithValue("@n", name);
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read()) row = new object[] { reader.GetString(0), reader.GetString(1) };
                    }
                }
                catch (SQLiteException) { row = null; }
            }
            if (row == null) throw new SqlException(4121, "Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo." + name + "\", or the name is ambiguous.");
            string[] names = ((string)row[0]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length != arguments.Count) throw new SqlException(313, "An insufficient number of arguments were supplied for the procedure or function dbo." + name + ".");
            List<Tok> body = Engine.Tokenize((string)row[1]);
            return string.Join(" ", body.Select(x =>
            {
                if (x.Kind == K.Var)
                {
                    int index = Array.IndexOf(names, Engine.Bare(x.Text).ToLowerInvariant());
                    if (index >= 0) return "(" + arguments[index] + ")";
                }
                return x.Text;
            }));
        }

        // ------------------------------------------------------------------ expressions

        private sealed class Ctx
        {
            public readonly Batch Batch;
            public readonly HashSet<string> Used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Returning;

            public Ctx(Batch batch) { Batch = batch; }
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        private static string Ident(string name)
        {
            return name.IndexOf(']') < 0 ? "[" + name + "]" : "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Translates the T-SQL tokens [from, to) into SQLite text.</summary>
        private string Expr(List<Tok> t, int from, int to, Ctx ctx)
        {
            var output = new List<string>();
            var limits = new Stack<string>();
            limits.Push(null);
            string head = from < to && t[from].Kind == K.Word ? t[from].Text.ToUpperInvariant() : "";
            for (int i = from; i < to; i++)
            {
                Tok x = t[i];
                switch (x.Kind)
                {
                    case K.Punct:
                        if (x.Text == "(") { limits.Push(null); output.Add("("); continue; }
                        if (x.Text == ")")
                        {
                            string limit = limits.Count > 1 ? limits.Pop() : null;
                            if (limit != null) output.Add("LIMIT " + limit);
                            output.Add(")");
                            continue;
                        }
                        if (x.Text == "+" && ((i > from && t[i - 1].Kind == K.String) || (i + 1 < to && t[i + 1].Kind == K.String))) { output.Add("||"); continue; }
                        output.Add(x.Text);
                        continue;
                    case K.Var:
                        output.Add(Variable(x, ctx));
                        continue;
                    case K.Quoted:
                        output.Add(Ident(x.Name));
                        continue;
                    case K.Word:
                        break;
                    default:
                        output.Add(x.Text);
                        continue;
                }
                string word = x.Text.ToUpperInvariant();
                if (word == "SELECT")
                {
                    output.Add("SELECT");
                    while (i + 1 < to && (t[i + 1].Is("DISTINCT") || t[i + 1].Is("ALL"))) output.Add(t[++i].Text);
                    if (i + 1 < to && t[i + 1].Is("TOP"))
                    {
                        i += 2;
                        string limit;
                        if (t[i].IsP("("))
                        {
                            int c = Engine.Close(t, i);
                            limit = "(" + Expr(t, i + 1, c, ctx) + ")";
                            i = c;
                        }
                        else limit = Expr(t, i, i + 1, ctx);
                        if (i + 1 < to && (t[i + 1].Is("PERCENT") || (t[i + 1].Is("WITH") && i + 2 < to && t[i + 2].Is("TIES"))))
                            throw new NotSupportedException("TOP ... PERCENT / WITH TIES is not available in this stand-in.");
                        limits.Pop();
                        limits.Push(limit);
                    }
                    continue;
                }
                if (word == "OUTPUT" && (head == "INSERT" || head == "UPDATE" || head == "DELETE") && limits.Count == 1)
                {
                    int end = i + 1;
                    while (end < to && !(t[end].Is("VALUES") || t[end].Is("SELECT") || t[end].Is("DEFAULT") || t[end].Is("FROM") || t[end].Is("WHERE") || t[end].IsP("("))) end++;
                    if (end < to && t[end].Is("INTO")) throw new NotSupportedException("OUTPUT ... INTO is not available in this stand-in.");
                    var kept = new List<Tok>();
                    for (int j = i + 1; j < end; j++)
                    {
                        if ((t[j].Is("INSERTED") || t[j].Is("DELETED")) && j + 1 < end && t[j + 1].IsP(".")) { j++; continue; }
                        kept.Add(t[j]);
                    }
                    ctx.Returning = Expr(kept, 0, kept.Count, ctx);
                    i = end - 1;
                    continue;
                }
                if (word == "DBO" && i + 2 < to && t[i + 1].IsP(".") && (t[i + 2].Kind == K.Word || t[i + 2].Kind == K.Quoted))
                {
                    if (i + 3 < to && t[i + 3].IsP("("))
                    {
                        int c = Engine.Close(t, i + 3);
                        var arguments = Engine.Split(t, i + 4, c).Select(p => Expr(t, p[0], p[1], ctx)).ToList();
                        output.Add(Inline(t[i + 2].Name, arguments));
                        i = c;
                    }
                    else i++;
                    continue;
                }
                if (word == "SYS" && i + 2 < to && t[i + 1].IsP(".") && t[i + 2].Is("IDENTITY_COLUMNS"))
                {
                    output.Add("(SELECT name AS object_id, seq AS last_value, 1 AS seed_value, 1 AS increment_value FROM sqlite_sequence)");
                    i += 2;
                    if (!(i + 1 < to && (t[i + 1].Is("AS") || (t[i + 1].Kind != K.Punct && !NotAlias.Contains(t[i + 1].Text))))) output.Add("AS identity_columns");
                    continue;
                }
                if (word == "WITH" && i + 2 < to && t[i + 1].IsP("(") && (t[i + 2].Is("NOLOCK") || t[i + 2].Is("ROWLOCK") || t[i + 2].Is("UPDLOCK") || t[i + 2].Is("HOLDLOCK") || t[i + 2].Is("READPAST") || t[i + 2].Is("TABLOCK") || t[i + 2].Is("READCOMMITTED")))
                {
                    i = Engine.Close(t, i + 1);
                    continue;
                }
                if (word == "CURRENT_TIMESTAMP") { output.Add(Now); continue; }
                if (i + 1 < to && t[i + 1].IsP("("))
                {
                    int c = Engine.Close(t, i + 1);
                    string call = Function(word, t, i + 1, c, ctx);
                    if (call != null)
                    {
                        output.Add(call);
                        i = c;
                        continue;
                    }
                }
                output.Add(x.Text);
            }
            if (limits.Count == 1 && limits.Peek() != null) output.Add("LIMIT " + limits.Peek());
            return string.Join(" ", output);
        }

        private string Variable(Tok x, Ctx ctx)
        {
            string upper = x.Text.ToUpperInvariant();
            if (upper == "@@IDENTITY") return "last_insert_rowid()";
            if (upper == "@@ROWCOUNT") return "changes()";
            if (upper == "@@VERSION") return "'Microsoft SQL Server (stand-in on SQLite " + db.ServerVersion + ")'";
            if (upper.StartsWith("@@", StringComparison.Ordinal)) throw new NotSupportedException(x.Text + " is not available in this stand-in.");
            string name = Engine.Bare(x.Text);
            ctx.Used.Add(name);
            return "@" + name.ToLowerInvariant();
        }

        /// <summary>A T-SQL function call (name at open - 1, arguments in (open, close)) in SQLite, or null to keep it.</summary>
        private string Function(string name, List<Tok> t, int open, int close, Ctx ctx)
        {
            List<int[]> args = Engine.Split(t, open + 1, close);
            Func<int, string> arg = n => Expr(t, args[n][0], args[n][1], ctx);
            switch (name)
            {
                case "ISNULL":
                    return "IFNULL(" + arg(0) + ", " + arg(1) + ")";
                case "GETDATE": case "SYSDATETIME":
                    return Now;
                case "GETUTCDATE": case "SYSUTCDATETIME":
                    return UtcNow;
                case "DATEPART":
                    return DatePart(t[args[0][0]].Text, arg(1));
                case "YEAR": case "MONTH": case "DAY":
                    return DatePart(name, arg(0));
                case "SCOPE_IDENTITY":
                    return "last_insert_rowid()";
                case "IDENT_CURRENT":
                {
                    string table = Quote(ObjectName(t, args[0]));
                    return "(SELECT COALESCE((SELECT seq FROM sqlite_sequence WHERE name = " + table + " COLLATE NOCASE), " +
                           "(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = " + table + " COLLATE NOCASE AND sql LIKE '%AUTOINCREMENT%')))";
                }
                case "OBJECT_ID":
                {
                    string kind = args.Count > 1 ? t[args[1][0]].Name.Trim().ToUpperInvariant() : "";
                    string types = kind == "U" ? "'table'" : kind == "V" ? "'view'" : "'table', 'view'";
                    return "(SELECT name FROM sqlite_master WHERE type IN (" + types + ") AND name = " + Quote(ObjectName(t, args[0])) + " COLLATE NOCASE)";
                }
                case "CAST": case "TRY_CAST":
                {
                    int a = close - 1;
                    while (a > open && !t[a].Is("AS")) a--;
                    return Cast(Expr(t, open + 1, a, ctx), t, a + 1, close, name == "TRY_CAST");
                }
                case "CONVERT": case "TRY_CONVERT":
                    return Cast(arg(1), t, args[0][0], args[0][1], name == "TRY_CONVERT");
                case "IFNULL": case "SUBSTR": case "INSTR": case "STRFTIME": case "GROUP_CONCAT": case "JULIANDAY": case "PRINTF": case "LENGTH": case "TYPEOF":
                    // SQLite functions the server does not have.
                    throw new SqlException(195, "'" + name + "' is not a recognized built-in function name.");
                default:
                    return null;
            }
        }

        private string ObjectName(List<Tok> t, int[] range)
        {
            Tok token = t[range[0]];
            string name = token.Kind == K.Var ? Convert.ToString(Value(Engine.Bare(token.Text)), CultureInfo.InvariantCulture) : token.Name;
            return name.Split('.').Last().Trim('[', ']');
        }

        private static string DatePart(string part, string value)
        {
            switch (part.ToUpperInvariant())
            {
                case "YEAR": case "YY": case "YYYY": return "CAST(strftime('%Y', " + value + ") AS INTEGER)";
                case "QUARTER": case "QQ": case "Q": return "((CAST(strftime('%m', " + value + ") AS INTEGER) + 2) / 3)";
                case "MONTH": case "MM": case "M": return "CAST(strftime('%m', " + value + ") AS INTEGER)";
                case "DAYOFYEAR": case "DY": case "Y": return "CAST(strftime('%j', " + value + ") AS INTEGER)";
                case "DAY": case "DD": case "D": return "CAST(strftime('%d', " + value + ") AS INTEGER)";
                case "WEEKDAY": case "DW": return "(CAST(strftime('%w', " + value + ") AS INTEGER) + 1)";
                case "HOUR": case "HH": return "CAST(strftime('%H', " + value + ") AS INTEGER)";
                case "MINUTE": case "MI": case "N": return "CAST(strftime('%M', " + value + ") AS INTEGER)";
                case "SECOND": case "SS": case "S": return "CAST(strftime('%S', " + value + ") AS INTEGER)";
                default: throw new NotSupportedException("DATEPART(" + part + ", ...) is not available in this stand-in.");
            }
        }

        /// <summary>CAST/CONVERT of a translated value to the T-SQL type in t[from, to).</summary>
        private static string Cast(string value, List<Tok> t, int from, int to, bool tryConvert)
        {
            string typeText = string.Join("", t.GetRange(from, to - from).Select(x => x.Text));
            int scale;
            Type type = Engine.TypeOf(typeText, out scale);
            if (type == typeof(bool))
                return "((" + value + ") <> 0)";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
            {
                if (!tryConvert) return "CAST(" + value + " AS INTEGER)";
                string v = "TRIM(" + value + ")";
                string digits = "LTRIM(" + v + ", '+-')";
                return "(CASE WHEN (" + value + ") IS NULL THEN NULL WHEN typeof(" + value + ") = 'integer' THEN (" + value + ") WHEN " + v + " = '' THEN 0 " +
                       "WHEN LENGTH(" + v + ") - LENGTH(" + digits + ") <= 1 AND " + digits + " <> '' AND " + digits + " NOT GLOB '*[^0-9]*' THEN CAST(" + v + " AS INTEGER) END)";
            }
            if (type == typeof(decimal)) return "ROUND(CAST(" + value + " AS REAL), " + Math.Max(scale, 0).ToString(CultureInfo.InvariantCulture) + ")";
            if (type == typeof(double) || type == typeof(float)) return "CAST(" + value + " AS REAL)";
            if (type == typeof(DateTime))
                return typeText.StartsWith("DATE", StringComparison.OrdinalIgnoreCase) && !typeText.StartsWith("DATETIME", StringComparison.OrdinalIgnoreCase)
                    ? "date(" + value + ")" : "strftime('%Y-%m-%d %H:%M:%f', " + value + ")";
            if (type == typeof(byte[])) return "CAST(" + value + " AS BLOB)";
            if (type == typeof(string))
            {
                Match length = Regex.Match(typeText, @"\((\d+)\)");
                return length.Success ? "SUBSTR(CAST(" + value + " AS TEXT), 1, " + length.Groups[1].Value + ")" : "CAST(" + value + " AS TEXT)";
            }
            if (type == typeof(Guid)) return "CAST(" + value + " AS TEXT)";
            throw new NotSupportedException("CAST to " + typeText + " is not available in this stand-in.");
        }

        /// <summary>The types of the computed columns of a SELECT whose type the T-SQL text shows
        /// (CAST/CONVERT, CASE ... THEN CAST, COUNT, IDENT_CURRENT, SCOPE_IDENTITY, GETDATE).</summary>
        private Type[] Hints(List<Tok> s)
        {
            int depth = 0, select = -1;
            for (int i = 0; i < s.Count; i++)
            {
                if (s[i].IsP("(")) depth++;
                else if (s[i].IsP(")")) depth--;
                else if (depth == 0 && s[i].Is("SELECT")) { select = i; break; }
            }
            if (select < 0) return null;
            int from = select + 1;
            while (from < s.Count && (s[from].Is("DISTINCT") || s[from].Is("ALL"))) from++;
            if (from < s.Count && s[from].Is("TOP")) from += s[from + 1].IsP("(") ? Engine.Close(s, from + 1) - from + 1 : 2;
            int to = from;
            depth = 0;
            for (; to < s.Count; to++)
            {
                if (s[to].IsP("(")) depth++;
                else if (s[to].IsP(")")) depth--;
                else if (depth == 0 && (s[to].Is("FROM") || s[to].Is("WHERE") || s[to].Is("GROUP") || s[to].Is("ORDER") || s[to].Is("UNION") || s[to].Is("INTO") || s[to].IsP(";"))) break;
            }
            var hints = new List<Type>();
            foreach (int[] item in Engine.Split(s, from, to))
            {
                if (item[1] <= item[0] || s[item[1] - 1].IsP("*")) return null;
                int scale;
                Tok head = s[item[0]];
                Type type = null;
                string name = head.Kind == K.Word ? head.Text.ToUpperInvariant() : head.Text.ToUpperInvariant();
                if ((name == "CAST" || name == "TRY_CAST" || name == "CONVERT" || name == "TRY_CONVERT") && item[0] + 1 < item[1] && s[item[0] + 1].IsP("("))
                {
                    int c = Engine.Close(s, item[0] + 1);
                    if (name.EndsWith("CAST", StringComparison.Ordinal))
                    {
                        int a = c - 1;
                        while (a > item[0] && !s[a].Is("AS")) a--;
                        type = Engine.TypeOf(string.Join("", s.GetRange(a + 1, c - a - 1).Select(x => x.Text)), out scale);
                    }
                    else type = Engine.TypeOf(s[item[0] + 2].Text, out scale);
                }
                else if (name == "CASE")
                {
                    int then = -1, d = 0;
                    for (int i = item[0] + 1; i < item[1]; i++)
                    {
                        if (s[i].IsP("(")) d++;
                        else if (s[i].IsP(")")) d--;
                        else if (d == 0 && s[i].Is("THEN")) { then = i; break; }
                    }
                    if (then > 0 && then + 2 < item[1] && (s[then + 1].Is("CAST") || s[then + 1].Is("CONVERT")))
                    {
                        int c = Engine.Close(s, then + 2);
                        int a = c - 1;
                        while (a > then && !s[a].Is("AS")) a--;
                        type = s[then + 1].Is("CAST") ? Engine.TypeOf(string.Join("", s.GetRange(a + 1, c - a - 1).Select(x => x.Text)), out scale) : Engine.TypeOf(s[then + 3].Text, out scale);
                    }
                }
                else if (head.Kind == K.Var && !name.StartsWith("@@", StringComparison.Ordinal) && (item[1] - item[0] == 1 || s[item[0] + 1].Is("AS") || item[1] - item[0] == 2))
                {
                    object value = Value(Engine.Bare(head.Text));
                    type = value is Enum ? Enum.GetUnderlyingType(value.GetType()) : value is char ? typeof(string) : value.GetType();
                    if (Engine.SqlTypeName(type) == "sql_variant") type = null;
                }
                else if (name == "COUNT") type = typeof(int);
                else if (name == "IDENT_CURRENT" || name == "SCOPE_IDENTITY" || name == "@@IDENTITY") type = typeof(decimal);
                else if (name == "GETDATE" || name == "GETUTCDATE" || name == "SYSDATETIME" || name == "CURRENT_TIMESTAMP") type = typeof(DateTime);
                hints.Add(type);
            }
            return hints.ToArray();
        }

        // ------------------------------------------------------------------ running SQLite

        private object Value(string name)
        {
            object value;
            if (variables.TryGetValue(name, out value)) return value;
            SqlParameter parameter;
            if (parameters.TryGetValue(name, out parameter))
            {
                if (parameter.Value == null)
                    throw new SqlException(8178, "The parameterized query expects the parameter '@" + name + "', which was not supplied.");
                return parameter.Value;
            }
            throw new SqlException(137, "Must declare the scalar variable \"@" + name + "\".");
        }

        private object Scalar(string sql, Ctx ctx, Type hint)
        {
            List<SqlDataReader.ResultSet> sets = Run(sql, ctx, hint == null ? null : new[] { hint }, false);
            return sets.Count > 0 && sets[0].Rows.Count > 0 ? sets[0].Rows[0][0] : null;
        }

        private List<SqlDataReader.ResultSet> Run(string sql, Ctx ctx, Type[] hints, bool publish)
        {
            var sets = new List<SqlDataReader.ResultSet>();
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandTimeout = timeout;
                foreach (string name in ctx.Used)
                    command.Parameters.AddWithValue("@" + name.ToLowerInvariant(), Engine.ToSqlite(Value(name)));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        var set = new SqlDataReader.ResultSet
                        {
                            Names = new string[reader.FieldCount],
                            Types = new Type[reader.FieldCount],
                            Declared = new bool[reader.FieldCount]
                        };
                        var scales = new int[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string declared = reader.GetDataTypeName(i);
                            // The server gives a computed column without an alias no name.
                            set.Names[i] = string.IsNullOrEmpty(declared) && !Regex.IsMatch(reader.GetName(i), @"^[A-Za-z_][A-Za-z0-9_]*$") ? "" : reader.GetName(i);
                            set.Types[i] = Engine.TypeOf(declared, out scales[i]);
                            set.Declared[i] = set.Types[i] != null;
                            if (set.Types[i] == null && hints != null && i < hints.Length) set.Types[i] = hints[i];
                        }
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = Engine.ToClr(Raw(reader, i), set.Types[i], scales[i]);
                            set.Rows.Add(row);
                        }
                        for (int i = 0; i < set.Types.Length; i++)
                        {
                            if (set.Types[i] != null) continue;
                            // One type per computed column: integers become float when other rows hold floats.
                            if (set.Rows.Any(r => r[i] is double) && set.Rows.Any(r => r[i] is int || r[i] is long))
                            {
                                foreach (object[] r in set.Rows)
                                {
                                    if (r[i] is int || r[i] is long) r[i] = Convert.ToDouble(r[i], CultureInfo.InvariantCulture);
                                }
                            }
                            object sample = set.Rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                            set.Types[i] = sample == null ? typeof(string) : sample.GetType();
                        }
                        sets.Add(set);
                    }
                    if (publish && reader.RecordsAffected >= 0 && !noCount) Affected = Math.Max(Affected, 0) + reader.RecordsAffected;
                }
            }
            if (publish) Sets.AddRange(sets);
            return sets;
        }

        private static object Raw(SQLiteDataReader reader, int i)
        {
            switch (reader.GetFieldAffinity(i))
            {
                case TypeAffinity.Null: return DBNull.Value;
                case TypeAffinity.Int64: return reader.GetInt64(i);
                case TypeAffinity.Double: return reader.GetDouble(i);
                case TypeAffinity.Blob:
                {
                    long length = reader.GetBytes(i, 0, null, 0, 0);
                    var data = new byte[length];
                    reader.GetBytes(i, 0, data, 0, (int)length);
                    return data;
                }
                default: return reader.GetString(i);
            }
        }
    }
}
