/*
 * Describes a kind of document. DocumentNumberService puts its Code first in each number. The type
 * also sets the stock direction, editor, print template, price type, category and default
 * warehouse.
 */
namespace Brinevex.Pos.Core.Models
{
    public class DocumentType
    {
        public object Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public StockDirection StockDirection { get; set; }

        public EditorType EditorType { get; set; }

        public string PrintTemplate { get; set; }

        public PriceType PriceType { get; set; }

        public DocumentCategory DocumentCategory { get; set; }

        public Warehouse Warehouse { get; set; }

        public string LanguageKey { get; set; }
    }
}
