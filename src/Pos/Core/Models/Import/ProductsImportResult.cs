/*
 * Counts the products created and updated by one import.
 */
namespace Brinevex.Pos.Core.Models.Import
{
    public class ProductsImportResult
    {
        public int NumberOfCreatedProducts { get; set; }

        public int NumberOfUpdatedProducts { get; set; }
    }
}
