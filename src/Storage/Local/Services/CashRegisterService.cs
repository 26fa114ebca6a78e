/*
 * Serves the register operations of one local database file through three repositories created
 * when the service is built. CloseRegister numbers a new Z report one past the last, spans it over
 * the documents after the previous report's last one, and saves it. It then closes the open
 * starting cash records and open payments against that report. The other working members pass
 * straight through to the starting cash and Z report repositories.
 */
using Brinevex.Common.Logging;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brinevex.Storage.Local.Services
{
    /// <summary>
    /// Closes the register and keeps the starting cash of a local database file. The file is one
    /// register, so it has no cash register table: the register members are not implemented.
    /// </summary>
    public class CashRegisterService : LocalService, ICashRegisterService
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ZReportRepository zReportRepository;
        private StartingCashRepository startingCashRepository;
        private DocumentRepository documentRepository;

        #region Constructors

        public CashRegisterService() : base()
        {
            // Both constructors must call this, or the repository fields stay null and the first
            // call throws.
            this.InitializeRepositories();
        }

        public CashRegisterService(String dataFile) : base(dataFile)
        {
            this.InitializeRepositories();
        }

        #endregion

        private void InitializeRepositories()
        {
            this.zReportRepository = this.InitializeRepository<ZReportRepository>();
            this.startingCashRepository = this.InitializeRepository<StartingCashRepository>();
            this.documentRepository = this.InitializeRepository<DocumentRepository>();
        }

        public CashRegister Current
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ZReport CloseRegister()
        {
            logger.Info("Closing register and creating Z report");
            // Example: if the last report is 4 and documents 101 to 130 came after the previous
            // report's last document, this is report 5 covering 101 to 130. With no new documents
            // both ids are 0. DateCreated is left unset, so the repository stores the current
            // time.
            var zReport = new ZReport()
            {
                Number = zReportRepository.GetLastZReportNumber() + 1,
                FromDocumentId = zReportRepository.GetFirstOpenDocumentId(),
                ToDocumentId = zReportRepository.GetLastOpenDocumentId(),
                User = Session.Get<User>()
            };
            // Saving comes first, because Insert sets zReport.Id and fills in the date before the
            // report is used to close payments.
            zReportRepository.Insert(zReport);
            // Starting cash records are closed by the report number, not by its database id.
            startingCashRepository.CloseOpenStartingCashRecords(zReport.Number);
            documentRepository.CloseOpenPayments(zReport);
            return zReport;
        }

        public void Delete(object id)
        {
            throw new NotImplementedException();
        }

        public CashRegister GetCashRegister(object id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<CashRegister> GetCashRegisters()
        {
            throw new NotImplementedException();
        }

        public int GetLastZReportNumber()
        {
            return zReportRepository.GetLastZReportNumber();
        }

        /// <summary>
        /// Gets the starting cash records that no Z report has closed yet.
        /// </summary>
        public IEnumerable<StartingCashRecord> GetOpenStartingCashRecords()
        {
            return startingCashRepository.GetOpenStartingCashRecords();
        }

        public void Insert(CashRegister cashRegister)
        {
            throw new NotImplementedException();
        }

        public void InsertStartingCash(StartingCashRecord record)
        {
            startingCashRepository.Insert(record);
        }

        public bool StartingCashExists()
        {
            return startingCashRepository.OpenStartingCashExists();
        }

        public void Update(CashRegister cashRegister)
        {
            throw new NotImplementedException();
        }
    }
}
