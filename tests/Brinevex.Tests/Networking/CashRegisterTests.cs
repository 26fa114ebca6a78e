/*
 * Checks the SQL Server cash register service. Registers are inserted, read, renamed and deleted,
 * with register 1 present from the start and a delete of the last register refused. Starting cash
 * goes onto the current register and stays open without a Z report number.
 */
using System;
using System.Linq;
using Brinevex.Networking.Services;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Xunit;

namespace Brinevex.Tests.Networking
{
    public class CashRegisterTests
    {
        [Fact]
        public void CashRegisters_InsertReadListRenameAndDelete_ButNotTheLast()
        {
            SqlServerDatabase.Connect();
            var service = new CashRegisterService();

            var register = new CashRegister { Name = "Till 2" };
            service.Insert(register);
            // Register 1 already exists, so the new register takes id 2.
            Assert.Equal(2, register.Id);
            Assert.Equal("Till 2", service.GetCashRegister(2).Name);
            Assert.Equal(new[] { 1, 2 }, service.GetCashRegisters().Select(x => Convert.ToInt32(x.Id)));

            register.Name = "Bar";
            service.Update(register);
            Assert.Equal("Bar", service.GetCashRegister(2).Name);

            service.Delete(2);
            Assert.Null(service.GetCashRegister(2));
            // Deleting register 1, the only one left, throws DataViolationException and keeps it.
            Assert.Throws<DataViolationException>(() => service.Delete(1));
            Assert.Single(service.GetCashRegisters());
        }

        [Fact]
        public void StartingCash_IsInsertedOnTheCurrentRegister_AndStaysOpen()
        {
            SqlServerDatabase.Connect();
            var service = new CashRegisterService();
            Assert.False(service.StartingCashExists());
            // A fresh database has no Z reports, so the last number is 0.
            Assert.Equal(0, service.GetLastZReportNumber());

            var record = new StartingCashRecord
            {
                User = new User { Id = 1 },
                CashRegister = service.Current,
                Amount = 100.5m,
                Description = "Float",
                StartingCashType = StartingCashType.CashIn,
                DateCreated = DateTime.Now
            };
            service.InsertStartingCash(record);

            // The insert sets the new id on the record object.
            Assert.Equal(1, record.Id);
            Assert.True(service.StartingCashExists());
            var open = Assert.Single(service.GetOpenStartingCashRecords());
            Assert.Equal(100.5m, open.Amount);
            Assert.Equal("Float", open.Description);
            Assert.Equal(StartingCashType.CashIn, open.StartingCashType);
            // The user read back is the full Admin record, though only id 1 was set.
            Assert.Equal("Admin", open.User.FirstName);
            // No Z report number means the record is still open.
            Assert.Null(open.ZReportNumber);
            Assert.Equal(1, open.CashRegister.Id);
        }
    }
}
