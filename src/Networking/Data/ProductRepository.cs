/*
 * Reads and writes products and their taxes, barcodes and comments in SQL Server, plus the
 * FiscalItem table that records which products have already been sent for fiscal use. Reads run
 * one shared SELECT_ALL join and hand the rows to extractors, which fold them into Product objects
 * or a product group tree. Multi-step writes (insert, update, the two imports) open their own
 * connection and transaction and pass both to static helpers. The helpers write the product row
 * first and then rebuild its tax, barcode and comment child rows from the in-memory Product.
 * Single-statement changes such as rank, price or image go through the base class's Execute.
 */
using Brinevex.Common.Logging;
using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Import;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Holds no instance state, so every public method stands alone. The static SQL strings and
    /// shared extractor and mapper instances are the only data shared between calls.
    /// </summary>
    public class ProductRepository : EntityRepository<Product>
    {
        #region Variables

        /// <summary>
        /// One logger is shared by every instance. Import paths log progress at debug level and log
        /// failures with the item name before rethrowing.
        /// </summary>
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Base query shared by most reads. The LEFT JOINs give one row per combination of tax,
        /// barcode and comment. For example, a product with one tax, 2 barcodes and 3 comments
        /// yields 6 rows, and a product with none yields one row with null Tax, BC and PC columns.
        /// Id, Name and Code appear under both P and Tax, so changing the column list or its order
        /// affects every extractor that reads these rows.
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
                                                                    Tax.Id, 
                                                                    Tax.Rate, 
                                                                    Tax.Code, 
                                                                    Tax.Name, 
                                                                    Tax.IsFixed, 
                                                                    Tax.IsTaxOnTotal, 
                                                                    P.IsEnabled,
                                                                    P.Description,
                                                                    P.Cost,
                                                                    P.Markup,
                                                                    P.DateCreated,
                                                                    P.DateUpdated,
                                                                    BC.Id,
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
        /// OUTPUT INSERTED.[Id] returns the new identity as a one-row result, which is why callers
        /// use SelectValue instead of Execute. DateCreated and DateUpdated come from the server's
        /// GETDATE(). The DateUpdated value supplied by GetQueryArguments is not used by this
        /// statement.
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
                                                            AgeRestriction,
                                                            Description,
                                                            Cost,
                                                            LastPurchasePrice,
                                                            Markup,
                                                            Image,
                                                            Color,
                                                            Rank,
                                                            DateCreated,
                                                            DateUpdated
                                                           ) OUTPUT INSERTED.[Id]
                                                           VALUES 
                                                           (
                                                            @ProductGroupId, 
                                                            @Name, 
                                                            @Code, 
                                                            @PLU, 
                                                            @Price, 
                                                            @IsTaxInclusivePrice,
                                                            @MeasurementUnit, 
                                                            @IsPriceChangeAllowed, 
                                                            @IsService, 
                                                            @IsUsingDefaultQuantity,
                                                            @IsEnabled,
                                                            @AgeRestriction,
                                                            @Description,
                                                            @Cost,
                                                            @LastPurchasePrice,
                                                            @Markup,
                                                            @Image,
                                                            @Color,
                                                            @Rank,
                                                            GETDATE(),
                                                            GETDATE()
                                                           )";

        /// <summary>
        /// Full edit of an existing row. PLU, Rank, LastPurchasePrice and DateCreated are not in
        /// the SET list, so they keep their stored values. DateUpdated takes the client-side
        /// DateTime.Now from GetQueryArguments.
        /// </summary>
        private static readonly string UPDATE_PRODUCT = @"UPDATE Product SET
	                                                             ProductGroupId=@ProductGroupId, 
	                                                             Name=@Name, 
	                                                             Code=@Code, 
	                                                             Price=@Price, 
	                                                             IsTaxInclusivePrice=@IsTaxInclusivePrice,
	                                                             MeasurementUnit=@MeasurementUnit, 
	                                                             IsPriceChangeAllowed=@IsPriceChangeAllowed, 
	                                                             IsService=@IsService, 
	                                                             IsEnabled=@IsEnabled, 
	                                                             IsUsingDefaultQuantity=@IsUsingDefaultQuantity,
	                                                             Description=@Description,
	                                                             Cost=@Cost,
	                                                             Markup=@Markup,
	                                                             Image=@Image,
	                                                             Color=@Color,
	                                                             AgeRestriction=@AgeRestriction,
	                                                             DateUpdated=@DateUpdated
	                                                       WHERE Id=@Id";

        /// <summary>
        /// Narrower update used by the list import. Besides the columns UPDATE_PRODUCT also leaves
        /// alone, it leaves Image, Color and AgeRestriction unchanged, so an import only overwrites
        /// the fields listed here.
        /// </summary>
        private static readonly string UPDATE_CSV_PRODUCT = @"UPDATE Product SET
	                                                                 ProductGroupId=@ProductGroupId, 
	                                                                 Name=@Name, 
	                                                                 Code=@Code, 
	                                                                 MeasurementUnit=@MeasurementUnit, 
	                                                                 Cost=@Cost,
	                                                                 Markup=@Markup,
	                                                                 Price=@Price, 
	                                                                 IsTaxInclusivePrice=@IsTaxInclusivePrice,
	                                                                 IsEnabled=@IsEnabled,
	                                                                 IsService=@IsService,
	                                                                 IsPriceChangeAllowed=@IsPriceChangeAllowed, 
	                                                                 IsUsingDefaultQuantity=@IsUsingDefaultQuantity,
	                                                                 Description=@Description,
	                                                                 DateUpdated=@DateUpdated
	                                                        WHERE    Id=@Id";

        /// <summary>
        /// IDENT_CURRENT reports the last identity value generated for the Product table by any
        /// session, not only this connection.
        /// </summary>
        private static readonly string GET_LAST_PRODUCT_ID = @"SELECT IDENT_CURRENT('Product')";

        private static readonly string DELETE_FISCAL_ITEM = @"DELETE FROM FiscalItem WHERE PLU=@PLU";

        private static readonly string DELETE_FISCAL_ITEMS = @"DELETE FROM FiscalItem";

        /// <summary>
        /// FiscalItem keeps the name and tax code last recorded per PLU, which
        /// SELECT_FISCAL_PRODUCTS compares against.
        /// </summary>
        private static readonly string INSERT_FISCAL_ITEM = @"INSERT INTO FiscalItem (PLU, Name, TaxCode) VALUES (@PLU, @Name, @TaxCode)";

        /// <summary>
        /// The POS variants add P.IsEnabled=1. All four sorted queries order by Rank first, so name
        /// or code only breaks ties between equal ranks. After RESET_RANK, every product ties at 0.
        /// </summary>
        private static readonly string SELECT_POS_PRODUCTS_SORTED_BY_NAME = SELECT_ALL + " WHERE P.IsEnabled=1 ORDER BY P.Rank, P.Name";

        private static readonly string SELECT_POS_PRODUCTS_SORTED_BY_CODE = SELECT_ALL + " WHERE P.IsEnabled=1 ORDER BY P.Rank, P.Code";

        private static readonly string SELECT_PRODUCTS_SORTED_BY_NAME = SELECT_ALL + " ORDER BY P.Rank, P.Name";

        private static readonly string SELECT_PRODUCTS_SORTED_BY_CODE = SELECT_ALL + " ORDER BY P.Rank, P.Code";

        private static readonly string SELECT_PRODUCT_BY_ID = SELECT_ALL + " WHERE P.Id=@Id";

        /// <summary>
        /// Code is not restricted to one row here. GetByCode keeps only the first extracted
        /// product.
        /// </summary>
        private static readonly string SELECT_PRODUCT_BY_CODE = SELECT_ALL + " WHERE P.Code=@code";

        /// <summary>
        /// Returns enabled, positively priced products whose fiscal record is missing or out of
        /// date. The first branch covers PLUs not yet in FiscalItem. The second covers PLUs already
        /// recorded whose name or tax code now differs. The INNER JOINs leave out products with no
        /// tax, and a product with two taxes can appear once per tax.
        /// </summary>
        private static readonly string SELECT_FISCAL_PRODUCTS = @"  SELECT  P.PLU, P.Name, T.Code, P.Price 
                                                                    FROM    Product P 
                                                                            INNER JOIN ProductTax PT ON PT.ProductId = P.Id 
                                                                            INNER JOIN Tax T ON PT.TaxId = T.Id 
                                                                    WHERE   P.IsEnabled = 1 AND P.Price > 0 AND P.PLU NOT IN (SELECT PLU FROM FiscalItem)
                                                                    UNION ALL
                                                                    SELECT  P.PLU, P.Name, T.Code, P.Price 
                                                                    FROM    Product P 
                                                                            INNER JOIN ProductTax PT ON PT.ProductId = P.Id 
                                                                            INNER JOIN Tax T ON PT.TaxId = T.Id 
                                                                            INNER JOIN FiscalItem F ON P.PLU = F.PLU 
                                                                    WHERE   P.IsEnabled = 1 AND P.Price > 0 AND (P.Name <> F.Name OR T.Code <> F.TaxCode)";

        /// <summary>
        /// The next PLU is one above the current maximum, or 1 when the table is empty. For
        /// example, a maximum of 41 gives 42. It is read inside the caller's transaction, so
        /// products inserted earlier in the same import are counted.
        /// </summary>
        private static readonly string GET_NEXT_PLU = @"SELECT ISNULL(MAX(PLU) + 1, 1) FROM Product";

        /// <summary>
        /// Codes that do not convert to an integer become NULL and are ignored by MAX. For example,
        /// codes "7", "ABC" and "12" give 13, and a table with no numeric codes gives 1.
        /// </summary>
        private static readonly string GET_NEXT_CODE = @"SELECT ISNULL(MAX(TRY_CONVERT(INTEGER, Code)) + 1, 1) FROM Product";

        /// <summary>
        /// TOP 1 with no ORDER BY means that if several products share a code or name, which Id
        /// comes back is not fixed by the query.
        /// </summary>
        private static readonly string SELECT_PRODUCT_ID_BY_CODE = @"SELECT TOP 1 Id FROM Product WHERE Code=@Code";

        private static readonly string SELECT_PRODUCT_GROUP_ID = @"SELECT ProductGroupId FROM Product WHERE Id=@Id";

        private static readonly string SELECT_PRODUCT_ID_BY_NAME = @"SELECT TOP 1 Id FROM Product WHERE Name=@Name";

        /// <summary>
        /// Unlike the code and name lookups, there is no TOP 1 here.
        /// </summary>
        private static readonly string SELECT_PRODUCT_ID_BY_BARCODE = @"SELECT ProductId FROM Barcode WHERE Value=@Barcode";

        private static readonly string SELECT_BARCODES_BY_PRODUCT_ID = @"SELECT id, Value FROM Barcode WHERE ProductId=@ProductId";

        private static readonly string DELETE_BARCODE_BY_ID = @"DELETE FROM Barcode WHERE Id=@Id";

        private static readonly string INSERT_BARCODE = @"INSERT INTO Barcode (ProductId, Value) OUTPUT INSERTED.[Id] VALUES (@ProductId, @Value)";

        /// <summary>
        /// Yields 1 or 0, which HasProducts turns into a bool.
        /// </summary>
        private static readonly string PRODUCTS_EXISTS = @"SELECT CASE WHEN EXISTS(SELECT 1 FROM Product) THEN 1 ELSE 0 END";

        private static readonly string UPDATE_PARENT_GROUP = @"UPDATE Product SET ProductGroupId=@ProductGroupId WHERE Id=@Id";

        private static readonly string SELECT_BY_GROUP_ID = SELECT_ALL + " WHERE P.ProductGroupId=@id";

        private static readonly string UPDATE_IMAGE_AND_COLOR = @"UPDATE Product SET Image=@Image, Color=@Color WHERE Id=@Id";

        /// <summary>
        /// The parameter is named CostPrice but writes the Cost column.
        /// </summary>
        private static readonly string UPDATE_PRICES_AND_MARKUP = @"UPDATE Product SET Cost=@CostPrice, Price=@Price, Markup=@Markup WHERE Id=@Id";

        private static readonly string UPDATE_LAST_PURCHASE_PRICE = @"UPDATE Product SET LastPurchasePrice=@LastPurchasePrice WHERE Id=@Id";

        private static readonly string DELETE_COMMENTS_BY_PRODUCT_ID = @"DELETE FROM ProductComment WHERE ProductId=@Id";

        private static readonly string INSERT_COMMENT = @"INSERT INTO ProductComment (ProductId, Comment) VALUES (@Id, @Comment)";

        private static readonly string DELETE_TAX_BY_PRODUCT_ID = @"DELETE FROM ProductTax WHERE ProductId=@Id";

        private static readonly string INSERT_PRODUCT_TAX = @"INSERT INTO ProductTax (ProductId, TaxId) VALUES (@Id, @TaxId)";

        /// <summary>
        /// Applies to every ProductTax row that uses the old tax, across all products.
        /// </summary>
        private static readonly string REPLACE_TAX = @"UPDATE ProductTax SET TaxId=@NewTaxId WHERE TaxId=@OldTaxId";

        private static readonly string SET_RANK = @"UPDATE Product SET Rank=@Rank WHERE Id=@Id";

        private static readonly string RESET_RANK = @"UPDATE Product SET Rank=0";

        /// <summary>
        /// COALESCE makes an empty table report 0 instead of NULL.
        /// </summary>
        private static readonly string GET_MAX_RANK = @"SELECT COALESCE(MAX(Rank), 0) FROM Product";

        /// <summary>
        /// Folds the multi-row SELECT_ALL result into Product objects.
        /// </summary>
        private static readonly ProductExtractor productExtractor = new ProductExtractor();

        /// <summary>
        /// Builds a group tree from the sorted SELECT_ALL rows. It takes a ProductGroupsDictionary
        /// as extra input.
        /// </summary>
        private static readonly ProductGroupHierarchyExtractor productGroupHierarchyExtractor = new ProductGroupHierarchyExtractor();

        private static readonly FiscalProductRowMapper fiscalProductRowMapper = new FiscalProductRowMapper();

        private static readonly BarcodeRowMapper barcodeRowMapper = new BarcodeRowMapper();

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the parameters shared by INSERT_PRODUCT and both UPDATE statements. Id, PLU, Rank
        /// and LastPurchasePrice are not included, so each caller adds the ones its statement
        /// needs. A missing group or measurement unit becomes a null parameter, the unit is stored
        /// by its name, and a null Color is stored as "Transparent".
        /// </summary>
        private static List<QueryParameter> GetQueryArguments(Product product)
        {
            return new List<QueryParameter>(new[] {
                new QueryParameter("ProductGroupId", product.Group?.Id),
                new QueryParameter("Name", product.Name),
                new QueryParameter("Code", product.Code),
                new QueryParameter("Price", product.Price),
                new QueryParameter("IsTaxInclusivePrice", product.IsTaxInclusivePrice),
                new QueryParameter("MeasurementUnit", product.MeasurementUnit?.Name),
                new QueryParameter("IsPriceChangeAllowed", product.IsPriceChangeAllowed),
                new QueryParameter("IsService", product.IsService),
                new QueryParameter("IsUsingDefaultQuantity", product.IsUsingDefaultQuantity),
                new QueryParameter("IsEnabled", product.IsEnabled),
                new QueryParameter("Description", product.Description),
                new QueryParameter("Cost", product.Cost),
                new QueryParameter("Markup", product.Markup),
                new ImageQueryParameter("Image", product.Image),
                new QueryParameter("Color", product.Color ?? "Transparent"),
                new QueryParameter("AgeRestriction", product.AgeRestriction),
                new QueryParameter("DateUpdated", DateTime.Now)
            });
        }

        /// <summary>
        /// Syncs the Barcode rows for one product. When existingBarcodes is given, it first deletes
        /// stored barcodes that no longer appear in product.Barcodes (by Barcode equality) and any
        /// second or later stored row with a repeated value. It then inserts each barcode whose Id
        /// is still null and writes the new identity back onto it. On a fresh insert,
        /// existingBarcodes is null and only the insert pass runs.
        /// </summary>
        private static void AddBarcodes(Product product, Connector connector, SqlTransaction transaction, IEnumerable<Barcode> existingBarcodes = null)
        {
            if (existingBarcodes != null)
            {
                // Except uses Barcode's own equality and returns distinct elements, so what counts
                // as "the same barcode" depends on that type's Equals and GetHashCode.
                var barcodesToRemove = existingBarcodes.Except(product.Barcodes).ToList();

                // Remove duplicates
                if (existingBarcodes.Select(x => x.Value).Distinct().Count() != existingBarcodes.Count())
                {
                    // Keeps the first stored row for each value and marks later ones for deletion.
                    // For example, stored rows A(Id 1), B(Id 2), A(Id 3) keep 1 and 2 and delete
                    // 3.
                    var hs = new HashSet<string>();

                    foreach (var barcode in existingBarcodes)
                    {
                        if (hs.Contains(barcode.Value))
                        {
                            barcodesToRemove.Add(barcode);
                        }
                        else
                        {
                            hs.Add(barcode.Value);
                        }
                    }
                }

                // Remove deleted barcode values
                foreach (var removedBarcode in barcodesToRemove)
                {
                    connector.Execute(DELETE_BARCODE_BY_ID, QueryParameter.Single("Id", removedBarcode.Id), transaction);
                }
            }

            // One parameter list is reused for every insert in the loop below. Only the Value
            // parameter object is changed between calls.
            var barcodeQueryParameters = new List<QueryParameter>();
            barcodeQueryParameters.Add(new QueryParameter("ProductId", product.Id));

            // The value is set per barcode just before each insert, so the initial default is
            // never sent.
            var barcodeValueParameter = new QueryParameter("Value", default);
            barcodeQueryParameters.Add(barcodeValueParameter);

            // Insert new barcodes
            foreach (var barcode in product.Barcodes.Where(x => x.Id == null))
            {
                // Skip barcodes that already exist
                if (existingBarcodes != null && existingBarcodes.Any(x => x.Equals(barcode)))
                {
                    continue;
                }

                // This works because the same QueryParameter instance is in
                // barcodeQueryParameters, so the next SelectValue sees the new value.
                barcodeValueParameter.Value = barcode.Value;
                // INSERT_BARCODE returns the new identity, which is stored on the barcode. A later
                // sync then treats it as existing instead of inserting it again.
                barcode.Id = connector.SelectValue<int>(INSERT_BARCODE, barcodeQueryParameters, transaction: transaction);
            }
        }

        /// <summary>
        /// Replaces all comments for the product: existing rows are deleted first, so a product
        /// with no comments ends up with no ProductComment rows. Needs product.Id already set.
        /// </summary>
        private static void AddComments(Product product, Connector connector, SqlTransaction transaction)
        {
            connector.Execute(DELETE_COMMENTS_BY_PRODUCT_ID, QueryParameter.Single("Id", product.Id), transaction);

            if (product.HasComments)
            {
                // Insert new comments
                foreach (var comment in product.Comments)
                {
                    connector.Execute(INSERT_COMMENT, new[] {
                        new QueryParameter("Id", product.Id),
                        new QueryParameter("Comment", comment)
                    }, transaction);
                }
            }
        }

        /// <summary>
        /// Replaces the product's tax links with product.Taxes. Each tax must already have an Id,
        /// which is why ImportItem inserts new taxes before saving the product.
        /// </summary>
        private static void AddProductTax(Product product, Connector connector, SqlTransaction transaction)
        {
            connector.Execute(DELETE_TAX_BY_PRODUCT_ID, QueryParameter.Single("Id", product.Id), transaction);

            foreach (var tax in product.Taxes)
            {
                connector.Execute(INSERT_PRODUCT_TAX, new[] {
                    new QueryParameter("Id", product.Id),
                    new QueryParameter("TaxId", tax.Id)
                }, transaction);
            }
        }

        /// <summary>
        /// Runs outside any transaction through the base class, unlike the transaction-bound
        /// barcode reads in the update and import paths.
        /// </summary>
        private IEnumerable<Barcode> GetBarcodes(object productId)
        {
            return GetList<Barcode>(SELECT_BARCODES_BY_PRODUCT_ID, QueryParameter.Single("ProductId", productId), barcodeRowMapper);
        }

        /// <summary>
        /// Recursively saves one node of an imported group tree on the caller's transaction. A
        /// group is inserted or updated before its children, so each child's Group refers to the
        /// group just saved. A product's new taxes are inserted before the product. Each failure is
        /// logged with the item's name and rethrown, so the caller can roll back the whole tree.
        /// </summary>
        private void ImportItem(PosItem item, Connector connector, SqlTransaction transaction)
        {
            // An item is a ProductGroup or else is cast to Product. Any other PosItem subtype
            // would fail the cast inside the try below and be logged as a product error.
            if (item is ProductGroup)
            {
                try
                {
                    if (item.Id == null)
                    {
                        ProductGroupHelper.Insert((ProductGroup)item, connector, transaction);
                    }
                    else
                    {
                        ProductGroupHelper.Update((ProductGroup)item, connector, transaction);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"Error importing product group \"{item.Name}\"", ex);

                    throw;
                }

                var group = item as ProductGroup;

                // Children are reparented to this group before recursing, replacing whatever Group
                // they had.
                foreach (var subItem in group.Items)
                {
                    subItem.Group = item as ProductGroup;

                    ImportItem(subItem, connector, transaction);
                }
            }
            else
            {
                // Only taxes without an Id are created. Taxes that already have an Id are linked
                // as they are by AddProductTax.
                foreach (var tax in ((Product)item).Taxes.Where(x => x.Id == null))
                {
                    try
                    {
                        TaxRateHelper.Insert(tax, connector, transaction);
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Error importing tax \"{tax.Name}\"", ex);

                        throw;
                    }
                }

                try
                {
                    if (item.Id == null)
                    {
                        InsertProductInternal((Product)item, connector, transaction);
                    }
                    else
                    {
                        UpdateProductInternal((Product)item, connector, transaction);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"Error importing product \"{item.Name}\"", ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// Assigns the next PLU, inserts the product row, and stores the returned Id on the
        /// product. It then writes taxes, barcodes and comments, all on the caller's transaction.
        /// The PLU and Id are written back onto the passed object.
        /// </summary>
        private static int InsertProductInternal(Product product, Connector connector, SqlTransaction transaction)
        {
            // Read on the same transaction as the insert, so two inserts in one transaction get
            // consecutive PLUs.
            product.PLU = connector.SelectValue<int>(GET_NEXT_PLU, null, transaction: transaction);

            var parameters = GetQueryArguments(product);
            parameters.Add(new QueryParameter("PLU", product.PLU));
            parameters.Add(new QueryParameter("Rank", product.Rank));
            // A new product starts with LastPurchasePrice equal to its Cost.
            parameters.Add(new QueryParameter("LastPurchasePrice", product.Cost));

            int insertedProductId = connector.SelectValue<int>(INSERT_PRODUCT, parameters, transaction: transaction);

            // Must be set before the child-row helpers run, since each one keys its rows on
            // product.Id.
            product.Id = insertedProductId;

            AddProductTax(product, connector, transaction);
            AddBarcodes(product, connector, transaction);
            AddComments(product, connector, transaction);

            return insertedProductId;
        }

        /// <summary>
        /// Reads the stored barcodes on the transaction before changing anything, then updates the
        /// product row and rebuilds taxes, barcodes and comments. Passing the stored barcodes lets
        /// AddBarcodes delete rows that the product no longer lists.
        /// </summary>
        private static void UpdateProductInternal(Product product, Connector connector, SqlTransaction transaction)
        {
            // Get current barcodes
            var currentBarcodes = connector.Select<Barcode>(SELECT_BARCODES_BY_PRODUCT_ID, QueryParameter.Single("ProductId", product.Id), barcodeRowMapper, transaction);

            // Update product
            var parameters = GetQueryArguments(product);
            parameters.Add(new QueryParameter("Id", product.Id));

            connector.Execute(UPDATE_PRODUCT, parameters, transaction);

            AddProductTax(product, connector, transaction);

            AddBarcodes(product, connector, transaction, currentBarcodes);

            AddComments(product, connector, transaction);
        }

        #endregion

        /// <summary>
        /// Returns every product regardless of IsEnabled, in the order the extractor produces.
        /// </summary>
        public override IEnumerable<Product> All()
        {
            return GetList<Product>(SELECT_ALL, productExtractor);
        }

        /// <summary>
        /// Returns the root of the group tree built from all products, sorted by Rank then code
        /// when productSort is Code, and by Rank then name for any other value. First() throws if
        /// the extractor yields no group.
        /// </summary>
        public ProductGroup GetRootGroup(ProductGroupsDictionary productGroupsDictionary, ProductSort productSort)
        {
            return GetList<ProductGroup, ProductGroupsDictionary>(
                    (productSort == ProductSort.Code) ? SELECT_PRODUCTS_SORTED_BY_CODE : SELECT_PRODUCTS_SORTED_BY_NAME,
                    productGroupHierarchyExtractor, productGroupsDictionary).First();
        }

        /// <summary>
        /// Same as GetRootGroup but limited to enabled products.
        /// </summary>
        public ProductGroup GetRootGroupWithEnabledProducts(ProductGroupsDictionary productGroupsDictionary, ProductSort productSort)
        {
            return GetList<ProductGroup, ProductGroupsDictionary>(
                    (productSort == ProductSort.Code) ? SELECT_POS_PRODUCTS_SORTED_BY_CODE : SELECT_POS_PRODUCTS_SORTED_BY_NAME,
                    productGroupHierarchyExtractor, productGroupsDictionary).First();
        }

        /// <summary>
        /// Inserts one product with its taxes, barcodes and comments in a single transaction, so a
        /// failure in any child-row write rolls back the product row too. The Connector and the
        /// SqlConnection are separate objects; the transaction is handed to each Connector call.
        /// </summary>
        public override bool Insert(Product product)
        {
            using (var connector = new Connector())
            {
                using (var connection = new SqlConnection(Connector.ConnectionString))
                {
                    connection.Open();

                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            int id = InsertProductInternal(product, connector, transaction);

                            transaction.Commit();

                            // A successful insert returns true when the identity is positive;
                            // failures surface as exceptions, not false.
                            return id > 0;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();

                            throw ex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves an existing product and fully replaces its taxes, barcodes and comments in one
        /// transaction. Any exception rolls it back and is rethrown. product.Id must already
        /// identify a stored row.
        /// </summary>
        public void Update(Product product)
        {
            GetBarcodes(product.Id);

            using (var connector = new Connector())
            {
                using (var connection = new SqlConnection(Connector.ConnectionString))
                {
                    connection.Open();

                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            UpdateProductInternal(product, connector, transaction);

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();

                            throw ex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Suggests a new code as a string from GET_NEXT_CODE, such as "13". It is only read, not
        /// reserved, so a concurrent insert can take the same value.
        /// </summary>
        public string GetNextCode()
        {
            return Get<int>(GET_NEXT_CODE).ToString();
        }

        /// <summary>
        /// The joined query can return several rows for one product, and the extractor folds them.
        /// FirstOrDefault gives null when no product has the Id.
        /// </summary>
        public override Product GetById(object id)
        {
            return GetList<Product>(SELECT_PRODUCT_BY_ID, QueryParameter.Single("id", id), productExtractor).FirstOrDefault();
        }

        /// <summary>
        /// Returns products needing a fiscal record, mapped by FiscalProductRowMapper from the PLU,
        /// name, tax code and price columns.
        /// </summary>
        public IEnumerable<Product> GetFiscalProducts()
        {
            return GetList<Product>(SELECT_FISCAL_PRODUCTS, fiscalProductRowMapper);
        }

        public void DeleteFiscalItems()
        {
            Execute(DELETE_FISCAL_ITEMS);
        }

        /// <summary>
        /// Records the product's current name and first tax code under its PLU. The delete first
        /// keeps at most one row per PLU from this method. After this call, GetFiscalProducts skips
        /// the product until its name or tax code differs from the stored row. The two statements
        /// run as separate Execute calls with no shared transaction.
        /// </summary>
        public void InsertFiscalItem(Product product)
        {
            Execute(DELETE_FISCAL_ITEM, QueryParameter.Single("PLU", product.PLU));

            Execute(INSERT_FISCAL_ITEM, new[] {
                new QueryParameter("PLU", product.PLU),
                new QueryParameter("Name", product.Name),
                new QueryParameter("TaxCode", product.Taxes.FirstOrDefault()?.Code)
            });
        }

        public void DeleteFiscalItem(Product product)
        {
            Execute(DELETE_FISCAL_ITEM, QueryParameter.Single("PLU", product.PLU));
        }

        /// <summary>
        /// Only the first product extracted for the code is returned, or null when none match.
        /// </summary>
        public Product GetByCode(string code)
        {
            return GetList<Product>(SELECT_PRODUCT_BY_CODE, QueryParameter.Single("code", code), productExtractor).FirstOrDefault();
        }

        /// <summary>
        /// Imports a flat list in one transaction and counts created and updated products. Each
        /// item is matched to a stored product by code when it has one, otherwise by name. Matches
        /// are updated with UPDATE_CSV_PRODUCT and other items are inserted. Taxes and barcodes are
        /// synced on both paths; comments are not written on either. Any exception rolls back the
        /// whole list.
        /// </summary>
        public ProductsImportResult Import(IEnumerable<Product> products)
        {
            var result = new ProductsImportResult();

            // Read once, before the transaction. When it is positive, every product inserted by
            // this call gets rank currentRank + 1; for example, a stored maximum of 5 gives each
            // new product rank 6.
            var currentRank = GetMaxRank();

            using (var connector = new Connector())
            {
                using (var connection = new SqlConnection(Connector.ConnectionString))
                {
                    connection.Open();

                    using (var transaction = connection.BeginTransaction())
                    {
                        logger.Debug("Importing products.");

                        // Declared outside the try so the catch can log which item was being
                        // processed. It is still null if the failure happens before the first
                        // item.
                        Product product = null;

                        try
                        {
                            // product and item point to the same object throughout each pass, so
                            // changes made through item are seen by the calls that read product.
                            foreach (var item in products)
                            {
                                product = item;

                                int? productId = null;

                                logger.Debug($"Attempting to find existing product to update.");

                                // Find existing product to update
                                if (!string.IsNullOrEmpty(item.Code))
                                {
                                    logger.Debug($"Search product by code. Product code: {item.Code}");

                                    // Find exiting by code
                                    productId = connector.SelectValue<int?>(SELECT_PRODUCT_ID_BY_CODE, QueryParameter.Single("Code", item.Code), transaction: transaction);
                                }

                                // Name lookup runs when the code is empty or no product has that
                                // code.
                                if (productId == null)
                                {
                                    logger.Debug($"Product code not found. Search product by name. Product name: {item.Name}");

                                    // Find existing product by name
                                    productId = connector.SelectValue<int?>(SELECT_PRODUCT_ID_BY_NAME, QueryParameter.Single("Name", item.Name), transaction: transaction);
                                }

                                if (productId != null)
                                {
                                    logger.Debug($"Existing product found. Updating product.");

                                    // Update existing product
                                    item.Id = productId.Value;

                                    // Without this, UPDATE_CSV_PRODUCT would set ProductGroupId to
                                    // null for an item that names no group. Instead, the item
                                    // keeps its stored group, wrapped in a ProductGroup that has
                                    // only an Id.
                                    if (item.Group == null)
                                    {
                                        // Get current product group id
                                        var groupId = connector.SelectValue<object>(SELECT_PRODUCT_GROUP_ID, QueryParameter.Single("Id", productId.Value), transaction: transaction);

                                        // If the stored product has no group either, item.Group
                                        // stays null and the update keeps ProductGroupId empty.
                                        if (groupId != null)
                                        {
                                            item.Group = new ProductGroup
                                            {
                                                Id = groupId
                                            };
                                        }
                                    }

                                    var parameters = GetQueryArguments(product);
                                    parameters.Add(new QueryParameter("Id", item.Id));

                                    // Update product
                                    connector.Execute(UPDATE_CSV_PRODUCT, parameters, transaction);

                                    // Stored barcodes are read on the transaction before syncing,
                                    // so AddBarcodes can remove those the imported item no longer
                                    // lists.
                                    var currentBarcodes = connector.Select<Barcode>(SELECT_BARCODES_BY_PRODUCT_ID, QueryParameter.Single("ProductId", item.Id), barcodeRowMapper, transaction).ToList();

                                    // Replaces the product's tax links with the imported list, so
                                    // an item with no taxes leaves the product with none.
                                    AddProductTax(product, connector, transaction);

                                    // Barcodes will always list the ones for this import product only, which is wrong, because we delete non-existent barcodes during the barcodes insert
                                    AddBarcodes(product, connector, transaction, currentBarcodes);

                                    result.NumberOfUpdatedProducts++;
                                }
                                else
                                {
                                    logger.Debug($"Existing product not found. Inserting new product.");

                                    // Insert new product
                                    item.PLU = connector.SelectValue<int>(GET_NEXT_PLU, null, transaction: transaction);

                                    // When every stored rank is 0, or the table is empty, the item
                                    // keeps the Rank it came with.
                                    if (currentRank > 0)
                                    {
                                        item.Rank = currentRank + 1;
                                    }

                                    var parameters = GetQueryArguments(product);
                                    parameters.Add(new QueryParameter("PLU", product.PLU));
                                    parameters.Add(new QueryParameter("Rank", product.Rank));
                                    parameters.Add(new QueryParameter("LastPurchasePrice", product.Cost));

                                    // Same insert as InsertProductInternal, but without
                                    // AddComments afterwards.
                                    var insertedProductId = connector.SelectValue<int>(INSERT_PRODUCT, parameters, transaction: transaction);

                                    item.Id = insertedProductId;

                                    AddProductTax(product, connector, transaction);
                                    AddBarcodes(product, connector, transaction);

                                    result.NumberOfCreatedProducts++;
                                }
                            }

                            // Commit happens only after every item succeeded, so created and
                            // updated counts describe a fully applied import.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            logger.Error($"Error importing product \"{product?.Name}\"", ex);

                            // A failing rollback is logged and not thrown, so the rethrow below
                            // still reports the original import error.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception innerEx)
                            {
                                logger.Error($"Error occured while trying to rollback transaction", innerEx);
                            }

                            throw;
                        }
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Imports the children of the given group, not the group itself, through ImportItem in one
        /// transaction. Any error rolls back the whole tree and is rethrown, so the method returns
        /// true only after a commit.
        /// </summary>
        public bool Import(ProductGroup group)
        {
            using (var connector = new Connector())
            {
                using (var connection = new SqlConnection(Connector.ConnectionString))
                {
                    connection.Open();

                    using (var transaction = connection.BeginTransaction())
                    {
                        logger.Debug($"Importing products hierarchy.");
                        try
                        {
                            // Items are saved in list order, and each group's children are saved
                            // before the next sibling.
                            foreach (var item in group.Items)
                            {
                                ImportItem(item, connector, transaction);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);

                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception inner)
                            {
                                logger.Error($"Error occured while trying to rollback transaction", inner);
                            }

                            throw;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Result is a boxed int?, or whatever Get returns when no barcode matches. Callers compare
        /// it as object.
        /// </summary>
        public object GetIdByBarcode(object barcode)
        {
            return Get<int?>(SELECT_PRODUCT_ID_BY_BARCODE, QueryParameter.Single("Barcode", barcode));
        }

        public object GetIdByCode(string code)
        {
            return Get<int?>(SELECT_PRODUCT_ID_BY_CODE, QueryParameter.Single("Code", code));
        }

        public object GetIdByName(string name)
        {
            return Get<int?>(SELECT_PRODUCT_ID_BY_NAME, QueryParameter.Single("Name", name));
        }

        /// <summary>
        /// Convert.ToInt32 turns the returned identity value into an int.
        /// </summary>
        public int GetLastProductId()
        {
            return Convert.ToInt32(Get<object>(GET_LAST_PRODUCT_ID));
        }

        /// <summary>
        /// A cheap EXISTS check instead of counting rows.
        /// </summary>
        public bool HasProducts()
        {
            return Convert.ToBoolean(Get<int>(PRODUCTS_EXISTS));
        }

        /// <summary>
        /// Changes only ProductGroupId, leaving every other column and child row as it is.
        /// </summary>
        public void UpdateProductGroup(Product product, ProductGroup productGroup)
        {
            Execute(UPDATE_PARENT_GROUP, new[] {
                new QueryParameter("Id", product.Id),
                new QueryParameter("ProductGroupId", productGroup.Id)
            });
        }

        /// <summary>
        /// Unfiltered by IsEnabled and unsorted, unlike the tree queries.
        /// </summary>
        public IEnumerable<Product> GetProductsByGroupId(object groupId)
        {
            return GetList<Product>(SELECT_BY_GROUP_ID, QueryParameter.Single("Id", groupId), productExtractor);
        }

        /// <summary>
        /// Color is written as given; a null is not replaced with "Transparent" as
        /// GetQueryArguments does. DateUpdated is not changed.
        /// </summary>
        public void SetColorAndImage(Product item)
        {
            Execute(UPDATE_IMAGE_AND_COLOR, new[] {
                new QueryParameter("Id", item.Id),
                new ImageQueryParameter("Image", item.Image),
                new QueryParameter("Color", item.Color)
            });
        }

        /// <summary>
        /// Writes the three price fields together from the product's current values and leaves
        /// LastPurchasePrice and DateUpdated alone.
        /// </summary>
        public void UpdatePricesAndMarkup(Product product)
        {
            Execute(UPDATE_PRICES_AND_MARKUP, new[] {
                new QueryParameter("Id", product.Id),
                new QueryParameter("CostPrice", product.Cost),
                new QueryParameter("Price", product.Price),
                new QueryParameter("Markup", product.Markup),
            });
        }

        /// <summary>
        /// Sets only LastPurchasePrice, which InsertProductInternal first fills from Cost.
        /// </summary>
        public void UpdateLastPurchasePrice(object id, decimal price)
        {
            Execute(UPDATE_LAST_PURCHASE_PRICE, new[] {
                new QueryParameter("Id", id),
                new QueryParameter("LastPurchasePrice", price)
            });
        }

        /// <summary>
        /// Moves every product linked to oldTax over to newTax in one statement. Neither Tax row is
        /// changed.
        /// </summary>
        public void ReplaceTax(Tax oldTax, Tax newTax)
        {
            Execute(REPLACE_TAX, new[] {
                new QueryParameter("OldTaxId", oldTax.Id),
                new QueryParameter("NewTaxId", newTax.Id)
            });
        }

        /// <summary>
        /// Rank sorts before name or code in the tree queries, so a lower rank moves a product
        /// ahead of unranked ties.
        /// </summary>
        public void SetProductRank(object productId, int rank)
        {
            Execute(SET_RANK, new[] {
                new QueryParameter("Id", productId),
                new QueryParameter("Rank", rank)
            });
        }

        /// <summary>
        /// Returns 0 for an empty table or when all ranks are 0. Import(IEnumerable) treats that as
        /// "keep the item's own rank".
        /// </summary>
        public int GetMaxRank()
        {
            return Get<int>(GET_MAX_RANK);
        }

        /// <summary>
        /// Sets every product's rank to 0, so the sorted queries fall back to ordering by name or
        /// code alone.
        /// </summary>
        public void ResetRank()
        {
            Execute(RESET_RANK);
        }
    }
}
