namespace Brinevex.Data
{
    /// <summary>
    /// A named query parameter. The name is given without the '@' prefix. An enumerable value
    /// (other than a string or byte array) expands into a list for an IN (@Name) clause.
    /// </summary>
    public class QueryParameter
    {
        public QueryParameter(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        public static QueryParameter[] Single(string name, object value)
        {
            return new[] { new QueryParameter(name, value) };
        }
    }
}
