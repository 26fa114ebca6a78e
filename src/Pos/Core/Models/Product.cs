/*
 * Describes a product for sale, which is never a group, with its pricing and stock flags, its look
 * on screen, and its lists of taxes, barcodes and comments. All three lists start empty, so a new
 * product can be filled in without creating them first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Brinevex.Pos.Core.Models
{
    public class Product : PosItem
    {
        /// <summary>
        /// The attribute validator reports a code longer than 50 characters as a MaxLength failure.
        /// </summary>
        [MaxLength(50)]
        public string Code { get; set; }

        public int PLU { get; set; }

        public decimal Price { get; set; }

        public bool IsTaxInclusivePrice { get; set; }

        public bool IsPriceChangeAllowed { get; set; }

        public bool IsService { get; set; }

        public bool IsUsingDefaultQuantity { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Required; only its Name is stored.
        /// </summary>
        [Required]
        public MeasurementUnit MeasurementUnit { get; set; }

        public Package Package { get; set; }

        public string Description { get; set; }

        public decimal Cost { get; set; }

        public decimal Markup { get; set; }

        public decimal LastPurchasePrice { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateUpdated { get; set; }

        public byte[] Image { get; set; }

        [MaxLength(50)]
        public string Color { get; set; }

        public int? AgeRestriction { get; set; }

        public int Rank { get; set; }

        public TaxList Taxes { get; set; } = new TaxList();

        public List<Barcode> Barcodes { get; set; } = new List<Barcode>();

        public List<string> Comments { get; set; } = new List<string>();

        /// <summary>
        /// False for a null list as well as an empty one, so callers need not check Comments for
        /// null first.
        /// </summary>
        public bool HasComments => this.Comments != null && this.Comments.Any();

        /// <summary>
        /// Always false, which tells a product apart from a ProductGroup among PosItem values.
        /// </summary>
        public override bool IsGroup => false;
    }
}
