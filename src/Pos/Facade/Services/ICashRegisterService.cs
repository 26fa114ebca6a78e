/*
 * Manages cash registers and the one held as Current. It closes a register into a ZReport, reports
 * the last Z report number, and records starting cash, with a query for the records that are still
 * open.
 */
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface ICashRegisterService
    {
        CashRegister Current { get; set; }
        ZReport CloseRegister();
        void Delete(object id);
        CashRegister GetCashRegister(object id);
        IEnumerable<CashRegister> GetCashRegisters();
        int GetLastZReportNumber();
        IEnumerable<StartingCashRecord> GetOpenStartingCashRecords();
        void Insert(CashRegister cashRegister);
        void InsertStartingCash(StartingCashRecord record);
        bool StartingCashExists();
        void Update(CashRegister cashRegister);
    }
}
