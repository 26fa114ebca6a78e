/*
 * Holds a way of paying and its rules at the till. Only Name is required, with at most 255
 * characters. Code and ShortcutKey allow 50 characters. Every flag defaults to false, so a new
 * type starts disabled.
 */
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class PaymentType
    {
        public PaymentType()
        {
        }

        /// <summary>
        /// Sets only the id and name, so every flag stays false and Ordinal stays zero.
        /// </summary>
        public PaymentType(object id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public object Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        [MaxLength(50)]
        public string Code { get; set; }

        public bool IsCustomerRequired { get; set; }

        public bool IsFiscal { get; set; }

        public bool IsSlipRequired { get; set; }

        public bool IsChangeAllowed { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsQuickPayment { get; set; }

        public bool OpenCashDrawer { get; set; }

        /// <summary>
        /// Payments of this type settle the document; the others are credit still owed.
        /// </summary>
        public bool MarkAsPaid { get; set; }

        /// <summary>
        /// A plain int that defaults to zero; this class does not keep the values unique.
        /// </summary>
        public int Ordinal { get; set; }

        [MaxLength(50)]
        public string ShortcutKey { get; set; }
    }
}
