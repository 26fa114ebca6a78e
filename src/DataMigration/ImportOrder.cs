namespace DataMigration
{
    /// <summary>
    /// The steps in the order they run; importers of the same step run by type name.
    /// </summary>
    public enum ImportOrder
    {
        AfterCleanup,
        Products,
        Customers,
        Promotions,
        CashInOut,
        Documents,
        ZReports,
        Stock
    }
}
