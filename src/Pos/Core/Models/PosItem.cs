using System.ComponentModel.DataAnnotations;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// An entry of the product tree: a product or a product group.
    /// </summary>
    public abstract class PosItem
    {
        public object Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        /// <summary>
        /// The parent group; null for a top-level item.
        /// </summary>
        public ProductGroup Group { get; set; }

        public abstract bool IsGroup { get; }
    }
}
