/*
 * Reads and maintains per-product, per-warehouse stock quantities in a Stock table and derives
 * stock history from documents. The Stock table holds a running total that UpdateStockQuantity
 * shifts by deltas, and ResetStockQuantities rebuilds it from document items signed by their
 * type's stock direction (1 adds, 2 subtracts, anything else counts zero). A quantity at a past
 * date is the last inventory document (category 3) before that date plus the signed document
 * movement after it. GetStockHistory passes that value to StockHistoryItemExtractor as the opening
 * balance. All SQL runs through the inherited Execute, Get and GetList together with the shared
 * mappers below.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Stock.Networking.Data.RowMappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Brinevex.Pos.Stock.Networking.Data
{
    public class StockRepository : Repository
    {
        /// <summary>
        /// Used only as a fallback when an UPDATE affects no rows.
        /// </summary>
        private static readonly string INSERT_STOCK_QUANTITY = "INSERT INTO Stock (ProductId, WarehouseId, Quantity) VALUES (@ProductId, @WarehouseId, @Quantity)";
        private static readonly string UPDATE_STOCK_QUANTITY = "UPDATE Stock SET Quantity = Quantity + @Quantity WHERE ProductId = @ProductId AND WarehouseId = @WarehouseId";
        private static readonly string SET_STOCK_QUANTITY = "UPDATE Stock SET Quantity = @Quantity WHERE ProductId = @ProductId AND WarehouseId = @WarehouseId";
        private static readonly string GET_STOCK_ITEMS = @"SELECT   P.Id, 
                                                                    P.Code, 
                                                                    P.Name, 
                                                                    P.MeasurementUnit, 
                                                                    P.IsTaxInclusivePrice, 
                                                                    P.Price, 
                                                                    P.Cost, 
                                                                    T.Id, 
                                                                    T.Name,
                                                                    T.Rate,
                                                                    T.IsFixed,
                                                                    T.IstaxOnTotal,
                                                                    G.Id,
                                                                    G.Name,
                                                                    BC.Value,
                                                                    COALESCE(S.Quantity,0), 
                                                                    P.IsService
                                                            FROM    Product P 
                                                                    LEFT JOIN ProductTax PT ON PT.ProductId = P.Id 
                                                                    LEFT JOIN Tax T ON T.Id = PT.TaxId 
                                                                    LEFT JOIN ProductGroup G ON G.Id = P.ProductGroupId
                                                                    LEFT JOIN Stock S ON P.Id = S.ProductId
                                                                    LEFT JOIN Barcode BC ON P.Id = BC.ProductId
                                                            WHERE   (@AllGroups = 1 OR P.ProductGroupId IN (@ProductGroups))
                                                                    AND (@NegativeQuantities = 0 OR S.Quantity < 0) 
                                                                    AND (@NonZeroQuantities = 0 OR S.Quantity <> 0)
                                                                    AND (@ZeroQuantities = 0 OR (S.Quantity IS NULL OR S.Quantity = 0))
                                                                    ";
        private static readonly string SEARCH_STOCK_BY_NAME_CODE_AND_BARCODE = GET_STOCK_ITEMS + @" AND (@Name IS NULL OR P.Name LIKE @Name)
                                                                    AND (@Barcode IS NULL OR BC.Value=@Barcode)
                                                                    AND (@Code IS NULL OR P.Code=@Code)";
        /// <summary>
        /// One pattern is tried against name, code and barcode, and a match on any of the three is
        /// enough.
        /// </summary>
        private static readonly string SEARCH_STOCK_BY_WILDCARD = GET_STOCK_ITEMS + @"
                                                                    AND (P.Name LIKE @Search OR P.Code LIKE @Search OR BC.Value LIKE @Search)";
        private static readonly string CLEAR_STOCK = "DELETE FROM Stock";
        /// <summary>
        /// Starts after SELECT so callers can put their own columns in front. Each non-service item
        /// contributes (Quantity - ExpectedQuantity) times the direction sign. For example,
        /// direction 1 with Quantity 5 and ExpectedQuantity 2 adds 3, and direction 2 with Quantity
        /// 4 and ExpectedQuantity 0 adds -4.
        /// </summary>
        private static readonly string _SELECT_QUANTITY_PARTIAL = @"SUM((DI.Quantity - DI.ExpectedQuantity) * 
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
        /// Writes one Stock row per product and warehouse that has non-service document items.
        /// Products without such items get no row.
        /// </summary>
        private static readonly string CALCULATE_STOCK = @" INSERT  INTO Stock (ProductId, WarehouseId, Quantity) 
                                                            SELECT  DI.ProductId, D.WarehouseId, " + _SELECT_QUANTITY_PARTIAL + " GROUP BY DI.ProductId, D.WarehouseId";
        /// <summary>
        /// Scalar total for one product and warehouse. SUM over no rows gives NULL, which
        /// ResetStockQuantities turns into 0.
        /// </summary>
        private static readonly string SELECT_QUANTITY_FROM_DOCUMENTS_BY_PRODUCT_ID = "SELECT " + _SELECT_QUANTITY_PARTIAL +
                                                                                      " AND P.Id = @ProductId AND D.WarehouseId = @WarehouseId";
        /// <summary>
        /// COALESCE covers only a null Quantity column; it does not add a row when no Stock row
        /// exists.
        /// </summary>
        private static readonly string SELECT_QUANTITY_BY_PRODUCT_AND_WAREHOUSE = "SELECT CAST(COALESCE(S.Quantity,0) AS REAL) FROM Stock S WHERE S.ProductId=@ProductId AND S.WarehouseId=@WarehouseId";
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
                                                                    @PreviousQuantity,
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
                                                            WHERE   I.ProductId=@ProductId AND D.WarehouseId=@WarehouseId AND D.StockDate >=@Start AND D.StockDate < @End AND DT.StockDirection <> 0       
                                                            ORDER   BY D.StockDate";
        /// <summary>
        /// Column order must match StockHistoryItemRowMapper. TOP 1 together with the ORDER BY
        /// appended by each query selects a single document item.
        /// </summary>
        private static readonly string _STOCK_HISTORY_COLUMNS = @"SELECT    TOP 1 D.Id, 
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
        private static readonly string SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM = _STOCK_HISTORY_COLUMNS + @"
                                                                                    WHERE   DT.DocumentCategoryId = 3
                                                                                            AND DI.ProductId = @ProductId 
                                                                                            AND D.WarehouseId = @WarehouseId
                                                                                            AND (@End IS NULL OR D.StockDate < @End)
                                                                                    ORDER   BY D.StockDate DESC";
        private static readonly string SELECT_LAST_INVENTORY_BY_DOCUMENT_ID = _STOCK_HISTORY_COLUMNS + @"
                                                                                    WHERE   DT.DocumentCategoryId = 3
                                                                                            AND DI.ProductId IN (SELECT ProductId FROM DocumentItem WHERE DocumentId=@DocumentId)
                                                                                            AND D.StockDate > @StockDate
                                                                                    ORDER   BY D.StockDate";
        private static readonly string SELECT_QUANTITY_FROM_STOCK_DATE = "SELECT  CAST(COALESCE(SUM "
                                                                                + @"(DI.Quantity * 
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
                                                                            WHERE   P.Id=@ProductId 
                                                                                    AND P.IsService = 0 
                                                                                    AND D.WarehouseId=@WarehouseId 
                                                                                    AND (@StockDate IS NULL OR D.StockDate > @StockDate)
                                                                                    AND D.StockDate < @End";
        /// <summary>
        /// Used by FixExpectedQuantity to overwrite a single DocumentItem by its id.
        /// </summary>
        private static readonly string FIX_EXPECTED_QTY = "UPDATE DocumentItem SET ExpectedQuantity=@ExpectedQuantity WHERE Id=@Id";

        /// <summary>
        /// Shared by all calls. The mappers and extractors keep their working state in locals, so
        /// one instance per type serves every query.
        /// </summary>
        private static readonly StockItemExtractor stockItemExtractor = new StockItemExtractor();
        private static readonly StockHistoryItemRowMapper stockHistoryItemRowMapper = new StockHistoryItemRowMapper();
        private static readonly StockHistoryItemExtractor stockHistoryItemExtractor = new StockHistoryItemExtractor();

        /// <summary>
        /// Updates product quantity on selected warehouse. If stock is not present it automatically creates one.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="warehouse"></param>
        public void UpdateStockQuantity(Product product, Warehouse warehouse, decimal quantity)
        {
            // The same parameter array serves both statements. Quantity is a delta: an existing
            // row is increased by it, and a missing row is created with the delta as its starting
            // value, so -2 on a product without a row stores -2.
            var parameters = new QueryParameter[]{
                new QueryParameter("ProductId", product.Id),
                new QueryParameter("WarehouseId", warehouse.Id),
                new QueryParameter("Quantity", quantity)
            };

            if (Execute(UPDATE_STOCK_QUANTITY, parameters) == 0)
            {
                Execute(INSERT_STOCK_QUANTITY, parameters);
            }
        }

        /// <summary>
        /// Returns products as stock items - including stock quantity.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public IEnumerable<StockItem> GetStockItems(Brinevex.Pos.Core.Models.StockFilter filter)
        {
            // When no groups are chosen, @AllGroups is 1 and the placeholder list {0} is never
            // compared. The three quantity flags are passed as booleans into the 0/1 checks of
            // GET_STOCK_ITEMS.
            var parameters = new List<QueryParameter>
            {
                new QueryParameter("AllGroups", filter.HasGroups ? 0 : 1),
                new QueryParameter("ProductGroups", filter.HasGroups ? filter.ProductGroups.Select(x => x.Id) : new object[] {0}),
                new QueryParameter("NegativeQuantities", filter.NegativeQuantities),
                new QueryParameter("NonZeroQuantities", filter.NonZeroQuantities),
                new QueryParameter("ZeroQuantities", filter.ZeroQuantities)
            };

            if (!string.IsNullOrEmpty(filter.Wildcard))
            {
                // Wrapped in % for a substring match. In this branch Name, Code and Barcode are
                // ignored.
                parameters.Add(new QueryParameter("Search", "%" + filter.Wildcard + "%"));

                return GetList<StockItem>(SEARCH_STOCK_BY_WILDCARD, parameters, stockItemExtractor);
            }
            else
            {
                // An empty name becomes null, which switches its condition off. Code and Barcode
                // go through unchanged and are matched exactly.
                parameters.Add(new QueryParameter("Name", !string.IsNullOrEmpty(filter.Name) ? "%" + filter.Name + "%" : null));
                parameters.Add(new QueryParameter("Code", filter.Code));
                parameters.Add(new QueryParameter("Barcode", filter.Barcode));

                return GetList<StockItem>(SEARCH_STOCK_BY_NAME_CODE_AND_BARCODE, parameters, stockItemExtractor);
            }
        }

        /// <summary>
        /// Resets stock quantity for selected product and warehouse.
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="warehouseId"></param>
        /// <returns></returns>
        public decimal ResetStockQuantities(object productId, object warehouseId)
        {
            List<QueryParameter> parameters = new List<QueryParameter>
            {
                new QueryParameter("ProductId", productId),
                new QueryParameter("WarehouseId", warehouseId)
            };

            // Recomputes the total from documents, net of expected quantities. A null result, when
            // no items match, becomes 0.
            decimal quantity = Convert.ToDecimal(Get<object>(SELECT_QUANTITY_FROM_DOCUMENTS_BY_PRODUCT_ID, parameters) ?? 0);

            parameters.Add(new QueryParameter("Quantity", quantity));

            // Overwrites the stored value instead of adding to it, and inserts a row when none
            // exists yet.
            if(Execute(SET_STOCK_QUANTITY, parameters) == 0)
            {
                Execute(INSERT_STOCK_QUANTITY, parameters);
            }

            return quantity;
        }

        /// <summary>
        /// Clears and recalculates stock quantities on all products and warehouses.
        /// </summary>
        public void ResetStockQuantities()
        {
            // The table is emptied first so the INSERT … SELECT starts from nothing. Afterwards,
            // products with no document items have no Stock row at all.
            Execute(CLEAR_STOCK);
            Execute(CALCULATE_STOCK);
        }

        /// <summary>
        /// Returns current stock quantity of the product and warehouse
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="warehouseId"></param>
        /// <returns></returns>
        public decimal GetStockQuantity(object productId, object warehouseId)
        {
            // Reads the stored running total, not a recomputation from documents.
            return Convert.ToDecimal(Get<object>(SELECT_QUANTITY_BY_PRODUCT_AND_WAREHOUSE, new[]
            {
                new QueryParameter("ProductId", productId),
                new QueryParameter("WarehouseId", warehouseId)
            }));
        }

        /// <summary>
        /// Returns the quantity just before date: the counted quantity of the last inventory before
        /// date plus signed movements after that inventory and before date. For example, a count of
        /// 20, then 3 in and 1 out gives 22. With no inventory, every movement before date is
        /// summed from 0.
        /// </summary>
        public decimal GetStockQuantity(object productId, object warehouseId, DateTime date)
        {
            List<QueryParameter> parameters = new List<QueryParameter>
            {
                new QueryParameter("ProductId", productId),
                new QueryParameter("WarehouseId", warehouseId),
                new QueryParameter("End", date)
            };

            StockHistoryItem lastStocktaking = this.Get<StockHistoryItem>(SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM, parameters, stockHistoryItemRowMapper);

            // A null StockDate when no inventory exists disables the lower bound in
            // SELECT_QUANTITY_FROM_STOCK_DATE.
            parameters.Add(new QueryParameter("StockDate", lastStocktaking?.Document.StockDate));

            return Convert.ToDecimal(Get<object>(SELECT_QUANTITY_FROM_STOCK_DATE, parameters)) + (lastStocktaking?.Quantity ?? 0);
        }

        /// <summary>
        /// Returns stock history amount product and warehouse id's in range.
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="warehouseId"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public IEnumerable<StockHistoryItem> GetStockHistory(object productId, object warehouseId, DateTime start, DateTime end)
        {
            // The opening balance counts documents strictly before start, while the history query
            // takes stock dates from start onward, so no document is counted twice.
            decimal previousQuantity = GetStockQuantity(productId, warehouseId, start);

            return GetList<StockHistoryItem>(GET_STOCK_HISTORY, new[]
            {
                new QueryParameter("ProductId", productId),
                new QueryParameter("WarehouseId", warehouseId),
                new QueryParameter("Start", start),
                new QueryParameter("End", end),
                new QueryParameter("PreviousQuantity", previousQuantity)
            }, stockHistoryItemExtractor);
        }

        /// <summary>
        /// Returns inventory count document which match specified <paramref name="product"/> and <paramref name="warehouse"/>.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="warehouse"></param>
        /// <returns></returns>
        public StockHistoryItem GetLastInventoryCount(Product product, Warehouse warehouse)
        {
            // A null End turns off the date bound, so this returns the latest inventory for the
            // product and warehouse.
            return this.Get<StockHistoryItem>(SELECT_LAST_INVENTORY_STOCK_HISTORY_ITEM, new QueryParameter[]
            {
                new QueryParameter("ProductId", product.Id),
                new QueryParameter("WarehouseId", warehouse.Id),
                new QueryParameter("End", null)
            }, stockHistoryItemRowMapper);
        }

        /// <summary>
        /// Returns the first inventory after stockDate that includes any product of the document,
        /// in any warehouse, mapped by StockHistoryItemRowMapper.
        /// </summary>
        public StockHistoryItem GetLastInventoryCount(Document document, DateTime stockDate)
        {
            return this.Get<StockHistoryItem>(SELECT_LAST_INVENTORY_BY_DOCUMENT_ID, new QueryParameter[]
            {
                new QueryParameter("StockDate", stockDate),
                new QueryParameter("DocumentId", document.Id)
            }, stockHistoryItemRowMapper);

        }

        /// <summary>
        /// Used to fix item expected quantity.
        /// </summary>
        /// <param name="item"></param>
        public void FixExpectedQuantity(StockHistoryItem item)
        {
            // Stores the balance before the item as its expected quantity. This needs DocumentItem
            // and Document.Warehouse to be set, as StockHistoryItemExtractor sets them; items from
            // StockHistoryItemRowMapper do not carry them.
            this.Execute(FIX_EXPECTED_QTY, new QueryParameter[]
            {
                new QueryParameter("ExpectedQuantity", item.PreviousStockQuantity),
                new QueryParameter("Id", item.DocumentItem.Id)
            });

            // The rebuilt Stock total subtracts ExpectedQuantity, so changing it shifts the
            // product's total, which is recomputed here for the item's warehouse.
            this.ResetStockQuantities(item.DocumentItem.Product.Id, item.Document.Warehouse.Id);
        }
    }
}
