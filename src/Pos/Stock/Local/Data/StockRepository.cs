/*
 * Reads and maintains stock balances for product and warehouse pairs in SQLite. The Stock table
 * holds one total per pair, which can be adjusted by deltas, set absolutely, or rebuilt from
 * signed sums of document items. Point-in-time quantities are derived differently: from the latest
 * category-3 item before a date plus the movements after it. GetStockHistory combines both paths
 * by computing the balance at the start of a window and handing it to the history extractor as a
 * constant column, which then replays each document in the window. Several queries are
 * concatenated from shared fragments, so a fragment's column order must match the mapper that
 * reads it.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Stock.Local.Data.RowMappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Pos.Stock.Local.Data
{
    public class StockRepository : Repository
    {
        #region Queries
        /// <summary>
        /// Creates the first Stock row for a pair. Callers try an update first and run this only
        /// when the update touched no row.
        /// </summary>
        private static readonly string INSERT_STOCK_QUANTITY = "INSERT INTO Stock (ProductId, WarehouseId, Quantity) VALUES (:ProductId, :WarehouseId, :Quantity)";

        /// <summary>
        /// Adds :Quantity to the stored balance, so a negative value reduces it.
        /// </summary>
        private static readonly string UPDATE_STOCK_QUANTITY = "UPDATE Stock SET Quantity = Quantity + :Quantity WHERE ProductId = :ProductId AND WarehouseId = :WarehouseId";

        /// <summary>
        /// Overwrites the stored balance with an absolute value computed from documents.
        /// </summary>
        private static readonly string SET_STOCK_QUANTITY = "UPDATE Stock SET Quantity = :Quantity WHERE ProductId = :ProductId AND WarehouseId = :WarehouseId";

        /// <summary>
        /// Lists products with their cached stock. The joins are one-to-many, so a product with
        /// several taxes, barcodes or stock rows appears once per combination. Each flag turns its
        /// own filter off at 0, except AllGroups, which does so at 1. S comes from a LEFT JOIN, so
        /// a product without a Stock row has a NULL quantity: the zero filter counts it as zero,
        /// while the negative and non-zero filters exclude it.
        /// </summary>
        private static readonly string GET_STOCK_ITEMS = @"SELECT   P.Id, 
                                                                    P.Code, 
                                                                    P.Name, 
                                                                    P.MeasurementUnit, 
                                                                    P.IsTaxInclusivePrice, 
                                                                    P.Price, 
                                                                    P.Cost, 
                                                                    Tax.Id, 
                                                                    Tax.Name,
                                                                    Tax.Rate,
                                                                    Tax.IsFixed,
                                                                    Tax.IsTaxOnTotal,
                                                                    G.Id,
                                                                    G.Name,
                                                                    BC.Value,
                                                                    IFNULL(S.Quantity,0),
                                                                    P.IsService
                                                            FROM    Product P 
                                                                    LEFT JOIN ProductTax PT ON PT.ProductId = P.Id
                                                                    LEFT JOIN Tax ON Tax.Id = PT.TaxId 
                                                                    LEFT JOIN ProductGroup G ON G.Id = P.ProductGroupId
                                                                    LEFT JOIN Stock S ON P.Id = S.ProductId
                                                                    LEFT JOIN Barcode BC ON P.Id = BC.ProductId
                                                            WHERE   (:AllGroups = 1 OR P.ProductGroupId IN (:ProductGroups))
                                                                    AND (:NegativeQuantities = 0 OR S.Quantity < 0) 
                                                                    AND (:NonZeroQuantities = 0 OR S.Quantity <> 0)
                                                                    AND (:ZeroQuantities = 0 OR (S.Quantity IS NULL OR S.Quantity = 0)) ";

        /// <summary>
        /// Each added filter is skipped when its parameter is NULL. Name is matched with LIKE, so
        /// the caller adds the % wrappers. Barcode and code must match exactly, ignoring case.
        /// </summary>
        private static readonly string SEARCH_STOCK_BY_NAME_CODE_AND_BARCODE = GET_STOCK_ITEMS + @"
                                                                    AND (:Name IS NULL OR P.Name LIKE :Name)
                                                                    AND (:Barcode IS NULL OR BC.Value=:Barcode COLLATE NOCASE)
                                                                    AND (:Code IS NULL OR P.Code=:Code COLLATE NOCASE)";

        /// <summary>
        /// Matches one term against name, code or barcode. The caller wraps it in %, so it matches
        /// anywhere in each field.
        /// </summary>
        private static readonly string SEARCH_STOCK_BY_WILDCARD = GET_STOCK_ITEMS + @"
                                                                    AND (P.Name LIKE :Search COLLATE NOCASE OR P.Code LIKE :Search COLLATE NOCASE OR BC.Value LIKE :Search COLLATE NOCASE)";

        /// <summary>
        /// Empties the cache for every product and warehouse. In this class it runs only right
        /// before the full rebuild.
        /// </summary>
        private static readonly string CLEAR_STOCK = "DELETE FROM Stock";

        /// <summary>
        /// Fragment without SELECT, shared by the full rebuild and the single-pair recompute. Each
        /// item contributes Quantity minus ExpectedQuantity, signed +1 for direction 1, -1 for
        /// direction 2 and 0 otherwise, and services are excluded. For example, a direction-1 item
        /// with Quantity 7 and ExpectedQuantity 10 adds -3. A direction-2 item of 3 with
        /// ExpectedQuantity 0 subtracts 3.
        /// </summary>
        private static readonly string _SELECT_QUANTITY_PARTIAL = @"SUM ((DI.Quantity - DI.ExpectedQuantity) * 
                                                                    CASE 
                                                                        WHEN DT.StockDirection = 1 THEN 1
                                                                        WHEN DT.StockDirection = 2 THEN -1 
                                                                        ELSE 0
                                                                    END
                                                                    ) 
                                                            FROM    Document D 
                                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                                    INNER JOIN DocumentItem AS DI ON DI.DocumentId = D.Id 
                                                                    INNER JOIN Product P ON P.Id = DI.ProductId
                                                            WHERE   P.IsService = 0";

        /// <summary>
        /// Inserts one Stock row per product and warehouse that has non-service document items.
        /// Pairs without any such items end up with no row, which the stock list then reads as 0.
        /// </summary>
        private static readonly string CALCULATE_STOCK = @" INSERT  INTO Stock (ProductId, WarehouseId, Quantity) 
                                                            SELECT  DI.ProductId, D.WarehouseId, " + _SELECT_QUANTITY_PARTIAL + " GROUP BY DI.ProductId, D.WarehouseId";

        /// <summary>
        /// Recomputes one pair. Here SUM over no matching items yields NULL, because there is no
        /// IFNULL, so the caller falls back to 0 on a null result.
        /// </summary>
        private static readonly string SELECT_QUANTITY_FROM_DOCUMENTS_BY_PRODUCT_ID = "SELECT " + _SELECT_QUANTITY_PARTIAL + " AND P.Id = :ProductId AND D.WarehouseId = :WarehouseId";

        /// <summary>
        /// Reads the cached balance as REAL so it can be fetched as a double. IFNULL covers a NULL
        /// quantity in an existing row, but a pair with no Stock row returns no row at all.
        /// </summary>
        private static readonly string SELECT_QUANTITY_BY_PRODUCT_AND_WAREHOUSE = "SELECT CAST(IFNULL(S.Quantity,0) AS REAL) FROM Stock S WHERE S.ProductId=:ProductId AND S.WarehouseId=:WarehouseId";

        /// <summary>
        /// The previous quantity is passed in as a constant column, so every row carries the same
        /// opening balance and the extractor reads it from the first row only.
        /// </summary>
        private static readonly string GET_STOCK_HISTORY = @"SELECT DC.Id, 
                                                                    DC.Name, 
                                                                    DT.Id, 
                                                                    DT.Name, 
                                                                    DT.EditorType, 
                                                                    DT.StockDirection, 
                                                                    D.Id, 
                                                                    D.Number, 
                                                                    D.Date, 
                                                                    D.StockDate, 
                                                                    I.Quantity,
                                                                    :PreviousQuantity,
                                                                    C.Id,
                                                                    C.Name,
                                                                    P.Id,
                                                                    P.Code,
                                                                    P.Name,
                                                                    P.MeasurementUnit,
                                                                    P.IsService,
                                                                    DC.LanguageKey,
                                                                    DT.LanguageKey, 
                                                                    I.ProductCost,  
                                                                    I.ExpectedQuantity,
                                                                    I.Id,
                                                                    D.WarehouseId
                                                            FROM    Document D 
                                                                    INNER JOIN DocumentItem I ON I.DocumentId = D.Id
                                                                    INNER JOIN DocumentType DT ON D.DocumentTypeId = DT.Id 
                                                                    INNER JOIN DocumentCategory DC ON DC.Id = DT.DocumentCategoryId
                                                                    INNER JOIN Product P ON P.Id = I.ProductId
                                                                    LEFT JOIN Customer C ON C.Id = D.CustomerId
                                                            WHERE   I.ProductId=:ProductId AND D.WarehouseId=:WarehouseId AND D.StockDate >=:Start AND D.StockDate <:End AND DT.StockDirection <> 0
                                                            ORDER   BY D.StockDate";

        /// <summary>
        /// Shared column list for the single-row history lookups. Its order is exactly what
        /// StockHistoryItemRowMapper reads by index.
        /// </summary>
        private static readonly string _STOCK_HISTORY_COLUMNS = @"SELECT    D.Id, 
                                                                            D.Number, 
                                                                            D.Date, 
                                                                            D.StockDate, 
                                                                            DT.Id, 
                                                                            DT.Name, 
                                                                            DI.ExpectedQuantity, 
                                                                            DI.Quantity
                                                                    FROM    Document D 
                                                                            INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId 
                                                                            INNER JOIN DocumentItem DI ON DI.DocumentId = D.Id";

        /// <summary>
        /// Returns the latest category-3 item for the pair dated strictly before :End, or the
        /// latest ever when :End is NULL. Only one item row comes back.
        /// </summary>
        private static readonly string SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM = _STOCK_HISTORY_COLUMNS +
                                                                                    @"
                                                                                    WHERE   DT.DocumentCategoryId = 3
                                                                                            AND DI.ProductId = :ProductId 
                                                                                            AND D.WarehouseId = :WarehouseId
                                                                                            AND (:End IS NULL OR D.StockDate < :End)
                                                                                    ORDER   BY D.StockDate DESC LIMIT 1";

        /// <summary>
        /// Returns the earliest category-3 item dated strictly after :StockDate for any product
        /// listed on the given document, with no warehouse condition. That is why the order here is
        /// ascending.
        /// </summary>
        private static readonly string SELECT_LAST_INVENTORY_BY_DOCUMENT_ID = _STOCK_HISTORY_COLUMNS +
                                                                                    @"
                                                                                    WHERE   DT.DocumentCategoryId = 3
                                                                                            AND DI.ProductId IN (SELECT ProductId FROM DocumentItem WHERE DocumentId=:DocumentId)
                                                                                            AND D.StockDate > :StockDate
                                                                                    ORDER   BY D.StockDate LIMIT 1";

        /// <summary>
        /// Signed movement total for one pair between :StockDate and :End, both exclusive, or
        /// everything before :End when :StockDate is NULL. Unlike the rebuild fragment, it sums raw
        /// Quantity without subtracting ExpectedQuantity. IFNULL turns an empty range into 0.
        /// </summary>
        private static readonly string SELECT_QUANTITY_FROM_STOCK_DATE = @"SELECT  CAST(IFNULL(SUM 
                                                                                    (DI.Quantity * 
                                                                                        CASE 
                                                                                            WHEN DT.StockDirection = 1 THEN 1
                                                                                            WHEN DT.StockDirection = 2 THEN -1 
                                                                                            ELSE 0
                                                                                        END
                                                                                    ), 0) AS REAL)  
                                                                            FROM    Document D 
                                                                                    INNER JOIN DocumentType DT ON DT.Id = D.DocumentTypeId
                                                                                    INNER JOIN DocumentItem AS DI ON DI.DocumentId = D.Id 
                                                                                    INNER JOIN Product AS P ON P.Id = DI.ProductId 
                                                                            WHERE   P.Id=:ProductId 
                                                                                    AND P.IsService = 0 
                                                                                    AND D.WarehouseId=:WarehouseId 
                                                                                    AND (:StockDate IS NULL OR D.StockDate > :StockDate)
                                                                                    AND D.StockDate < :End";

        /// <summary>
        /// Changing an item's expected quantity changes what that item contributes to the rebuilt
        /// stock.
        /// </summary>
        private static readonly string FIX_EXPECTED_QTY = "UPDATE DocumentItem SET ExpectedQuantity=:ExpectedQuantity WHERE Id=:Id";

        private static readonly StockItemExtractor stockItemExtractor = new StockItemExtractor();
        private static readonly StockHistoryItemRowMapper stockHistoryItemRowMapper = new StockHistoryItemRowMapper();
        /// <summary>
        /// Shared by all calls. The history extractor keeps its working data in locals of Extract,
        /// so nothing carries over between calls.
        /// </summary>
        private static readonly StockHistoryItemExtractor stockHistoryItemExtractor = new StockHistoryItemExtractor();

        #endregion


        /// <summary>
        /// Applies a delta: the update adds quantity to an existing row, and if no row was affected
        /// the same parameters insert it as the starting balance. With a stored 5 and a quantity of
        /// -2, the result is 3. With no row, the balance becomes -2.
        /// </summary>
        public void UpdateStockQuantity(Product product, Warehouse warehouse, decimal quantity)
        {

            var parameters = new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("ProductId", product.Id),
                new SQLiteQueryParameter("WarehouseId", warehouse.Id),
                new SQLiteQueryParameter("Quantity", quantity) };
            if (this.Execute(UPDATE_STOCK_QUANTITY, parameters) == 0)
            {
                this.Execute(INSERT_STOCK_QUANTITY, parameters);
            }
        }

        public IEnumerable<StockItem> GetStockItems(StockFilter filter)
        {
            // With no groups selected, AllGroups 1 disables the group filter, and ProductGroups
            // gets a placeholder list so the IN clause still has a value.
            var parameters = new List<SQLiteQueryParameter> {
                   new SQLiteQueryParameter("AllGroups", filter.HasGroups ? 0 : 1),
                   new SQLiteQueryParameter("ProductGroups", filter.HasGroups ? filter.ProductGroups.Select(x => x.Id) : new object[] { 0 }),
                   new SQLiteQueryParameter("NegativeQuantities", filter.NegativeQuantities),
                   new SQLiteQueryParameter("NonZeroQuantities", filter.NonZeroQuantities),
                   new SQLiteQueryParameter("ZeroQuantities", filter.ZeroQuantities)
            };

            // A non-empty wildcard takes precedence, and the name, code and barcode criteria are
            // then not sent at all.
            if (string.IsNullOrEmpty(filter.Wildcard))
            {
                // An empty name becomes NULL so the SQL skips that filter. Otherwise the name is
                // wrapped for substring matching.
                parameters.Add(new SQLiteQueryParameter("Name", string.IsNullOrEmpty(filter.Name) ? null : "%" + filter.Name + "%"));
                parameters.Add(new SQLiteQueryParameter("Code", filter.Code));
                parameters.Add(new SQLiteQueryParameter("Barcode", filter.Barcode));

                return this.GetList(
                    SEARCH_STOCK_BY_NAME_CODE_AND_BARCODE,
                    parameters,
                    stockItemExtractor);
            }
            else
            {
                parameters.Add(new SQLiteQueryParameter("Search", "%" + filter.Wildcard + "%"));

                return this.GetList(
                       SEARCH_STOCK_BY_WILDCARD,
                       parameters,
                       stockItemExtractor);
            }
        }


        /// <summary>
        /// Recomputes one pair from its documents, stores the result as an absolute value and
        /// returns it.
        /// </summary>
        public decimal ResetStockQuantities(object productId, object warehouseId)
        {
            var parameters = new List<SQLiteQueryParameter> {
                new SQLiteQueryParameter("ProductId", productId),
                new SQLiteQueryParameter("WarehouseId", warehouseId) };


            var quantity = Convert.ToDecimal(this.Get<object>(SELECT_QUANTITY_FROM_DOCUMENTS_BY_PRODUCT_ID,
                parameters) ?? 0);

            // The same list, now including Quantity, serves both the set statement and the
            // fallback insert that runs when the pair has no Stock row yet.
            parameters.Add(new SQLiteQueryParameter("Quantity", quantity));
            if (this.Execute(SET_STOCK_QUANTITY, parameters) == 0)
            {
                this.Execute(INSERT_STOCK_QUANTITY, parameters);
            }

            return quantity;
        }

        /// <summary>
        /// The rebuild statement only inserts rows, so the delete has to run first to start from an
        /// empty table.
        /// </summary>
        public void ResetStockQuantities()
        {
            this.Execute(CLEAR_STOCK);
            this.Execute(CALCULATE_STOCK);
        }

        /// <summary>
        /// Returns the cached balance, not a value derived from documents.
        /// </summary>
        public decimal GetStockQuantity(object productId, object warehouseId)
        {
            return Convert.ToDecimal(this.Get<double>(SELECT_QUANTITY_BY_PRODUCT_AND_WAREHOUSE,
                new[] { new SQLiteQueryParameter("ProductId", productId), new SQLiteQueryParameter("WarehouseId", warehouseId) }));
        }

        /// <summary>
        /// Derives the balance just before date. The last category-3 item before that date supplies
        /// the counted quantity, and the signed movements after that count and before date are
        /// added to it. A count of 10, then a direction-2 item of 3 and a direction-1 item of 5,
        /// gives 12. With no count, StockDate is null and every movement before date is summed from
        /// 0.
        /// </summary>
        public decimal GetStockQuantity(object productId, object warehouseId, DateTime date)
        {
            var parameters = new List<SQLiteQueryParameter> {
                new SQLiteQueryParameter("ProductId", productId),
                new SQLiteQueryParameter("WarehouseId", warehouseId),
                new SQLiteQueryParameter("End", date)
            };

            var lastStocktaking = this.Get(SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM, parameters, stockHistoryItemRowMapper);

            // ProductId, WarehouseId and End stay in the list and are reused by the movement
            // query.
            parameters.Add(new SQLiteQueryParameter("StockDate", lastStocktaking?.Document.StockDate));

            return Convert.ToDecimal(this.Get<double>(SELECT_QUANTITY_FROM_STOCK_DATE,
                parameters )) + (lastStocktaking?.Quantity ?? 0);
        }


        /// <summary>
        /// The opening balance covers documents strictly before start, and the history query takes
        /// those at or after start and before end. So no document is counted in both.
        /// </summary>
        public IEnumerable<StockHistoryItem> GetStockHistory(object productId, object warehouseId, DateTime start, DateTime end)
        {
            var previousQuantity = this.GetStockQuantity(productId, warehouseId, start);

            return this.GetList(GET_STOCK_HISTORY, new[] {
                new SQLiteQueryParameter("ProductId", productId),
                new SQLiteQueryParameter("WarehouseId", warehouseId),
                new SQLiteQueryParameter("Start", start),
                new SQLiteQueryParameter("End", end),
                new SQLiteQueryParameter("PreviousQuantity", previousQuantity)
            }, stockHistoryItemExtractor);
        }

        /// <summary>
        /// Passing End as null makes the lookup return the latest count at any date.
        /// </summary>
        public StockHistoryItem GetLastInventoryCount(Product product, Warehouse warehouse)
        {
            return this.Get(SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM, new[] { new SQLiteQueryParameter("ProductId", product.Id), 
                new SQLiteQueryParameter("WarehouseId", warehouse.Id), new SQLiteQueryParameter("End", null) }, stockHistoryItemRowMapper);
        }

        /// <summary>
        /// Finds the first count after stockDate that involves any product on the document. The
        /// date need not be the document's own.
        /// </summary>
        public StockHistoryItem GetLastInventoryCount(Document document, DateTime stockDate)
        {
            return this.Get(SELECT_LAST_INVENTORY_BY_DOCUMENT_ID, new[] { new SQLiteQueryParameter("StockDate", stockDate), 
                new SQLiteQueryParameter("DocumentId", document.Id) }, stockHistoryItemRowMapper);
        }

        /// <summary>
        /// Rewrites the item's expected quantity to the balance the extractor computed before it,
        /// then recomputes the pair's stock, because the stored balance sums Quantity minus
        /// ExpectedQuantity. Example: with a previous balance of 10, a count of 7 and a stored
        /// expectation of 8, the item moved stock by -1; after this it moves stock by -3. The item
        /// needs DocumentItem.Product and Document.Warehouse filled in, which the history extractor
        /// does and the row mapper does not.
        /// </summary>
        public void FixExpectedQuantity(StockHistoryItem item)
        {
            this.Execute(FIX_EXPECTED_QTY, new[] {
                new SQLiteQueryParameter("ExpectedQuantity", item.PreviousStockQuantity), new SQLiteQueryParameter("Id", item.DocumentItem.Id)});

            this.ResetStockQuantities(item.DocumentItem.Product.Id, item.Document.Warehouse.Id);
        }
    }
}
