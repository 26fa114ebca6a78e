// Part of the stand-in for the SQL Server client provider (System.Data.SqlClient); it is not the real
// provider. This file keeps the catalogs, one SQLite file each, and runs the T-SQL the project sends.
// A command text is split into statements. DECLARE, SELECT @variable = ..., IF ... BEGIN ... END,
// EXEC xp_instance_regread, DBCC CHECKIDENT, BACKUP DATABASE, RESTORE VERIFYONLY, CREATE TABLE and
// CREATE FUNCTION are carried out here; in every other statement TOP, OUTPUT INSERTED, ISNULL,
// GETDATE, DATEPART, TRY_CONVERT, CONCAT, IDENT_CURRENT, OBJECT_ID, sys.identity_columns, (MAX),
// N'' literals and dbo. function calls are rewritten before SQLite runs it.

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
        internal const string Shared = ";Foreign Keys=True;BusyTimeout=30000;Journal Mode=Wal";

        internal const string ReadOnly = ";Read Only=True;FailIfMissing=True";

        private const int SaltLength = 16;

        private static readonly object creating = new object();

        private static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_FOLDER");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The folder that the stand-in reports as the server's backup folder.
        /// </summary>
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
            if (string.IsNullOrEmpty(catalog))
            {
                throw new SqlException("The connection string names no database (Initial Catalog).");
            }
            string name = catalog;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return Path.Combine(Folder, name.ToLowerInvariant() + ".db");
        }

        internal static SQLiteConnection Open(string catalog)
        {
            string file = FileOf(catalog);
            lock (creating)
            {
                // A catalog that does not exist is created on first open, empty unless
                // SQLSERVER_STANDIN_SCRIPT is set. SQL Server instead fails when a connection
                // names a database that does not exist.
                if (!File.Exists(file))
                {
                    Create(file);
                }
            }
            return Connect(file, Shared);
        }

        internal static SQLiteConnection Connect(string file, string options)
        {
            var connection = new SQLiteConnection("Data Source=" + file + options);
            connection.Open();
            connection.BindFunction(new SQLiteFunctionAttribute("PWDENCRYPT", 1, FunctionType.Scalar), new PasswordHash());
            connection.BindFunction(new SQLiteFunctionAttribute("PWDCOMPARE", 2, FunctionType.Scalar), new PasswordCompare());
            connection.BindFunction(new SQLiteFunctionAttribute("TRY_CONVERT_INT", 1, FunctionType.Scalar), new TryConvertInt());
            return connection;
        }

        /// <summary>
        /// Runs the script of SQLSERVER_STANDIN_SCRIPT batch by batch (GO lines) into a new file, which
        /// becomes the catalog only when every batch has run.
        /// </summary>
        private static void Create(string file)
        {
            string temporary = file + ".creating";
            File.Delete(temporary);
            using (SQLiteConnection connection = Connect(temporary, ";Foreign Keys=True"))
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                string script = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_SCRIPT");
                if (!string.IsNullOrEmpty(script))
                {
                    foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        Engine.Execute(connection, batch, new Dictionary<string, object>());
                    }
                }
                transaction.Commit();
            }
            File.Move(temporary, file);
        }

        /// <summary>
        /// The stand-in's password hash: a random salt of 16 bytes followed by the SHA-256 of the
        /// salt and the UTF-8 bytes of the password.
        /// </summary>
        private static byte[] Hash(string password, byte[] salt)
        {
            byte[] digest = SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(password)).ToArray());
            return salt.Concat(digest).ToArray();
        }

        private sealed class PasswordHash : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (!(args[0] is string password))
                {
                    return DBNull.Value;
                }
                return Hash(password, RandomNumberGenerator.GetBytes(SaltLength));
            }
        }

        private sealed class PasswordCompare : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (!(args[0] is string password) || !(args[1] is byte[] stored) || stored.Length != SaltLength + SHA256.HashSizeInBytes)
                {
                    return 0L;
                }
                byte[] computed = Hash(password, stored.Take(SaltLength).ToArray());
                return CryptographicOperations.FixedTimeEquals(computed, stored) ? 1L : 0L;
            }
        }

        /// <summary>
        /// TRY_CONVERT(INT, text): the whole number the text holds when it is within the range of
        /// INT, otherwise NULL.
        /// </summary>
        private sealed class TryConvertInt : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                string text = Convert.ToString(args[0], CultureInfo.InvariantCulture).Trim();
                if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number))
                {
                    return (long)number;
                }
                return DBNull.Value;
            }
        }
    }

    internal enum TokenKind
    {
        Word,
        Number,
        Text,
        Quoted,
        Variable,
        Symbol
    }

    internal sealed class Token
    {
        internal Token(TokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        internal TokenKind Kind { get; }

        /// <summary>
        /// The token as SQLite reads it (a text literal without its N prefix).
        /// </summary>
        internal string Text { get; }

        /// <summary>
        /// A text literal without its quotes, a name without its brackets, a variable without '@'.
        /// </summary>
        internal string Name
        {
            get
            {
                if (Kind == TokenKind.Text)
                {
                    return Text.Substring(1, Text.Length - 2).Replace("''", "'");
                }
                if (Kind == TokenKind.Quoted || Kind == TokenKind.Variable)
                {
                    return Text.Trim('[', ']', '@');
                }
                return Text;
            }
        }

        internal bool Is(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsSymbol(string symbol)
        {
            return Kind == TokenKind.Symbol && Text == symbol;
        }
    }

    /// <summary>
    /// A result set read completely: column names, whether each column has a declared type, rows.
    /// </summary>
    internal sealed class Result
    {
        internal Result(string[] names, bool[] declared)
        {
            Names = names;
            Declared = declared;
        }

        internal string[] Names { get; }

        internal bool[] Declared { get; }

        internal List<object[]> Rows { get; } = new List<object[]>();
    }

    internal static class Engine
    {
        private const int ForeignKeyViolation = 547;

        private static readonly string[] Pairs = { "<=", ">=", "<>" };

        private static readonly Regex DateText = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d+)?$");

        internal static Batch Run(SqlCommand command)
        {
            if (command.Connection == null || command.Connection.Inner == null)
            {
                throw new InvalidOperationException("The command needs an open connection.");
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlParameter parameter in command.Parameters.Items)
            {
                parameters[parameter.ParameterName.TrimStart('@')] = parameter.Value;
            }
            return Execute(command.Connection.Inner, command.CommandText, parameters);
        }

        internal static Batch Execute(SQLiteConnection connection, string text, Dictionary<string, object> parameters)
        {
            var batch = new Batch(connection, parameters);
            try
            {
                batch.Execute(text);
            }
            catch (SQLiteException e)
            {
                // Only a foreign key failure gets a SQL Server error number, 547. Every other
                // SQLite error reports number 0, whereas SQL Server gives each error its own
                // number.
                int number = e.Message.Contains("FOREIGN KEY constraint failed") ? ForeignKeyViolation : 0;
                throw new SqlException(e.Message, number, e);
            }
            return batch;
        }

        internal static SQLiteCommand Command(SQLiteConnection connection, string sql, params object[] values)
        {
            var command = new SQLiteCommand(sql, connection);
            foreach (object value in values)
            {
                command.Parameters.Add(new SQLiteParameter { Value = value });
            }
            return command;
        }

        internal static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                bool prefixed = (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'';
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    continue;
                }
                TokenKind kind;
                if (c == '\'' || c == '[' || prefixed)
                {
                    if (prefixed)
                    {
                        start = ++i;
                    }
                    kind = sql[i] == '[' ? TokenKind.Quoted : TokenKind.Text;
                    i = Closing(sql, i, kind == TokenKind.Quoted ? ']' : '\'') + 1;
                }
                else if (c == '@' || c == '_' || char.IsLetterOrDigit(c))
                {
                    kind = c == '@' ? TokenKind.Variable : char.IsDigit(c) ? TokenKind.Number : TokenKind.Word;
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || (sql[i] == '.' && kind == TokenKind.Number)))
                    {
                        i++;
                    }
                }
                else
                {
                    kind = TokenKind.Symbol;
                    i += i + 1 < sql.Length && Pairs.Contains(sql.Substring(i, 2)) ? 2 : 1;
                }
                tokens.Add(new Token(kind, sql.Substring(start, i - start)));
            }
            return tokens;
        }

        /// <summary>
        /// Where the quote or bracket opened at <paramref name="open"/> closes; a doubled closing
        /// character stands for itself.
        /// </summary>
        private static int Closing(string sql, int open, char close)
        {
            int i = open + 1;
            while (i < sql.Length)
            {
                if (sql[i] == close && (i + 1 == sql.Length || sql[i + 1] != close))
                {
                    return i;
                }
                i += sql[i] == close ? 2 : 1;
            }
            throw new SqlException("Unclosed " + sql[open] + " in: " + sql.Substring(open));
        }

        /// <summary>
        /// The statements in [from, to): they end at a ';' or before an EXEC that is outside
        /// parentheses and BEGIN/CASE ... END.
        /// </summary>
        internal static List<List<Token>> Statements(List<Token> t, int from, int to)
        {
            var statements = new List<List<Token>>();
            int start = from;
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                // Without a ';' two statements stay one statement here, except that EXEC always
                // starts a new one. T-SQL accepts consecutive statements with no separator.
                if (depth == 0 && (t[i].IsSymbol(";") || t[i].Is("EXEC")))
                {
                    if (i > start)
                    {
                        statements.Add(t.GetRange(start, i - start));
                    }
                    start = t[i].Is("EXEC") ? i : i + 1;
                }
                else if (t[i].IsSymbol("(") || t[i].Is("BEGIN") || t[i].Is("CASE"))
                {
                    depth++;
                }
                else if (t[i].IsSymbol(")") || t[i].Is("END"))
                {
                    depth--;
                }
            }
            if (to > start)
            {
                statements.Add(t.GetRange(start, to - start));
            }
            return statements;
        }

        /// <summary>
        /// The index of the parenthesis that closes the one at <paramref name="open"/>.
        /// </summary>
        internal static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[i].IsSymbol(")") && --depth == 0)
                {
                    return i;
                }
            }
            throw new SqlException("A '(' is not closed.");
        }

        /// <summary>
        /// The index of <paramref name="word"/> outside parentheses from <paramref name="from"/> on, or -1.
        /// </summary>
        internal static int Find(List<Token> t, int from, string word)
        {
            int depth = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[i].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && t[i].Is(word))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The parts of [from, to) between the commas outside parentheses, as [start, end) pairs.
        /// </summary>
        internal static List<int[]> Split(List<Token> t, int from, int to)
        {
            var parts = new List<int[]>();
            int start = from;
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (t[i].IsSymbol("("))
                {
                    depth++;
                }
                else if (t[i].IsSymbol(")"))
                {
                    depth--;
                }
                else if (depth == 0 && t[i].IsSymbol(","))
                {
                    parts.Add(new[] { start, i });
                    start = i + 1;
                }
            }
            parts.Add(new[] { start, to });
            return parts;
        }

        /// <summary>
        /// The .NET type of a column declared with a type of the project's schema, and the scale of
        /// a DECIMAL; null for a column without a declared type (a computed one).
        /// </summary>
        internal static Type TypeOf(string declared, out int scale)
        {
            Match match = Regex.Match(declared ?? "", @"^\s*(\w+)(?:\s*\(\s*\d+\s*,\s*(\d+))?");
            scale = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            switch (match.Groups[1].Value.ToUpperInvariant())
            {
                case "BIT":
                    return typeof(bool);
                case "INT":
                case "INTEGER":
                    return typeof(int);
                case "DECIMAL":
                    return typeof(decimal);
                case "FLOAT":
                    return typeof(double);
                case "DATETIME":
                    return typeof(DateTime);
                case "NVARCHAR":
                    return typeof(string);
                case "VARBINARY":
                    return typeof(byte[]);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A value read from SQLite as the type of its column. A computed column gives an INT for
        /// an integer within its range and a DATETIME for a date text.
        /// </summary>
        internal static object ToClr(object raw, Type type, int scale)
        {
            if (raw is DBNull)
            {
                return raw;
            }
            if (type == null)
            {
                if (raw is long number && number >= int.MinValue && number <= int.MaxValue)
                {
                    return (int)number;
                }
                // A computed value that looks like a date comes back as a DateTime. SQL Server
                // keeps the type of the expression, so a string holding a date stays a string
                // there.
                if (raw is string text && DateText.IsMatch(text))
                {
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                }
                return raw;
            }
            if (type == typeof(bool))
            {
                return Convert.ToInt64(raw, CultureInfo.InvariantCulture) != 0;
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse((string)raw, CultureInfo.InvariantCulture);
            }
            if (type == typeof(decimal))
            {
                return Math.Round(Convert.ToDecimal(raw, CultureInfo.InvariantCulture), scale, MidpointRounding.AwayFromZero);
            }
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A parameter value as SQLite keeps it: a BIT as 0 or 1, a date as sortable text like
        /// GETDATE() gives, a decimal as a double.
        /// </summary>
        internal static object ToSqlite(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? 1L : 0L;
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case decimal number:
                    // Decimals travel as double, so values beyond about 15 significant digits lose
                    // precision, unlike SQL Server's exact DECIMAL; reads round back to the
                    // column's scale.
                    return (double)number;
                default:
                    return value;
            }
        }
    }

    /// <summary>
    /// One command text run on one catalog: its variables, its first result set and the number of
    /// rows its statements changed.
    /// </summary>
    internal sealed class Batch
    {
        private const string Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";

        private readonly SQLiteConnection db;
        private readonly Dictionary<string, object> parameters;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Batch(SQLiteConnection db, Dictionary<string, object> parameters)
        {
            this.db = db;
            this.parameters = parameters;
        }

        internal int Affected { get; private set; } = -1;

        /// <summary>
        /// Only the first result set is kept, and later SELECTs in the same command run but their
        /// rows are dropped. A SQL Server reader can move on to each later result set.
        /// </summary>
        internal Result Result { get; private set; }

        internal void Execute(string text)
        {
            List<Token> tokens = Engine.Tokenize(text);
            foreach (List<Token> statement in Engine.Statements(tokens, 0, tokens.Count))
            {
                Run(statement);
            }
        }

        private void Run(List<Token> s)
        {
            if (s[0].Is("DECLARE"))
            {
                foreach (int[] part in Engine.Split(s, 1, s.Count))
                {
                    variables[s[part[0]].Name] = DBNull.Value;
                }
            }
            else if (s[0].Is("IF"))
            {
                If(s);
            }
            else if (s[0].Is("EXEC"))
            {
                ReadRegistry(s);
            }
            else if (s[0].Is("DBCC"))
            {
                Reseed(s);
            }
            else if (s[0].Is("BACKUP"))
            {
                Backup(s);
            }
            else if (s[0].Is("RESTORE"))
            {
                Verify(s);
            }
            else if (s[0].Is("CREATE") && s[1].Is("TABLE"))
            {
                CreateTable(s);
            }
            else if (s[0].Is("CREATE") && s[1].Is("FUNCTION"))
            {
                CreateFunction(s);
            }
            else if (s[0].Is("SELECT") && s.Count > 2 && s[1].Kind == TokenKind.Variable && s[2].IsSymbol("="))
            {
                Assign(s);
            }
            else
            {
                var bindings = new Bindings();
                string sql = Translate(s, 0, s.Count, bindings);
                if (bindings.Returning != null)
                {
                    sql += " RETURNING " + bindings.Returning;
                }
                Query(sql, bindings, true);
            }
        }

        /// <summary>
        /// IF condition BEGIN statements END.
        /// </summary>
        private void If(List<Token> s)
        {
            int begin = Engine.Find(s, 1, "BEGIN");
            if (begin < 0 || !s[s.Count - 1].Is("END"))
            {
                throw new SqlException("The stand-in runs IF only with a BEGIN ... END block.");
            }
            var bindings = new Bindings();
            Result test = Query("SELECT CASE WHEN " + Translate(s, 1, begin, bindings) + " THEN 1 ELSE 0 END", bindings, false);
            if (Equals(test.Rows[0][0], 1))
            {
                foreach (List<Token> statement in Engine.Statements(s, begin + 1, s.Count - 1))
                {
                    Run(statement);
                }
            }
        }

        /// <summary>
        /// SELECT @a = x, @b = y FROM ...: the last row sets the variables; without a row they keep
        /// their values.
        /// </summary>
        private void Assign(List<Token> s)
        {
            int from = Engine.Find(s, 1, "FROM");
            if (from < 0)
            {
                from = s.Count;
            }
            var bindings = new Bindings();
            List<int[]> items = Engine.Split(s, 1, from);
            string columns = string.Join(", ", items.Select(item => Translate(s, item[0] + 2, item[1], bindings)));
            Result result = Query("SELECT " + columns + " " + Translate(s, from, s.Count, bindings), bindings, false);
            if (result.Rows.Count > 0)
            {
                object[] last = result.Rows[result.Rows.Count - 1];
                for (int i = 0; i < items.Count; i++)
                {
                    Set(s[items[i][0]].Name, last[i]);
                }
            }
        }

        /// <summary>
        /// EXEC master..xp_instance_regread @rootkey = ..., @key = ..., @value_name = 'BackupDirectory',
        /// @Value = @Variable OUTPUT: the backup folder of the server is the stand-in's backup folder.
        /// </summary>
        private void ReadRegistry(List<Token> s)
        {
            int first = s.FindIndex(x => x.Kind == TokenKind.Variable);
            if (first < 1 || !s[first - 1].Is("xp_instance_regread"))
            {
                throw new SqlException("The stand-in runs no procedure but xp_instance_regread.");
            }
            string valueName = null;
            string output = null;
            foreach (int[] argument in Engine.Split(s, first, s.Count))
            {
                Token value = s[argument[0] + 2];
                if (s[argument[0]].Name.Equals("value_name", StringComparison.OrdinalIgnoreCase))
                {
                    valueName = value.Name;
                }
                if (s[argument[1] - 1].Is("OUTPUT"))
                {
                    output = value.Name;
                }
            }
            // The root key and key are ignored, and any value name but BackupDirectory gives NULL.
            // The real xp_instance_regread reads the named value from the registry.
            if (output != null)
            {
                Set(output, "BackupDirectory".Equals(valueName, StringComparison.OrdinalIgnoreCase) ? Catalogs.BackupFolder : (object)DBNull.Value);
            }
        }

        /// <summary>
        /// DBCC CHECKIDENT ('Table', RESEED, n): the next identity is n when the table has never
        /// had a row, n + 1 otherwise.
        /// </summary>
        private void Reseed(List<Token> s)
        {
            List<int[]> args = s.Count > 3 && s[1].Is("CHECKIDENT") && s[2].IsSymbol("(") ? Engine.Split(s, 3, Engine.Close(s, 2)) : null;
            if (args == null || args.Count != 3 || !s[args[1][0]].Is("RESEED"))
            {
                throw new SqlException("The stand-in runs DBCC only as CHECKIDENT (table, RESEED, value).");
            }
            string table = s[args[0][0]].Name;
            long value = long.Parse(s[args[2][0]].Text, CultureInfo.InvariantCulture);
            object name;
            using (SQLiteCommand command = Engine.Command(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = ? COLLATE NOCASE AND sql LIKE '%AUTOINCREMENT%'", table))
            {
                name = command.ExecuteScalar();
            }
            if (name == null)
            {
                throw new SqlException("The table " + table + " has no identity column.");
            }
            using (SQLiteCommand update = Engine.Command(db, "UPDATE sqlite_sequence SET seq = ? WHERE name = ?", value, name))
            using (SQLiteCommand insert = Engine.Command(db, "INSERT INTO sqlite_sequence (name, seq) VALUES (?, ?)", name, value - 1))
            {
                if (update.ExecuteNonQuery() == 0)
                {
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// BACKUP DATABASE name TO DISK = path: a copy of the catalog file.
        /// </summary>
        private void Backup(List<Token> s)
        {
            if (s.Count != 7 || !s[1].Is("DATABASE") || !s[3].Is("TO") || !s[4].Is("DISK"))
            {
                throw new SqlException("The stand-in runs BACKUP only as BACKUP DATABASE name TO DISK = path.");
            }
            string catalog = Operand(s[2]);
            string file = Catalogs.FileOf(catalog);
            string path = Operand(s[6]);
            if (!File.Exists(file))
            {
                throw new SqlException("There is no database " + catalog + ".");
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (SQLiteConnection source = Catalogs.Connect(file, Catalogs.Shared))
            using (SQLiteCommand command = Engine.Command(source, "VACUUM INTO ?", path))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// RESTORE VERIFYONLY FROM DISK = path: the file must be a whole, readable database.
        /// </summary>
        private void Verify(List<Token> s)
        {
            if (s.Count != 6 || !s[1].Is("VERIFYONLY") || !s[2].Is("FROM") || !s[3].Is("DISK"))
            {
                throw new SqlException("The stand-in runs RESTORE only as RESTORE VERIFYONLY FROM DISK = path.");
            }
            string path = Operand(s[5]);
            string check;
            using (SQLiteConnection backup = Catalogs.Connect(path, Catalogs.ReadOnly))
            using (SQLiteCommand command = Engine.Command(backup, "PRAGMA quick_check"))
            {
                check = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            if (check != "ok")
            {
                throw new SqlException("The backup " + path + " is damaged: " + check);
            }
        }

        private string Operand(Token token)
        {
            return token.Kind == TokenKind.Variable ? Convert.ToString(Value(token.Name), CultureInfo.InvariantCulture) : token.Name;
        }

        private void CreateTable(List<Token> s)
        {
            int open = s.FindIndex(x => x.IsSymbol("("));
            int close = Engine.Close(s, open);
            var bindings = new Bindings();
            IEnumerable<string> columns = Engine.Split(s, open + 1, close).Select(part => Column(s.GetRange(part[0], part[1] - part[0]), bindings));
            Query("CREATE TABLE " + Translate(s, 2, open, bindings) + " (" + string.Join(", ", columns) + ")", bindings, false);
        }

        /// <summary>
        /// A column or a table key. An IDENTITY key becomes INTEGER PRIMARY KEY AUTOINCREMENT, so
        /// that sqlite_sequence keeps its last value; a text column compares without regard to case.
        /// </summary>
        private string Column(List<Token> column, Bindings bindings)
        {
            if (column[0].Is("PRIMARY"))
            {
                return Translate(column, 0, column.Count, bindings);
            }
            int identity = column.FindIndex(x => x.Is("IDENTITY"));
            if (identity >= 0)
            {
                // The seed and increment inside IDENTITY(...) are dropped, so numbering starts at
                // 1 and steps by 1 whatever they say, unlike SQL Server.
                column.RemoveRange(identity, Engine.Close(column, identity + 1) - identity + 1);
                column[1] = new Token(TokenKind.Word, "INTEGER");
                column.Insert(column.FindIndex(x => x.Is("KEY")) + 1, new Token(TokenKind.Word, "AUTOINCREMENT"));
            }
            string sql = Translate(column, 0, column.Count, bindings);
            // NOCASE folds only ASCII letters, so accented letters still differ by case. SQL
            // Server's case-insensitive collations fold them too.
            return Engine.TypeOf(column[1].Text, out int scale) == typeof(string) ? sql + " COLLATE NOCASE" : sql;
        }

        /// <summary>
        /// CREATE FUNCTION dbo.Name (@Parameter type, ...) RETURNS type AS BEGIN DECLARE @r type;
        /// SELECT @r = COALESCE(@r + separator, '') + value FROM ...; RETURN @r; END: the values
        /// joined by the separator. The catalog keeps it as a subquery that replaces each call.
        /// </summary>
        private void CreateFunction(List<Token> s)
        {
            int open = s.FindIndex(x => x.IsSymbol("("));
            int close = Engine.Close(s, open);
            string name = s[open - 1].Name;
            string names = string.Join(",", Engine.Split(s, open + 1, close).Select(part => s[part[0]].Name));
            int begin = Engine.Find(s, close + 1, "BEGIN");
            List<List<Token>> body = Engine.Statements(s, begin + 1, s.Count - 1);
            List<Token> select = body.Count == 3 ? body[1] : null;
            int end = select != null && select.Count > 10 && select[3].Is("COALESCE") ? Engine.Close(select, 4) : -1;
            int from = end < 0 ? -1 : Engine.Find(select, end + 1, "FROM");
            if (from < 0 || !select[5].Text.Equals(select[1].Text, StringComparison.OrdinalIgnoreCase) || !select[6].IsSymbol("+") || !select[end + 1].IsSymbol("+"))
            {
                throw new SqlException("The stand-in runs only functions that join values: " + name + ".");
            }
            var bindings = new Bindings();
            string separator = Translate(select, 7, Engine.Split(select, 5, end)[0][1], bindings);
            string sql = "(SELECT group_concat(" + Translate(select, end + 2, from, bindings) + ", " + separator + ") " + Translate(select, from, select.Count, bindings) + ")";
            using (SQLiteCommand table = Engine.Command(db, "CREATE TABLE IF NOT EXISTS StandInFunction (Name TEXT PRIMARY KEY COLLATE NOCASE, Parameters TEXT, Body TEXT)"))
            using (SQLiteCommand insert = Engine.Command(db, "INSERT INTO StandInFunction (Name, Parameters, Body) VALUES (?, ?, ?)", name, names, sql))
            {
                table.ExecuteNonQuery();
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The subquery of a function, with its parameters replaced by the arguments.
        /// </summary>
        private string Inline(string name, List<string> arguments)
        {
            string[] names;
            string body;
            using (SQLiteCommand command = Engine.Command(db, "SELECT Parameters, Body FROM StandInFunction WHERE Name = ?", name))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                {
                    throw new SqlException("There is no function dbo." + name + ".");
                }
                names = reader.GetString(0).Split(',');
                body = reader.GetString(1);
            }
            if (names.Length != arguments.Count)
            {
                throw new SqlException("dbo." + name + " takes " + names.Length + " arguments.");
            }
            return string.Join(" ", Engine.Tokenize(body).Select(x =>
            {
                int index = Array.FindIndex(names, n => x.Kind == TokenKind.Variable && n.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                return index < 0 ? x.Text : "(" + arguments[index] + ")";
            }));
        }

        /// <summary>
        /// The T-SQL tokens [from, to) as SQLite text.
        /// </summary>
        private string Translate(List<Token> t, int from, int to, Bindings bindings)
        {
            var output = new List<string>();
            // The LIMIT from a SELECT TOP at each open parenthesis; the first one is the statement's.
            var limits = new Stack<string>();
            limits.Push(null);
            for (int i = from; i < to; i++)
            {
                Token x = t[i];
                if (x.IsSymbol("(") && i + 2 < to && t[i + 1].Is("MAX") && t[i + 2].IsSymbol(")"))
                {
                    // NVARCHAR(MAX), VARBINARY(MAX): a SQLite type takes no length.
                    i += 2;
                }
                else if (x.IsSymbol("("))
                {
                    output.Add("(");
                    limits.Push(null);
                }
                else if (x.IsSymbol(")"))
                {
                    AddLimit(output, limits.Pop());
                    output.Add(")");
                }
                else if (x.Kind == TokenKind.Variable)
                {
                    bindings.Used.Add(x.Name);
                    output.Add("@" + x.Name.ToLowerInvariant());
                }
                else if (x.Is("TOP"))
                {
                    int end = t[i + 1].IsSymbol("(") ? Engine.Close(t, i + 1) : i + 1;
                    limits.Pop();
                    limits.Push(Translate(t, i + 1, end + 1, bindings));
                    i = end;
                }
                else if (x.Is("OUTPUT") && t[i + 1].Is("INSERTED"))
                {
                    bindings.Returning = t[i + 3].Text;
                    i += 3;
                }
                else if (x.Is("ISNULL"))
                {
                    output.Add("IFNULL");
                }
                else if (x.Is("dbo") && t[i + 1].IsSymbol("."))
                {
                    int close = Engine.Close(t, i + 3);
                    List<string> arguments = Engine.Split(t, i + 4, close).Select(part => Translate(t, part[0], part[1], bindings)).ToList();
                    output.Add(Inline(t[i + 2].Name, arguments));
                    i = close;
                }
                else if (x.Is("sys") && t[i + 2].Is("identity_columns"))
                {
                    output.Add("(SELECT name AS object_id, seq AS last_value FROM sqlite_sequence)");
                    i += 2;
                }
                else if (x.Kind == TokenKind.Word && i + 1 < to && t[i + 1].IsSymbol("(") && Call(x.Text.ToUpperInvariant(), t, i + 1, bindings) is string call)
                {
                    output.Add(call);
                    i = Engine.Close(t, i + 1);
                }
                else
                {
                    output.Add(x.Text);
                }
            }
            AddLimit(output, limits.Pop());
            return string.Join(" ", output);
        }

        private static void AddLimit(List<string> output, string limit)
        {
            if (limit != null)
            {
                output.Add("LIMIT " + limit);
            }
        }

        /// <summary>
        /// A call of a T-SQL function that SQLite lacks, in SQLite; null for any other call.
        /// </summary>
        private string Call(string name, List<Token> t, int open, Bindings bindings)
        {
            List<int[]> args = Engine.Split(t, open + 1, Engine.Close(t, open));
            Func<int, string> argument = n => Translate(t, args[n][0], args[n][1], bindings);
            Token first = t[args[0][0]];
            switch (name)
            {
                case "GETDATE":
                    return Now;
                case "DATEPART":
                    return "CAST(strftime('" + DatePart(first) + "', " + argument(1) + ") AS INTEGER)";
                case "TRY_CONVERT":
                    if (!first.Is("INT") && !first.Is("INTEGER"))
                    {
                        throw new SqlException("The stand-in converts with TRY_CONVERT only to INT.");
                    }
                    return "TRY_CONVERT_INT(" + argument(1) + ")";
                case "CONCAT":
                    return "(" + string.Join(" || ", args.Select((part, n) => "IFNULL(" + argument(n) + ", '')")) + ")";
                case "IDENT_CURRENT":
                    return "(SELECT COALESCE((SELECT seq FROM sqlite_sequence S WHERE S.name = M.name), 1) FROM sqlite_master M " +
                           "WHERE M.type = 'table' AND M.name = " + first.Text + " COLLATE NOCASE AND M.sql LIKE '%AUTOINCREMENT%')";
                case "OBJECT_ID":
                    // Gives the table's name where SQL Server gives a numeric object id. This
                    // matches the object_id column of the sys.identity_columns rewrite, so
                    // comparing the two still works.
                    return "(SELECT name FROM sqlite_master WHERE type = 'table' AND name = " + first.Text + " COLLATE NOCASE)";
                default:
                    return null;
            }
        }

        private static string DatePart(Token part)
        {
            if (part.Is("YEAR"))
            {
                return "%Y";
            }
            if (part.Is("MONTH"))
            {
                return "%m";
            }
            if (part.Is("HOUR"))
            {
                return "%H";
            }
            throw new SqlException("The stand-in takes DATEPART only of YEAR, MONTH and HOUR.");
        }

        private object Value(string name)
        {
            if (variables.TryGetValue(name, out object value))
            {
                return value;
            }
            if (parameters.TryGetValue(name, out value) && value != null)
            {
                return value;
            }
            throw new SqlException("@" + name + " is neither a declared variable nor a parameter with a value.");
        }

        private void Set(string name, object value)
        {
            if (!variables.ContainsKey(name))
            {
                throw new SqlException("The variable @" + name + " is not declared.");
            }
            variables[name] = value;
        }

        /// <summary>
        /// Runs one SQLite statement and reads its rows; a published statement counts its changed
        /// rows and gives the batch its result set when it is the first.
        /// </summary>
        private Result Query(string sql, Bindings bindings, bool publish)
        {
            using (var command = new SQLiteCommand(sql, db))
            {
                foreach (string name in bindings.Used)
                {
                    command.Parameters.AddWithValue("@" + name.ToLowerInvariant(), Engine.ToSqlite(Value(name)));
                }
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    Result result = reader.FieldCount == 0 ? null : Read(reader);
                    if (publish && reader.RecordsAffected >= 0)
                    {
                        Affected = Math.Max(Affected, 0) + reader.RecordsAffected;
                    }
                    if (publish && Result == null)
                    {
                        Result = result;
                    }
                    return result;
                }
            }
        }

        private static Result Read(SQLiteDataReader reader)
        {
            int count = reader.FieldCount;
            var types = new Type[count];
            var scales = new int[count];
            var result = new Result(new string[count], new bool[count]);
            for (int i = 0; i < count; i++)
            {
                result.Names[i] = reader.GetName(i);
                types[i] = Engine.TypeOf(reader.GetDataTypeName(i), out scales[i]);
                result.Declared[i] = types[i] != null;
            }
            while (reader.Read())
            {
                var row = new object[count];
                for (int i = 0; i < count; i++)
                {
                    row[i] = Engine.ToClr(Raw(reader, i), types[i], scales[i]);
                }
                result.Rows.Add(row);
            }
            return result;
        }

        private static object Raw(SQLiteDataReader reader, int i)
        {
            switch (reader.GetFieldAffinity(i))
            {
                case TypeAffinity.Null:
                    return DBNull.Value;
                case TypeAffinity.Int64:
                    return reader.GetInt64(i);
                case TypeAffinity.Double:
                    return reader.GetDouble(i);
                case TypeAffinity.Blob:
                    return (byte[])reader.GetValue(i);
                default:
                    return reader.GetString(i);
            }
        }

        private sealed class Bindings
        {
            internal HashSet<string> Used { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The column of OUTPUT INSERTED.column, given back by RETURNING.
            /// </summary>
            internal string Returning { get; set; }
        }
    }
}
