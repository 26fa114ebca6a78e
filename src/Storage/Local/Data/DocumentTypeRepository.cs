/*
 * Reads document types from the local SQLite store, together with their category and warehouse,
 * through one joined query that serves two result shapes. All maps each row to a DocumentType with
 * one row mapper. GetDocumentCategories passes the same rows to a category extractor, so both
 * methods depend on the same column order.
 */
using System.Collections.Generic;
using Brinevex.Storage.Local.Data.RowMappers;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data
{
    public class DocumentTypeRepository : DataRepository<DocumentType>
    {
        /// <summary>
        /// The inner joins drop any document type whose category or warehouse row is missing. There
        /// is no ORDER BY, so SQLite decides the result order.
        /// </summary>
        private static readonly string SELECT_DOCUMENT_TYPES = @"SELECT T.Id, 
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

        /// <summary>
        /// Both mappers read this one statement, so adding or reordering columns here changes what
        /// each of them receives.
        /// </summary>
        private static readonly DocumentTypeRowMapper documentTypeRowMapper = new DocumentTypeRowMapper();
        private static readonly DocumentCategoryExtractor documentCategoryExtractor = new DocumentCategoryExtractor();

        public override IEnumerable<DocumentType> All()
        {
            return GetList(SELECT_DOCUMENT_TYPES, documentTypeRowMapper);
        }

        /// <summary>
        /// This runs the document type query instead of one on DocumentCategory, so it returns only
        /// categories that some joined type row references. How a category used by several types is
        /// handled is left to the extractor.
        /// </summary>
        public IEnumerable<DocumentCategory> GetDocumentCategories() 
        {
            return GetList(SELECT_DOCUMENT_TYPES, documentCategoryExtractor);
        }
    }
}
