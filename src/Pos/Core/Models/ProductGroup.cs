/*
 * A node of the product tree that holds products and nested groups and has its own colour, image
 * and rank.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    public class ProductGroup : PosItem
    {
        public List<PosItem> Items { get; set; } = new List<PosItem>();

        [MaxLength(50)]
        public string Color { get; set; }

        public byte[] Image { get; set; }

        public int Rank { get; set; }

        public override bool IsGroup => true;

        /// <summary>
        /// Appends to Items with no check for null or for an item already present.
        /// </summary>
        public void Add(PosItem item)
        {
            this.Items.Add(item);
        }
    }
}
