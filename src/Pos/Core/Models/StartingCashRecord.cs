using System;

namespace Brinevex.Pos.Core.Models
{
    public class StartingCashRecord
    {
        public object Id { get; set; }

        public User User { get; set; }

        public decimal Amount { get; set; }

        public string Description { get; set; }

        public StartingCashType StartingCashType { get; set; }

        /// <summary>
        /// Null while no Z report has closed the record.
        /// </summary>
        public int? ZReportNumber { get; set; }

        public CashRegister CashRegister { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
