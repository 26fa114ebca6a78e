/*
 * A numbered closing report for a cash register that spans a range of document ids and records who
 * made it and when.
 */
using System;

namespace Brinevex.Pos.Core.Models
{
    public class ZReport
    {
        public object Id { get; set; }

        public int Number { get; set; }

        public object FromDocumentId { get; set; }

        public object ToDocumentId { get; set; }

        public DateTime DateCreated { get; set; }

        public CashRegister CashRegister { get; set; }

        public User User { get; set; }
    }
}
