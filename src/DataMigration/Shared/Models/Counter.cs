namespace DataMigration.Shared.Models
{
    /// <summary>
    /// A row of the Counter table: a named counter and its value.
    /// </summary>
    public class Counter
    {
        public string Name { get; set; }

        public int Value { get; set; }
    }
}
