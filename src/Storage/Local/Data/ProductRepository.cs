/*
 * Reads and writes products in a local SQLite store, with all SQL held as static strings.
 * Single-statement reads and writes go through the inherited GetList, Get and Execute helpers
 * together with the shared row mappers. Multi-step writes open their own Connector, connection and
 * transaction, and pass them down to private helpers. Those helpers write the Product row first
 * and then replace its tax links, reconcile its barcodes and rewrite its comments, because each
 * child row needs the product's Id. The import methods match incoming products by code and then by
 * name, and update or insert all of them inside one transaction. FiscalItem rows are compared
 * against products to find those that are new or whose name or tax code changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinevex.Data.SQLite;
using Brinevex.Storage.Local.Data.RowMappers;
using Brinevex.Pos.Core.Models;
using System.Data.SQLite;
using System.Reflection;
using Brinevex.Common.Logging;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models.Import;

namespace Brinevex.Storage.Local.Data
{
    /// <summary>
    /// Repository for Product rows on top of DataRepository&lt;Product&gt;, which supplies DataFile
    /// and the one-shot GetList, Get and Execute helpers. Operations with several statements create
    /// their own Connector and connection instead, so that every statement shares one transaction.
    /// </summary>
    public class ProductRepository : DataRepository<Product>
    {
        #region Fields

        /// <summary>
        /// The logger is keyed by the declaring type found through reflection, and only the two
        /// Import methods write to it.
        /// </summary>
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The LEFT JOINs keep products that have no tax, barcode or comment, with nulls in those
        /// columns. They also multiply rows: a product with 2 barcodes and 2 comments comes back as
        /// 2 × 2 = 4 rows with its columns repeated, so the extractors must group rows by Id. The
        /// aliases TaxId, TaxCode, TaxName and BarcodeId keep the joined columns apart from P.Id,
        /// P.Code and P.Name.
        /// </summary>
        private static readonly string SELECT_ALL = @"SELECT    P.Id, 
                                                                    P.ProductGroupId, 
                                                                    P.Name, 
                                                                    P.Code, 
                                                                    P.PLU, 
                                                                    P.Price, 
                                                                    P.IsTaxInclusivePrice, 
                                                                    P.MeasurementUnit, 
                                                                    P.IsPriceChangeAllowed, 
                                                                    P.IsService, 
                                                                    P.IsUsingDefaultQuantity, 
                                                                    Tax.Id AS TaxId, 
                                                                    Tax.Rate, 
                                                                    Tax.Code AS TaxCode, 
                                                                    Tax.Name AS TaxName, 
                                                                    Tax.IsFixed, 
                                                                    Tax.IsTaxOnTotal, 
                                                                    P.IsEnabled,
                                                                    P.Description,
                                                                    P.Cost,
                                                                    P.Markup,
                                                                    P.DateCreated,
                                                                    P.DateUpdated,
                                                                    BC.Id AS BarcodeId,
                                                                    BC.Value,
                                                                    P.Image,
                                                                    P.Color,
                                                                    PC.Comment,
                                                                    P.AgeRestriction,
                                                                    P.LastPurchasePrice,
                                                                    P.Rank
                                                            FROM    Product P 
                                                                    LEFT JOIN ProductTax PT ON P.Id = PT.ProductId 
                                                                    LEFT JOIN Tax ON Tax.Id = PT.TaxId
                                                                    LEFT JOIN Barcode BC ON BC.ProductId = P.Id 
                                                                    LEFT JOIN ProductComment PC ON PC.ProductId = P.Id";

        /// <summary>
        /// Id is not listed, so SQLite assigns the row id, which the insert helpers read back
        /// through the out parameter. PLU, Rank and LastPurchasePrice appear here but not in
        /// GetQueryArguments, so every insert path has to add those three parameters itself.
        /// </summary>
        private static readonly string INSERT_PRODUCT = @"INSERT INTO Product 
                                                          (
                                                            ProductGroupId, 
                                                            Name, 
                                                            Code, 
                                                            PLU, 
                                                            Price, 
                                                            IsTaxInclusivePrice,
                                                            MeasurementUnit, 
                                                            IsPriceChangeAllowed, 
                                                            IsService, 
                                                            IsUsingDefaultQuantity,
                                                            IsEnabled,
                                                            Description,
                                                            Cost,
                                                            LastPurchasePrice,
                                                            Markup,
                                                            Image,
                                                            Color,
                                                            AgeRestriction,
                                                            Rank
                                                           ) 
                                                           VALUES 
                                                           (
                                                            :ProductGroupId, 
                                                            :Name, 
                                                            :Code, 
                                                            :PLU, 
                                                            :Price, 
                                                            :IsTaxInclusivePrice,
                                                            :MeasurementUnit, 
                                                            :IsPriceChangeAllowed, 
                                                            :IsService, 
                                                            :IsUsingDefaultQuantity,
                                                            :IsEnabled,
                                                            :Description,
                                                            :Cost,
                                                            :LastPurchasePrice,
                                                            :Markup,
                                                            :Image,
                                                            :Color,
                                                            :AgeRestriction,
                                                            :Rank
                                                           )";

        /// <summary>
        /// Leaves PLU, Rank and LastPurchasePrice untouched. After insert, those columns change
        /// only through the dedicated setters further down.
        /// </summary>
        private static readonly string UPDATE_PRODUCT = @"UPDATE Product SET
	                                                             ProductGroupId=:ProductGroupId, 
	                                                             Name=:Name, 
	                                                             Code=:Code, 
	                                                             Price=:Price, 
	                                                             IsTaxInclusivePrice=:IsTaxInclusivePrice,
	                                                             MeasurementUnit=:MeasurementUnit, 
	                                                             IsPriceChangeAllowed=:IsPriceChangeAllowed, 
	                                                             IsService=:IsService, 
	                                                             IsEnabled=:IsEnabled, 
	                                                             IsUsingDefaultQuantity=:IsUsingDefaultQuantity,
	                                                             Description=:Description,
	                                                             Cost=:Cost,
	                                                             Markup=:Markup,
	                                                             Image=:Image,
	                                                             Color=:Color,
	                                                             AgeRestriction=:AgeRestriction,
	                                                             DateUpdated=:DateUpdated
	                                                       WHERE Id=:Id";

        /// <summary>
        /// Used by the flat product import. It sets the same columns as UPDATE_PRODUCT except
        /// Image, Color and AgeRestriction, so importing over an existing product keeps its stored
        /// image, color and age restriction.
        /// </summary>
        private static readonly string UPDATE_CSV_PRODUCT = @"UPDATE Product SET
	                                                                 ProductGroupId=:ProductGroupId, 
	                                                                 Name=:Name, 
	                                                                 Code=:Code, 
	                                                                 MeasurementUnit=:MeasurementUnit, 
	                                                                 Cost=:Cost,
	                                                                 Markup=:Markup,
	                                                                 Price=:Price, 
	                                                                 IsTaxInclusivePrice=:IsTaxInclusivePrice,
	                                                                 IsEnabled=:IsEnabled,
	                                                                 IsService=:IsService,
	                                                                 IsPriceChangeAllowed=:IsPriceChangeAllowed, 
	                                                                 IsUsingDefaultQuantity=:IsUsingDefaultQuantity,
	                                                                 Description=:Description,
	                                                                 DateUpdated=:DateUpdated
	                                                        WHERE    Id=:Id";

        /// <summary>
        /// sqlite_sequence keeps the highest AUTOINCREMENT id ever issued for the table, so
        /// deleting products does not lower this value.
        /// </summary>
        private static readonly string GET_LAST_PRODUCT_ID = "select seq from sqlite_sequence where name='Product'";

        /// <summary>
        /// These fiscal statements bind with the @ prefix while the rest use a colon; SQLite
        /// accepts both forms for named parameters.
        /// </summary>
        private static readonly string DELETE_FISCAL_ITEM = "DELETE FROM FiscalItem WHERE PLU=@PLU";
        private static readonly string DELETE_FISCAL_ITEMS = "DELETE FROM FiscalItem";

        /// <summary>
        /// One FiscalItem row records the PLU, name and VAT code of a product, and
        /// SELECT_FISCAL_PRODUCTS compares products against these rows.
        /// </summary>
        private static readonly string INSERT_FISCAL_ITEM = "INSERT INTO FiscalItem (PLU, Name, VAT) VALUES (@PLU, @Name, @VAT)";

        /// <summary>
        /// Rank sorts ahead of name or code, so products with equal rank, such as all 0 after
        /// ResetRank, fall back to alphabetical or code order.
        /// </summary>
        private static readonly string SELECT_PRODUCTS_SORTED_BY_NAME = $@"{SELECT_ALL} ORDER BY P.Rank, P.Name";
        private static readonly string SELECT_PRODUCTS_SORTED_BY_CODE = $@"{SELECT_ALL} ORDER BY P.Rank, P.Code";

        /// <summary>
        /// These two sort variants keep only enabled products and feed the hierarchy used by
        /// GetRootGroupWithEnabledProducts.
        /// </summary>
        private static readonly string SELECT_POS_PRODUCTS_SORTED_BY_NAME = $@"{SELECT_ALL} WHERE P.IsEnabled=1 ORDER BY P.Rank, P.Name";
        private static readonly string SELECT_POS_PRODUCTS_SORTED_BY_CODE = $@"{SELECT_ALL} WHERE P.IsEnabled=1 ORDER BY P.Rank, P.Code";

        /// <summary>
        /// Can return several rows for one product because of the joins in SELECT_ALL, so the
        /// extractor merges them before FirstOrDefault picks a product.
        /// </summary>
        private static readonly string SELECT_PRODUCT_BY_ID = $@"{SELECT_ALL} WHERE P.Id=:id";

        private static readonly string SELECT_PRODUCT_BY_CODE = $@"{SELECT_ALL} WHERE P.Code=:code";

        /// <summary>
        /// The first branch returns enabled products with a positive price whose PLU has no
        /// FiscalItem row yet. The second branch returns those whose FiscalItem row holds a
        /// different name or VAT code; for example, product PLU 5 named Milk against FiscalItem 5
        /// named Milk 1L. The two branches cannot overlap, so UNION ALL adds no duplicates by
        /// itself. The INNER JOINs leave out products without a tax and repeat a product once per
        /// linked tax.
        /// </summary>
        private static readonly string SELECT_FISCAL_PRODUCTS = $@"  SELECT  P.PLU, P.Name, Tax.Code, P.Price 
                                                                    FROM    Product P 
                                                                            INNER JOIN ProductTax PT ON PT.ProductId = P.Id 
                                                                            INNER JOIN Tax ON PT.TaxId = Tax.Id 
                                                                    WHERE   P.IsEnabled AND P.Price > 0 AND P.PLU NOT IN (SELECT PLU FROM FiscalItem)
                                                                    UNION ALL
                                                                    SELECT  P.PLU, P.Name, Tax.Code, P.Price 
                                                                    FROM    Product P 
                                                                            INNER JOIN ProductTax PT ON PT.ProductId = P.Id 
                                                                            INNER JOIN Tax ON PT.TaxId = Tax.Id 
                                                                            INNER JOIN FiscalItem F ON P.PLU = F.PLU 
                                                                    WHERE   P.IsEnabled AND P.Price > 0 AND (P.Name <> F.Name OR Tax.Code <> F.VAT)";

        /// <summary>
        /// Mapped by Connector's generic Select overload rather than by one of the row mappers.
        /// </summary>
        private static readonly string SELECT_MEASUREMENT_UNITS = "SELECT Id, Name FROM MeasurementUnit";

        /// <summary>
        /// One more than the largest PLU: with PLUs 1, 2 and 7 it returns 8, so gaps are never
        /// reused. On an empty table MAX is NULL and IFNULL yields 1.
        /// </summary>
        private static readonly string GET_NEXT_PLU = "SELECT IFNULL(MAX(PLU) + 1, 1) FROM Product";
        /// <summary>
        /// Casting compares codes as numbers, so "10" beats "9", which text ordering would not do.
        /// SQLite's CAST takes the leading numeric part and gives 0 when there is none. With codes
        /// "3", "10" and "X" the max is 10 and the result is 11.
        /// </summary>
        private static readonly string GET_NEXT_CODE = "SELECT IFNULL(MAX(CAST(Code AS INTEGER)) + 1, 1) FROM Product";

        /// <summary>
        /// LIMIT 1 returns a single id even when several products share the code; which one is
        /// returned is not defined by an ORDER BY. The same holds for the name lookup below.
        /// </summary>
        private static readonly string SELECT_PRODUCT_ID_BY_CODE = "SELECT Id FROM Product WHERE Code=:Code LIMIT 1";

        private static readonly string SELECT_PRODUCT_GROUP_ID = "SELECT ProductGroupId FROM Product WHERE Id=:Id";

        private static readonly string SELECT_PRODUCT_ID_BY_NAME = "SELECT Id FROM Product WHERE Name=:Name LIMIT 1";

        private static readonly string SELECT_PRODUCT_ID_BY_BARCODE = "SELECT ProductId FROM Barcode WHERE Value=:Barcode";
        private static readonly string SELECT_BARCODES_BY_PRODUCT_ID = "SELECT id, Value FROM Barcode WHERE ProductId=:ProductId";
        private static readonly string DELETE_BARCODE_BY_ID = "DELETE FROM Barcode WHERE Id=:Id";
        private static readonly string INSERT_BARCODE = "INSERT INTO Barcode (ProductId, Value) VALUES (:ProductId, :Value)";

        /// <summary>
        /// Yields 0 or 1, which HasProducts turns into a bool.
        /// </summary>
        private static readonly string PRODUCTS_EXISTS = @"SELECT EXISTS(SELECT 1 FROM Product LIMIT 1)";

        /// <summary>
        /// Moves a product to another group without touching any other column, including
        /// DateUpdated.
        /// </summary>
        private static readonly string UPDATE_PARENT_GROUP = "UPDATE Product SET ProductGroupId=:ProductGroupId WHERE Id=:Id";

        private static readonly string SELECT_BY_GROUP_ID = $@"{SELECT_ALL} WHERE P.ProductGroupId=:id";

        private static readonly string UPDATE_IMAGE_AND_COLOR = "UPDATE Product SET Image=:Image, Color=:Color WHERE Id=:Id";

        private static readonly string UPDATE_PRICES_AND_MARKUP = "UPDATE Product SET Cost=:CostPrice, Price=:Price, Markup=:Markup WHERE Id=:Id";

        private static readonly string UPDATE_LAST_PURCHASE_PRICE = "UPDATE Product SET LastPurchasePrice=:LastPurchasePrice WHERE Id=:Id";

        private static readonly string DELETE_COMMENTS_BY_PRODUCT_ID = "DELETE FROM ProductComment WHERE ProductId=:Id";
        private static readonly string INSERT_COMMENT = "INSERT INTO ProductComment (ProductId, Comment) VALUES (:Id, :Comment)";

        private static readonly string DELETE_TAX_BY_PRODUCT_ID = "DELETE FROM ProductTax WHERE ProductId=:Id";
        private static readonly string INSERT_PRODUCT_TAX = "INSERT INTO ProductTax (ProductId, TaxId) VALUES (:Id, :TaxId)";

        /// <summary>
        /// Repoints every product that links the old tax, across the whole table, in one statement.
        /// </summary>
        private static readonly string REPLACE_TAX = "UPDATE ProductTax SET TaxId=:NewTaxId WHERE TaxId=:OldTaxId";

        private static readonly string SET_RANK = "UPDATE Product SET Rank=:Rank WHERE Id=:Id";

        private static readonly string SET_GROUP_RANK = "UPDATE ProductGroup SET Rank=:Rank WHERE Id=:Id";

        /// <summary>
        /// Zeroing every rank makes the sorted queries fall back to name or code order, and makes
        /// Import keep incoming ranks because GetMaxRank then returns 0.
        /// </summary>
        private static readonly string RESET_RANK = "UPDATE Product SET Rank=0";

        private static readonly string GET_MAX_RANK = "SELECT MAX(Rank) FROM Product";

        /// <summary>
        /// The mappers and extractors are static and shared by every instance and call of this
        /// repository.
        /// </summary>
        private static readonly ProductExtractor productExtractor = new ProductExtractor();
        private static readonly ProductGroupHierarchyExtractor productGroupHierarchyExtractor = new ProductGroupHierarchyExtractor();
        private static readonly FiscalProductRowMapper fiscalProductRowMapper = new FiscalProductRowMapper();
        private static readonly BarcodeRowMapper barcodeRowMapper = new BarcodeRowMapper();
        #endregion

        #region Methods

        /// <summary>
        /// Gets query parameters for product.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <returns>List of query parameters.</returns>
        private static List<SQLiteQueryParameter> GetQueryArguments(Product product)
        {
            // Builds the parameters shared by both UPDATE statements and INSERT_PRODUCT; callers
            // append Id, or PLU, Rank and LastPurchasePrice. A null Group binds a null
            // ProductGroupId. The measurement unit is stored by its Name, not an id. A null Color
            // is stored as "Transparent". DateUpdated is the local time at the moment the list is
            // built.
            return new List<SQLiteQueryParameter>()
                {
                    new SQLiteQueryParameter("ProductGroupId", product.Group?.Id),
                    new SQLiteQueryParameter("Name", product.Name),
                    new SQLiteQueryParameter("Code", product.Code),
                    new SQLiteQueryParameter("Price", product.Price),
                    new SQLiteQueryParameter("IsTaxInclusivePrice", product.IsTaxInclusivePrice),
                    new SQLiteQueryParameter("MeasurementUnit", product.MeasurementUnit?.Name),
                    new SQLiteQueryParameter("IsPriceChangeAllowed", product.IsPriceChangeAllowed),
                    new SQLiteQueryParameter("IsService", product.IsService),
                    new SQLiteQueryParameter("IsUsingDefaultQuantity", product.IsUsingDefaultQuantity),
                    new SQLiteQueryParameter("IsEnabled", product.IsEnabled),
                    new SQLiteQueryParameter("Description", product.Description),
                    new SQLiteQueryParameter("Cost", product.Cost),
                    new SQLiteQueryParameter("Markup", product.Markup),
                    new SQLiteQueryParameter("Image", product.Image),
                    new SQLiteQueryParameter("Color", product.Color ?? "Transparent"),
                    new SQLiteQueryParameter("AgeRestriction", product.AgeRestriction),
                    new SQLiteQueryParameter("DateUpdated", DateTime.Now)
                };
        }

        /// <summary>
        /// Reconciles stored barcodes with product.Barcodes, relying on Barcode's own Equals for
        /// Except and Any. When existingBarcodes is null (insert paths), nothing is deleted and
        /// every barcode without an Id is inserted. Example: stored rows id1 "123", id2 "123" and
        /// id3 "999", with id3 no longer on the product. Except marks id3, the duplicate scan marks
        /// id2, and only id1 remains.
        /// </summary>
        private static void AddBarcodes(Product product, Connector connector, SQLiteConnection connection, IEnumerable<Barcode> existingBarcodes = null)
        {
            // Update barcodes
            if (existingBarcodes != null)
            {
                // Stored rows that no longer match anything on the product are scheduled for
                // deletion.
                List<Barcode> barcodesToDelete = existingBarcodes.Except(product.Barcodes).ToList();


                var distinctBarcodes = existingBarcodes.Select(x => x.Value).Distinct();
                // A difference between the count of distinct values and the count of rows means at
                // least one barcode value is stored twice, and only then is the slower scan below
                // run.
                var hasDuplicates = distinctBarcodes.Count() != existingBarcodes.Count();

                if (hasDuplicates)
                {
                    // The first row seen for each value is kept; every later row with the same
                    // value joins the delete list. A row already listed by Except may be listed
                    // again, and its second delete then affects no row.
                    HashSet<string> hash = new HashSet<string>();
                    foreach (Barcode barcode in existingBarcodes)
                    {
                        if (hash.Contains(barcode.Value))
                        {
                            // Duplication found
                            barcodesToDelete.Add(barcode);
                        }
                        else
                        {
                            hash.Add(barcode.Value);
                        }
                    }
                }

                foreach (Barcode item in barcodesToDelete)
                {
                    // All deletes run on the caller's connection, so they commit or roll back with
                    // the rest of the save.
                    connector.Execute(DELETE_BARCODE_BY_ID, SQLiteQueryParameter.Single("Id", item.Id), connection);
                }
            }

            // One parameter list is reused for every insert: only the Value entry is reassigned
            // per barcode, while ProductId stays fixed.
            var queryParameters = new List<SQLiteQueryParameter>()
                    {
                            new SQLiteQueryParameter("ProductId", product.Id),
                            new SQLiteQueryParameter("Value", null)
                    };

            SQLiteQueryParameter valueParameter = queryParameters[1];

            // Iterate all barcodes that are not inserted
            foreach (Barcode barcode in product.Barcodes.Where(x => x.Id == null))
            {
                // If currently does not exists, add it
                if (existingBarcodes == null || !existingBarcodes.Any(x => x.Equals(barcode)))
                {
                    // Only barcodes without an Id that equal no stored barcode are inserted. The
                    // new row id is written back to the barcode so a later save sees it as stored
                    // and does not insert it again.
                    valueParameter.Value = barcode.Value;

                    long id = 0;

                    connector.Execute(INSERT_BARCODE, queryParameters, connection, out id);

                    barcode.Id = id;
                }
            }
        }

        /// <summary>
        /// Comments are fully replaced on each save: every stored comment for the product is
        /// deleted first, then each string in Comments is inserted in order. With HasComments false
        /// the product ends up with no comments.
        /// </summary>
        private static void AddComments(Product product, Connector connector, SQLiteConnection connection)
        {
            connector.Execute(DELETE_COMMENTS_BY_PRODUCT_ID, SQLiteQueryParameter.Single("Id", product.Id), connection);

            if (product.HasComments)
            {
                foreach (string comment in product.Comments)
                {
                    connector.Execute(INSERT_COMMENT, new SQLiteQueryParameter("Id", product.Id),
                        new SQLiteQueryParameter("Comment", comment), connection);
                }
            }
        }

        /// <summary>
        /// Tax links are replaced the same way: delete all, then one ProductTax row per tax. Taxes
        /// is iterated without a null check, and each tax needs an Id for the link to point at a
        /// Tax row.
        /// </summary>
        private static void AddProductTax(Product product, Connector connector, SQLiteConnection connection)
        {
            connector.Execute(DELETE_TAX_BY_PRODUCT_ID, SQLiteQueryParameter.Single("Id", product.Id), connection);

            foreach (Tax tax in product.Taxes)
            {
                connector.Execute(INSERT_PRODUCT_TAX, new SQLiteQueryParameter("Id", product.Id),
                    new SQLiteQueryParameter("TaxId", tax.Id), connection);
            }
        }

        /// <summary>
        /// Runs the three child writes in a fixed order, all after the Product row exists so
        /// product.Id is set. Passing null barcodes means nothing is deleted, which suits a freshly
        /// inserted product.
        /// </summary>
        private static void AddProductFields(Product product, Connector connector, SQLiteConnection connection, IEnumerable<Barcode> barcodes = null)
        {
            AddProductTax(product, connector, connection);
            AddBarcodes(product, connector, connection, barcodes);
            AddComments(product, connector, connection);
        }

        /// <summary>
        /// The caller must set PLU beforehand. LastPurchasePrice is seeded from Cost because a new
        /// product has no purchase history. The new row id is stored in product.Id before the child
        /// rows are written, since they reference it. The return value counts only the Product
        /// insert, not child rows.
        /// </summary>
        private static int InsertProductInternal(Product product, Connector connector, SQLiteConnection connection)
        {
            var queryParameters = GetQueryArguments(product);
            queryParameters.Add(new SQLiteQueryParameter("PLU", product.PLU));
            queryParameters.Add(new SQLiteQueryParameter("Rank", product.Rank));
            queryParameters.Add(new SQLiteQueryParameter("LastPurchasePrice", product.Cost));

            long rowId = 0;

            int affectedRows = connector.Execute(INSERT_PRODUCT, queryParameters, connection, out rowId);

            product.Id = rowId;

            AddProductFields(product, connector, connection);

            return affectedRows;
        }

        /// <summary>
        /// The stored barcodes are read before the update so AddBarcodes can diff them against
        /// product.Barcodes.
        /// </summary>
        private static void UpdateProductInternal(Product product, Connector connector, SQLiteConnection connection)
        {
            var barcodes = connector.Select(SELECT_BARCODES_BY_PRODUCT_ID, SQLiteQueryParameter.Single("ProductId", product.Id), barcodeRowMapper, connection);

            var queryParameters = GetQueryArguments(product);
            queryParameters.Add(new SQLiteQueryParameter("Id", product.Id));

            connector.Execute(UPDATE_PRODUCT, queryParameters, connection);

            AddProductFields(product, connector, connection, barcodes);
        }

        /// <summary>
        /// Walks an import tree recursively on the caller's connection. A group is inserted or
        /// updated by ProductGroupHelper depending on whether it has an Id; each child then gets
        /// Group set to it so its ProductGroupId binds from that group, and the child is imported
        /// in turn. Any other item is cast to Product, so an item that is neither type throws
        /// InvalidCastException and fails the whole import.
        /// </summary>
        private void ImportItem(PosItem item, Connector connector, SQLiteConnection connection)
        {
            if (item is ProductGroup)
            {
                if (item.Id == null)
                {
                    ProductGroupHelper.Insert((ProductGroup)item, connector, connection);
                }
                else
                {
                    ProductGroupHelper.Update((ProductGroup)item, connector, connection);
                }

                foreach (var groupItem in ((ProductGroup)item).Items)
                {
                    groupItem.Group = item as ProductGroup;

                    this.ImportItem(groupItem, connector, connection);
                }
            }
            else
            {
                // Taxes without an Id are passed to TaxRateHelper.Insert before the product is
                // written, ahead of AddProductTax linking them.
                foreach (var tax in ((Product)item).Taxes.Where(x => x.Id == null))
                {
                    TaxRateHelper.Insert(tax, connector, connection);
                }

                // The next PLU is read on the same connection inside the transaction, so products
                // inserted earlier in this import are already counted. Two new products in a row
                // with max PLU 7 get 8 and then 9.
                if (item.Id == null)
                {
                    ((Product)item).PLU = Convert.ToInt32(connector.SelectValue<long>(GET_NEXT_PLU, null, null, connection));
                    InsertProductInternal((Product)item, connector, connection);
                }
                else
                {
                    UpdateProductInternal((Product)item, connector, connection);
                }
            }
        }

        /// <summary>
        /// Returns every product with no filter and no ORDER BY, so row order is whatever SQLite
        /// returns.
        /// </summary>
        public override IEnumerable<Product> All()
        {
            return GetList(SELECT_ALL, productExtractor);
        }

        /// <summary>
        /// The hierarchy extractor turns the flat, sorted rows into a group tree using the supplied
        /// dictionary. First() takes the root and throws InvalidOperationException if the extractor
        /// returns no group.
        /// </summary>
        public ProductGroup GetRootGroup(ProductGroupsDictionary productGroupsDictionary, ProductSort productSort)
        {
            return GetList(productSort == ProductSort.Code ? SELECT_PRODUCTS_SORTED_BY_CODE : SELECT_PRODUCTS_SORTED_BY_NAME, productGroupHierarchyExtractor, productGroupsDictionary)
                .First();
        }

        /// <summary>
        /// Same as GetRootGroup but built only from enabled products.
        /// </summary>
        public ProductGroup GetRootGroupWithEnabledProducts(ProductGroupsDictionary productGroupsDictionary, ProductSort productSort)
        {
            return GetList(productSort == ProductSort.Code ? SELECT_POS_PRODUCTS_SORTED_BY_CODE : SELECT_POS_PRODUCTS_SORTED_BY_NAME, productGroupHierarchyExtractor, productGroupsDictionary)
                .First();
        }

        /// <summary>
        /// The PLU is read through Get on a separate connection before the transaction opens.
        /// Returns true when the Product insert affected at least one row. On any exception the
        /// transaction is rolled back and the exception is rethrown, so no partial product, tax,
        /// barcode or comment rows remain.
        /// </summary>
        public override bool Insert(Product product)
        {
            product.PLU = Convert.ToInt32(Get<long>(GET_NEXT_PLU));

            using (Connector connector = new Connector(DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                connection.Open();

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var result = InsertProductInternal(product, connector, connection);

                        transaction.Commit();

                        return result > 0;
                    }
                    catch (Exception exc)
                    {
                        transaction.Rollback();

                        throw exc;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the product row and its taxes, barcodes and comments in one transaction, and
        /// rolls back everything if any step throws.
        /// </summary>
        public void Update(Product product)
        {
            using (Connector connector = new Connector(DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                connection.Open();

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        UpdateProductInternal(product, connector, connection);

                        transaction.Commit();
                    }
                    catch (Exception exc)
                    {
                        transaction.Rollback();

                        throw exc;
                    }
                }
            }
        }

        /// <summary>
        /// The next numeric code as text; "1" when there are no products.
        /// </summary>
        public string GetNextCode()
        {
            return Get<long>(GET_NEXT_CODE).ToString();
        }

        /// <summary>
        /// Returns null when no product has that id.
        /// </summary>
        public override Product GetById(object id)
        {
            return GetList(SELECT_PRODUCT_BY_ID, SQLiteQueryParameter.Single("id", id), productExtractor).FirstOrDefault();
        }

        /// <summary>
        /// Yields the products that still need to be sent to the fiscal device, as selected by
        /// SELECT_FISCAL_PRODUCTS, mapped by the fiscal row mapper.
        /// </summary>
        public IEnumerable<Product> GetFiscalProducts()
        {
            return GetList(SELECT_FISCAL_PRODUCTS, fiscalProductRowMapper);
        }

        /// <summary>
        /// The Connector is disposed when this method returns.
        /// </summary>
        public IEnumerable<MeasurementUnit> GetMeasurementUnits()
        {
            using (Connector connector = new Connector(DataFile))
            {
                return connector.Select<MeasurementUnit>(SELECT_MEASUREMENT_UNITS);
            }
        }

        /// <summary>
        /// After this, GetFiscalProducts treats every enabled, priced, taxed product as new again.
        /// </summary>
        public void DeleteFiscalItems()
        {
            Execute(DELETE_FISCAL_ITEMS);
        }

        /// <summary>
        /// Delete-then-insert keeps at most one FiscalItem per PLU. VAT takes the Code of the first
        /// tax, or null when the product has none. The two statements run as separate Execute
        /// calls, not in a shared transaction.
        /// </summary>
        public void InsertFiscalItem(Product product)
        {
            Execute(DELETE_FISCAL_ITEM, SQLiteQueryParameter.Single("PLU", product.PLU));

            Execute(INSERT_FISCAL_ITEM, new SQLiteQueryParameter("PLU", product.PLU), new SQLiteQueryParameter("Name", product.Name), new SQLiteQueryParameter("VAT", product.Taxes.FirstOrDefault()?.Code));
        }

        /// <summary>
        /// Removing the row makes the product count as new again in GetFiscalProducts.
        /// </summary>
        public void DeleteFiscalItem(Product product)
        {
            Execute(DELETE_FISCAL_ITEM, SQLiteQueryParameter.Single("PLU", product.PLU));
        }

        /// <summary>
        /// Returns null when no product has that code.
        /// </summary>
        public Product GetByCode(string code)
        {
            return GetList(SELECT_PRODUCT_BY_CODE, SQLiteQueryParameter.Single("code", code), productExtractor).FirstOrDefault();
        }

        /// <summary>
        /// Matches each incoming product by Code when it is non-empty, and falls back to Name when
        /// the code is empty or not found. For example, code A1 is missing but name Tea exists, so
        /// that row is updated. Updates use UPDATE_CSV_PRODUCT and then rewrite taxes and reconcile
        /// barcodes; inserts get the next PLU and a rank. Comments are not written on either path.
        /// The whole batch shares one transaction, so a failure on any product undoes all of them.
        /// </summary>
        public ProductsImportResult Import(IEnumerable<Product> products)
        {
            ProductsImportResult result = new ProductsImportResult();

            // Get max rank
            var maxRank = GetMaxRank();

            using (Connector connector = new Connector(DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                connection.Open();

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    logger.Debug("Importing products.");
                    try
                    {
                        foreach (Product product in products)
                        {
                            // The id is reset for every product so a match from the previous
                            // iteration cannot carry over.
                            long? id = null;

                            logger.Debug("Attempting to find existing product to update.");

                            // An empty or null code skips the code lookup and goes straight to the
                            // name lookup.
                            if (!String.IsNullOrEmpty(product.Code))
                            {
                                logger.Debug("Search product by code. Product code: " + product.Code);
                                id = connector.SelectValue<long?>(SELECT_PRODUCT_ID_BY_CODE, SQLiteQueryParameter.Single("Code", product.Code), null, connection);
                            }

                            if (!id.HasValue)
                            {
                                logger.Debug("Product code not found. Search product by name. Product name: " + product.Name);
                                id = connector.SelectValue<long?>(SELECT_PRODUCT_ID_BY_NAME, SQLiteQueryParameter.Single("Name", product.Name), null, connection);
                            }

                            // Found existing product - update it
                            if (id.HasValue)
                            {
                                logger.Debug("Existing product found. Updating product.");

                                product.Id = id.Value;

                                // Without a group, GetQueryArguments would bind a null
                                // ProductGroupId and the update would detach the product. Reading
                                // the stored group id keeps it in place; if that is also null, the
                                // group stays null.
                                if (product.Group == null)
                                {
                                    var groupId = connector.SelectValue<object>(SELECT_PRODUCT_GROUP_ID, SQLiteQueryParameter.Single("Id", id.Value), null, connection);

                                    if (groupId != null)
                                    {
                                        product.Group = new ProductGroup() { Id = groupId };
                                    }
                                }

                                // Update product
                                var queryParameters = GetQueryArguments(product);
                                // Id is appended after the shared parameters to satisfy the WHERE
                                // clause of UPDATE_CSV_PRODUCT.
                                queryParameters.Add(new SQLiteQueryParameter("Id", product.Id));

                                connector.Execute(UPDATE_CSV_PRODUCT, queryParameters, connection);

                                // Update tax, barcodes
                                AddProductTax(product, connector, connection);

                                // Stored barcodes are loaded as a list on the open connection so
                                // AddBarcodes can diff against them and delete rows inside this
                                // transaction.
                                var barcodes = connector.Select<Barcode>(SELECT_BARCODES_BY_PRODUCT_ID,
                                        SQLiteQueryParameter.Single("ProductId", product.Id), barcodeRowMapper, connection).ToList();

                                AddBarcodes(product, connector, connection, barcodes);

                                // Counted per matched product, whether or not any column actually
                                // changed.
                                result.NumberOfUpdatedProducts++;
                            }
                            else
                            {
                                logger.Debug("Existing product not found. Inserting new product.");

                                // Populate missing fields and insert
                                product.PLU = Convert.ToInt32(connector.SelectValue<long>(GET_NEXT_PLU, null, null, connection));

                                // maxRank is read once before the loop, so every product inserted
                                // in one import gets the same rank: with a max of 4 all new
                                // products get 5. When no product is ranked (max 0) the incoming
                                // Rank is kept.
                                if (maxRank > 0)
                                {
                                    product.Rank = maxRank + 1;
                                }

                                // Builds the same parameter set as InsertProductInternal,
                                // including LastPurchasePrice seeded from Cost.
                                var queryParameters = GetQueryArguments(product);
                                queryParameters.Add(new SQLiteQueryParameter("PLU", product.PLU));
                                queryParameters.Add(new SQLiteQueryParameter("Rank", product.Rank));
                                queryParameters.Add(new SQLiteQueryParameter("LastPurchasePrice", product.Cost));

                                long rowId = 0;

                                connector.Execute(INSERT_PRODUCT, queryParameters, connection, out rowId);

                                // The new row id must be set before AddProductTax and AddBarcodes,
                                // since both bind product.Id.
                                product.Id = rowId;
                                
                                // Add tax, barcodes
                                AddProductTax(product, connector, connection);

                                // With no stored list passed, every barcode on the product that
                                // has no Id is inserted.
                                AddBarcodes(product, connector, connection);

                                result.NumberOfCreatedProducts++;
                            }
                        }

                        // Commits only after every product succeeded, then returns the created and
                        // updated counts.
                        transaction.Commit();

                        return result;
                    }
                    catch (Exception exc)
                    {
                        logger.Error(exc);

                        // A failing rollback is only logged, so the rethrow below still surfaces
                        // the original import exception.
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception exc2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", exc2);
                        }

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The passed group itself is never written; only its items are, recursively via
        /// ImportItem, all in one transaction. Returns true on commit, otherwise logs, attempts a
        /// rollback and rethrows.
        /// </summary>
        public bool Import(ProductGroup group)
        {
            using (Connector connector = new Connector(DataFile))
            using (SQLiteConnection connection = connector.GetConnection())
            {
                connection.Open();

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    logger.Debug("Importing products hierarchy.");
                    try
                    {
                        foreach (var item in group.Items)
                        {
                            ImportItem(item, connector, connection);
                        }

                        transaction.Commit();

                        return true;
                    }
                    catch (Exception exc)
                    {
                        logger.Error(exc);

                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception exc2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", exc2);
                        }

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ProductId of the barcode row with that value, read as long? and handed back
        /// as object. The code and name lookups below follow the same pattern.
        /// </summary>
        public object GetIdByBarcode(object barcode)
        {
            return Get<long?>(SELECT_PRODUCT_ID_BY_BARCODE, SQLiteQueryParameter.Single("Barcode", barcode));
        }

        public object GetIdByCode(string code)
        {
            return Get<long?>(SELECT_PRODUCT_ID_BY_CODE, SQLiteQueryParameter.Single("Code", code));
        }

        public object GetIdByName(string name)
        {
            return Get<long?>(SELECT_PRODUCT_ID_BY_NAME, SQLiteQueryParameter.Single("Name", name));
        }

        /// <summary>
        /// This is the highest id ever assigned, taken from sqlite_sequence, not the number of
        /// products.
        /// </summary>
        public int GetLastProductId()
        {
            return Convert.ToInt32(Get<long>(GET_LAST_PRODUCT_ID));
        }

        /// <summary>
        /// The EXISTS result 1 or 0 becomes true or false.
        /// </summary>
        public bool HasProducts()
        {
            return Convert.ToBoolean(Get<long>(PRODUCTS_EXISTS));
        }

        public void UpdateProductGroup(Product product, ProductGroup productGroup)
        {
            Execute(UPDATE_PARENT_GROUP, new[] {
                new SQLiteQueryParameter("Id", product.Id),
                new SQLiteQueryParameter("ProductGroupId", productGroup.Id) });
        }

        /// <summary>
        /// Returns the products in one group, with their rows merged by the product extractor.
        /// </summary>
        public IEnumerable<Product> GetProductsByGroupId(object groupId)
        {
            return GetList(SELECT_BY_GROUP_ID, SQLiteQueryParameter.Single("Id", groupId), productExtractor);
        }

        /// <summary>
        /// Unlike the save paths, a null Color is written as NULL here rather than as
        /// "Transparent".
        /// </summary>
        public void SetColorAndImage(Product item)
        {
            Execute(UPDATE_IMAGE_AND_COLOR, new[] { new SQLiteQueryParameter("Id", item.Id),
                                                    new SQLiteQueryParameter("Image", item.Image),
                                                    new SQLiteQueryParameter("Color", item.Color) });
        }

        /// <summary>
        /// Apart from insert, which seeds the value from Cost, this is the only place
        /// LastPurchasePrice changes.
        /// </summary>
        public void UpdateLastPurchasePrice(object id, decimal price)
        {
            Execute(UPDATE_LAST_PURCHASE_PRICE, new[] { new SQLiteQueryParameter("Id", id),
                                                        new SQLiteQueryParameter("LastPurchasePrice", price)});
        }

        /// <summary>
        /// Affects every product linked to oldTax, not just one.
        /// </summary>
        public void ReplaceTax(Tax oldTax, Tax newTax)
        {
            Execute(REPLACE_TAX, new[] { new SQLiteQueryParameter("OldTaxId", oldTax.Id),
                                         new SQLiteQueryParameter("newTaxId", newTax.Id)});
        }

        /// <summary>
        /// Sets a single product's rank. The sorted queries order by rank before name or code, so
        /// this changes where the product appears.
        /// </summary>
        public void SetProductRank(object productId, int rank)
        {
            Execute(SET_RANK, new[] { new SQLiteQueryParameter("Id", productId),
                                        new SQLiteQueryParameter("Rank", rank)});
        }

        /// <summary>
        /// Writes to the ProductGroup table even though it lives in the product repository.
        /// </summary>
        public void SetProductGroupRank(object productGroupId, int rank)
        {
            Execute(SET_GROUP_RANK, new[] { new SQLiteQueryParameter("Id", productGroupId),
                                        new SQLiteQueryParameter("Rank", rank)});
        }

        /// <summary>
        /// Import uses this to place newly inserted products after the highest existing rank.
        /// </summary>
        public int GetMaxRank()
        {
            return Convert.ToInt32(Get<object>(GET_MAX_RANK));
        }

        /// <summary>
        /// Zeroes every product's rank in one statement.
        /// </summary>
        public void ResetRank()
        {
            Execute(RESET_RANK);
        }

        /// <summary>
        /// Binds Cost through a parameter named CostPrice. It leaves LastPurchasePrice and
        /// DateUpdated unchanged.
        /// </summary>
        internal void UpdatePricesAndMarkup(Product product)
        {
            Execute(UPDATE_PRICES_AND_MARKUP,
                new[]
                    {
                        new SQLiteQueryParameter("Id", product.Id),
                        new SQLiteQueryParameter("CostPrice", product.Cost),
                        new SQLiteQueryParameter("Price", product.Price),
                        new SQLiteQueryParameter("Markup", product.Markup)
                    });
        }

        #endregion
    }
}
