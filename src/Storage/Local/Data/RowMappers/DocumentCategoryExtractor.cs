/*
 * Groups a result set of document types under their categories. Each row carries one document
 * type, its warehouse and its category (columns 7, 8 and 11). Rows with the same category id are
 * merged into one DocumentCategory, whose DocumentTypes list collects every type, and each type
 * points back at that shared category object.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class DocumentCategoryExtractor : IDataExtractor<DocumentCategory>
    {
        public IEnumerable<DocumentCategory> Extract(IDataReader reader)
        {
            var categories = new Dictionary<object, DocumentCategory>();

            while (reader.Read())
            {
                var id = reader.GetValue(7);

                DocumentCategory category;
                // Only the first row seen for a category id creates it, so the category name and
                // language key come from that row. Later rows for the same id only append their
                // document type.
                if (categories.ContainsKey(id))
                {
                    category = categories[id];
                }
                else
                {
                    category = new DocumentCategory(id, reader.GetString(8));
                    category.LanguageKey = reader.GetString(11);

                    categories.Add(id, category);
                }

                category.DocumentTypes.Add(new DocumentType
                {
                    Id = reader.GetValue(0),
                    Name = reader.GetString(1),
                    Code = reader.GetString(2),
                    StockDirection = (StockDirection)reader.GetInt32(3),
                    EditorType = (EditorType)reader.GetInt32(4),
                    PrintTemplate = reader.GetNullableString(5),
                    PriceType = (PriceType)reader.GetInt32(6),
                    DocumentCategory = category,
                    Warehouse = new Warehouse
                    {
                        Id = reader.GetValue(9),
                        Name = reader.GetString(10)
                    },
                    LanguageKey = reader.GetString(12)
                });
            }

            // A reader with no rows gives an empty sequence.
            return categories.Values;
        }
    }
}
