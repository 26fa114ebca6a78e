namespace DataMigration
{
    /// <summary>
    /// One step of the migration; the program finds every importer of its assembly by its
    /// <see cref="ImporterAttribute"/> and runs them in <see cref="ImportOrder"/> order.
    /// </summary>
    public interface IDataImporter
    {
        string DisplayMessage { get; }

        void Import(in ImportContext context);
    }
}
