/*
 * Reads nothing from the source; this step only resets the stock quantities in the target.
 */
using Brinevex.Pos.Core;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.Stock)]
    public class StockImporter : IDataImporter
    {
        public string DisplayMessage => "Importing stock quantities...";

        public void Import(in ImportContext context)
        {
            context.Target.StockService.ResetStockQuantities();
        }
    }
}
