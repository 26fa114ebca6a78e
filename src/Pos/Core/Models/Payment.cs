/*
 * Holds a single payment: its type, amount, date and creation time. The parameterless constructor
 * leaves the type null and the amount zero.
 */
using System;

namespace Brinevex.Pos.Core.Models
{
    public class Payment
    {
        public Payment()
        {
        }

        public Payment(PaymentType paymentType, decimal amount)
        {
            this.PaymentType = paymentType;
            this.Amount = amount;
        }

        public object Id { get; set; }

        public PaymentType PaymentType { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Date and DateCreated are separate values, and this class fills neither of them.
        /// </summary>
        public DateTime Date { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
