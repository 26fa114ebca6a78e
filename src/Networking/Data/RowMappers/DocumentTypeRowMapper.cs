/*
 * Maps one record to a DocumentType with its category and warehouse, using the same column layout,
 * 0 to 12, that DocumentCategoryExtractor reads from each row.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class DocumentTypeRowMapper : IRowMapper<DocumentType>
    {
        public DocumentType Map(IDataRecord record)
        {
            // Unlike that extractor, every call builds a new DocumentCategory through property
            // setters, so types mapped from different rows never share a category object and the
            // category's DocumentTypes is not filled. Columns 3, 4 and 6 are cast straight to
            // their enums, so a number outside the defined members becomes an unnamed enum value.
            return new DocumentType()
            {
                Id = record.GetValue(0),
                Name = record.GetString(1),
                Code = record.GetString(2),
                StockDirection = (StockDirection)record.GetInt32(3),
                EditorType = (EditorType)record.GetInt32(4),
                PrintTemplate = record.GetNullableString(5),
                PriceType = (PriceType)record.GetInt32(6),
                DocumentCategory = new DocumentCategory()
                {
                    Id = record.GetValue(7),
                    Name = record.GetString(8),
                    LanguageKey = record.GetString(11)
                },
                Warehouse = new Warehouse()
                {
                    Id = record.GetValue(9),
                    Name = record.GetString(10)
                },
                LanguageKey = record.GetString(12),
            };
        }
    }
}
