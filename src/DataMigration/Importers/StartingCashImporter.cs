/*
 * Re-creates each source starting-cash record in the target and attaches it to the target's
 * current cash register. Its user is translated through context.Users, so users must be imported
 * first.
 */
using Brinevex.Pos.Core;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.CashInOut)]
    public class StartingCashImporter : IDataImporter
    {
        public string DisplayMessage => "Importing Cash In & Out entries...";

        public void Import(in ImportContext context)
        {
            var cashIns = context.Source.DocumentHelperService.GetStartingCashRecords();

            foreach (var cashIn in cashIns)
            {
                cashIn.Id = null;

                cashIn.User.Id = context.Users[cashIn.User.Id];
                cashIn.CashRegister = context.Target.CashRegisterService.Current;

                context.Target.DocumentHelperService.InsertStartingCash(cashIn);
            }
        }
    }
}
