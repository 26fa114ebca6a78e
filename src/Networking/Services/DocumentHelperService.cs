using Brinevex.Networking.Data;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Services
{
    /// <summary>
    /// Writes the starting cash records and closes the documents and payments that the data
    /// migration brings in.
    /// </summary>
    public class DocumentHelperService : CashRegisterAwareService
    {
        private DocumentRepository documentRepository = new DocumentRepository();

        private StartingCashRepository startingCashRepository = new StartingCashRepository();

        /// <summary>
        /// Inserts the record with its Z report number, so a record the source had closed stays
        /// closed.
        /// </summary>
        public void InsertStartingCash(StartingCashRecord record)
        {
            CashRegisterService.InsertStartingCash(record);
            startingCashRepository.SetZReportNumber(record);
        }

        /// <summary>
        /// Clocks out the open documents of every register and user.
        /// </summary>
        public void ClockOutAllDocuments()
        {
            documentRepository.ClockOutAllDocuments();
        }

        /// <summary>
        /// Gives each open payment the Z report whose document range holds its document.
        /// </summary>
        public void UpdateZReportForAllPayments()
        {
            documentRepository.UpdateZReportForAllPayments();
        }
    }
}
