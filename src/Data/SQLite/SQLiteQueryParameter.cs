namespace Brinevex.Data.SQLite
{
    /// <summary>
    /// A named query parameter. The name is given without a prefix and binds to :Name, @Name or
    /// $Name in the SQL. An enumerable value (other than a string or byte array) expands into a
    /// list for an IN (:Name) clause.
    /// </summary>
    public class SQLiteQueryParameter
    {
        public SQLiteQueryParameter(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        public static SQLiteQueryParameter[] Single(string name, object value)
        {
            return new[] { new SQLiteQueryParameter(name, value) };
        }
    }
}
