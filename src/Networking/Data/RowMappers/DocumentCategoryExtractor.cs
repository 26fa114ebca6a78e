/*
 * Groups rows of a joined document-type query into DocumentCategory objects. Each row describes
 * one DocumentType, and rows that share the category id in column 7 are collected under a single
 * category instance. The category is created from the first row that carries its id, so its name
 * and language key come from that row, and later rows with the same id need not be adjacent.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class DocumentCategoryExtractor : IDataExtractor<DocumentCategory>
    {
        public IEnumerable<DocumentCategory> Extract(IDataReader reader)
        {
            // Keyed by the raw column value, so ids compare through the boxed type's Equals; a
            // boxed int 3 and a boxed long 3 would become separate keys.
            Dictionary<object, DocumentCategory> categories = new Dictionary<object, DocumentCategory>();

            while (reader.Read())
            {
                object catId = reader.GetValue(7);

                DocumentCategory category = null;

                if (categories.ContainsKey(catId))
                {
                    category = categories[catId];
                }
                else
                {
                    // Only the first row for a category sets its name (column 8) and language key
                    // (column 11); those columns are ignored on later rows.
                    category = new DocumentCategory(catId, reader.GetString(8))
                    {
                        LanguageKey = reader.GetString(11)
                    };

                    categories.Add(catId, category);
                }

                // Every row adds exactly one type, and each type points back to the shared
                // category object, so category and types reference each other.
                category.DocumentTypes.Add(new DocumentType()
                {
                    Id = reader.GetValue(0),
                    Name = reader.GetString(1),
                    Code = reader.GetString(2),
                    StockDirection = (StockDirection)reader.GetInt32(3),
                    EditorType = (EditorType)reader.GetInt32(4),
                    PrintTemplate = reader.GetNullableString(5),
                    PriceType = (PriceType)reader.GetInt32(6),
                    DocumentCategory = category,
                    Warehouse = new Warehouse()
                    {
                        Id = reader.GetValue(9),
                        Name = reader.GetString(10)
                    },
                    LanguageKey = reader.GetString(12),
                });
            }

            // An empty reader yields an empty collection, and categories come back in the
            // dictionary's enumeration order.
            return categories.Values;
        }
    }
}
