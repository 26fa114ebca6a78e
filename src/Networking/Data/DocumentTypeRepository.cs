/*
 * Loads document types together with their category and warehouse from one joined query, and
 * reuses that same query to get the document categories. Both lists come from the same result
 * rows: one mapper turns each row into a document type, and an extractor builds categories from
 * those rows. Changing the query therefore affects both methods.
 */
using Brinevex.Data;

using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Networking.Data
{
    public class DocumentTypeRepository : EntityRepository<DocumentType>
    {
        /// <summary>
        /// Shared by every instance because it is static, so it must not hold state from one query
        /// to the next.
        /// </summary>
        static readonly DocumentTypeRowMapper documentTypeRowMapper = new DocumentTypeRowMapper();
        static readonly DocumentCategoryExtractor documentCategoryExtractor = new DocumentCategoryExtractor();

        /// <summary>
        /// Both mappers read this one result, so any change to its columns or their order must suit
        /// both. The inner joins leave out any type whose category or warehouse row is missing.
        /// </summary>
        static readonly string SELECT_DOCUMENT_TYPES = @"SELECT T.Id, 
                                                                        T.Name, 
                                                                        T.Code, 
                                                                        T.StockDirection,
                                                                        T.EditorType,
                                                                        T.PrintTemplate,
                                                                        T.PriceType,
                                                                        C.Id, 
                                                                        C.Name,
                                                                        W.Id,
                                                                        W.Name,
                                                                        C.LanguageKey,
                                                                        T.LanguageKey 
                                                                FROM    DocumentType T 
                                                                        INNER JOIN DocumentCategory C ON C.Id = T.DocumentCategoryId
                                                                        INNER JOIN Warehouse W ON T.WarehouseId = W.Id";

        public override IEnumerable<DocumentType> All()
        {
            return GetList<DocumentType>(SELECT_DOCUMENT_TYPES, documentTypeRowMapper);
        }

        public IEnumerable<DocumentCategory> GetDocumentCategories()
        {
            // Runs the full type query and lets the extractor build categories from its rows, so a
            // category with no document type is never returned.
            return this.GetList<DocumentCategory>(SELECT_DOCUMENT_TYPES, documentCategoryExtractor);
        }
    }
}
