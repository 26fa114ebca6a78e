using Brinevex.Common.Logging;
using Brinevex.Data;
using Brinevex.Networking.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;

namespace Brinevex.Networking.Services
{
    public class CashRegisterService : ICashRegisterService
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger<CashRegisterService>();

        private static readonly string IDENTITY_COLUMN_NAME = "Id";

        private CashRegisterRepository cashRegisterRepository = new CashRegisterRepository();

        private ZReportRepository zReportRepository = new ZReportRepository();

        /// <summary>
        /// Note: `Lazy` is used to solve circular dependncy between `CashRegisterService` and
        /// `DocumentService` classes.
        /// </summary>
        private Lazy<StartingCashRepository> startingCashRepository = new Lazy<StartingCashRepository>(() => new StartingCashRepository());

        private Lazy<DocumentRepository> documentRepository = new Lazy<DocumentRepository>(() => new DocumentRepository());

        /// <summary>
        /// Static, so all instances of this service share the same current register; the setter
        /// also persists it to configuration.
        /// </summary>
        private static CashRegister _current;

        public CashRegister Current
        {
            get
            {
                // On first read the register is reloaded by the Id saved in configuration; if none
                // was saved this returns null, and callers that read Current.Id will throw.
                if (_current == null && Configuration<Config>.Instance.CashRegister != null)
                {
                    // Set current cash register based on the saved value.
                    Current = GetCashRegister(Configuration<Config>.Instance.CashRegister.Id);
                }
                return _current;
            }
            set
            {
                _current = value;
                // Every assignment, including the lazy load in the getter, writes the register
                // back to configuration and saves it; assigning null clears the saved register.
                OnCurrentCashRegisterChange();
            }
        }

        private static void OnCurrentCashRegisterChange()
        {
            Configuration<Config>.Instance.CashRegister = _current;
            Configuration<Config>.Instance.Save();
        }

        public ZReport CloseRegister()
        {
            logger.Info("Closing register and creating Z report");
            // The new Z report number is one past the last for this register (e.g. last 41 gives
            // 42). It spans the first to last open document ids.
            var zReport = new ZReport()
            {
                CashRegister = Current,
                Number = zReportRepository.GetLastZReportNumber(Current.Id) + 1,
                FromDocumentId = zReportRepository.GetFirstOpenDocumentId(Current.Id),
                ToDocumentId = zReportRepository.GetLastOpenDocumentId(Current.Id),
                User = Session.Get<User>()
            };
            // The report is inserted before the open starting cash records and payments are closed
            // with it; if either later call throws, the inserted report stays in place.
            zReportRepository.Insert(zReport);
            startingCashRepository.Value.CloseOpenStartingCashRecords(zReport);
            documentRepository.Value.CloseOpenPayments(zReport);
            logger.Info(string.Format("Z report created.\n\tNumber: {0}\n\tFrom: {1}\n\tTo: {2}",
                zReport.Number,
                zReport.FromDocumentId,
                zReport.ToDocumentId));
            return zReport;
        }

        public void Delete(object id)
        {
            // Deleting is refused with DataViolationException when only one register is left, so
            // this path never removes the last register.
            if (cashRegisterRepository.HasMultipleCashRegisters())
            {
                cashRegisterRepository.Delete(id);
            }
            else
            {
                throw new DataViolationException();
            }
        }

        public CashRegister GetCashRegister(object id)
        {
            return cashRegisterRepository.GetById(id);
        }

        public IEnumerable<CashRegister> GetCashRegisters()
        {
            return cashRegisterRepository.All();
        }

        public int GetLastZReportNumber()
        {
            return zReportRepository.GetLastZReportNumber(Current.Id);
        }

        /// <summary>
        /// Gets list of starting cash records, that are not closed with z report. If last z report has included
        /// starting cash record, that record is not returned by this method.
        /// </summary>
        /// <returns>Collection of starting cash records.</returns>
        public IEnumerable<StartingCashRecord> GetOpenStartingCashRecords()
        {
            return startingCashRepository.Value.GetOpenStartingCashRecords(Current.Id);
        }

        /// <summary>
        /// Inserts new cash register.
        /// </summary>
        /// <param name="cashRegister">Cash register to insert.</param>
        public void Insert(CashRegister cashRegister)
        {
            // The value generated for the Id column is assigned back onto the passed object, so
            // the caller sees its new Id.
            var identity = cashRegisterRepository.Insert<int>(cashRegister, IDENTITY_COLUMN_NAME);
            cashRegister.Id = identity;
        }

        /// <summary>
        /// Inserts new starting cash record.
        /// </summary>
        /// <param name="record">Record to insert.</param>
        public void InsertStartingCash(StartingCashRecord record)
        {
            startingCashRepository.Value.Insert(record);
        }

        /// <summary>
        /// Checks if any starting cash record for current cash register is available.
        /// </summary>
        /// <returns>True if an open starting cash record exists, otherwise false.</returns>
        public bool StartingCashExists()
        {
            return startingCashRepository.Value.OpenStartingCashExists(Current.Id);
        }

        public void Update(CashRegister cashRegister)
        {
            cashRegisterRepository.Update(cashRegister);
        }
    }
}
