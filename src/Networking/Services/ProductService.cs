/*
 * Provides product, product group and tax operations over three repositories created with the
 * service. Root-group reads load the group tree, fill it with either all products or only enabled
 * ones, and rename the root to a translated label. There are two import paths. A flat product list
 * first inserts new taxes and new groups with their parents, then hands the products to the
 * repository. A group tree first matches each product to an existing Id by code or name and reuses
 * stored taxes of equal rate. Listing products by group also walks every descendant group
 * recursively.
 */
using Brinevex.Common.Text;
using Brinevex.Data;
using Brinevex.Networking.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Import;
using Brinevex.Pos.Facade.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinevex.Networking.Services
{
    public class ProductService : IProductService
    {
        private ProductGroupRepository productGroupRepository = new ProductGroupRepository();
        private ProductRepository productRepository = new ProductRepository();
        private TaxRepository taxRepository = new TaxRepository();

        /// <summary>
        /// All four public GetRootGroup overloads route here. includeDisabledProducts chooses which
        /// repository call fills the preloaded groups with products.
        /// </summary>
        private ProductGroup GetRootGroup(bool includeDisabledProducts, ProductSort productSort)
        {
            var groups = productGroupRepository.GetRootGroupWithChildren();

            ProductGroup group = null;

            if(includeDisabledProducts)
            {
                group = productRepository.GetRootGroup(groups, productSort);
            }
            else
            {
                group = productRepository.GetRootGroupWithEnabledProducts(groups, productSort);
            }

            // The root's name is replaced by the translation of "Order.Items.Start", so the
            // repository must return a non-null group.
            group.Name = TranslationService.GetTranslation("Order.Items.Start");

            return group;
        }

        /// <summary>
        /// For each group in the flat list whose parent Id equals group.Id, adds it as a child and
        /// recurses into it, building the subtree below group. Groups without a parent are skipped
        /// by the null-conditional check. The whole list is rescanned at every node.
        /// </summary>
        private void AddGroups(ProductGroup group, IEnumerable<ProductGroup> groups)
        {
            foreach (var g in groups.Where(x => x.Group?.Id != null && x.Group.Id.Equals(group.Id)))
            {
                group.Add(g);

                AddGroups(g, groups);
            }
        }

        public ProductGroup GetRootGroup()
        {
            return GetRootGroup(true, ProductSort.None);
        }

        public ProductGroup GetRootGroup(ProductSort productSort)
        {
            return GetRootGroup(true, productSort);
        }

        public ProductGroup GetRootGroupWithEnabledProducts()
        {
            return GetRootGroup(false, ProductSort.None);
        }

        public ProductGroup GetRootGroupWithEnabledProducts(ProductSort productSort)
        {
            return GetRootGroup(false, productSort);
        }

        [Obsolete("Measurement units are not used")]
        public IEnumerable<MeasurementUnit> GetMeasurementUnits()
        {
            // Returns an empty array, so callers that iterate it see no units.
            return new MeasurementUnit[0];
        }

        public IEnumerable<Package> GetPackages()
        {
            throw new NotImplementedException();
        }

        public Tax GetTax(object id)
        {
            return taxRepository.GetById(id);
        }

        /// <summary>
        /// Walks an import tree, resolves each product's Id, counts it as created or updated, and
        /// merges its taxes into taxRates. OrderByDescending on IsGroup visits subgroups before the
        /// products at each level. A product with a code is looked up by code; with no code, or no
        /// match by code, it is looked up by name. For example, an unknown code "A1" with a name
        /// that already exists takes the Id found by name and is counted as updated.
        /// </summary>
        private void CheckExistingItemId(PosItem item, List<Tax> taxRates, ProductsImportResult result)
        {
            if(item is ProductGroup)
            {
                foreach(var i in ((ProductGroup)item).Items.OrderByDescending(x => x.IsGroup))
                {
                    CheckExistingItemId(i, taxRates, result);
                }
            }
            else
            {
                object itemId = null;
                // Every non-group item must be a Product, because product.Code is read without a
                // null check.
                Product product = item as Product;

                if(!string.IsNullOrEmpty(product.Code))
                {
                    itemId = productRepository.GetIdByCode(product.Code);
                }

                if(itemId == null) itemId = productRepository.GetIdByName(product.Name);

                // Id is overwritten even with null, so an item whose Id matches nothing by code or
                // name is counted and imported as a new product.
                item.Id = itemId;

                if (itemId == null) result.NumberOfCreatedProducts++;
                else result.NumberOfUpdatedProducts++;

                // re-check tax
                for(int i = 0; i < product.Taxes.Count; i++)
                {
                    var tax = product.Taxes[i];

                    // Taxes match by rate through RateEquals, not by Id. An unmatched tax has its
                    // Id cleared and joins taxRates, so later products with the same rate share
                    // that one instance. A matched tax is replaced by the preloaded instance that
                    // carries the stored Id. For example, two products both at a 20% rate not yet
                    // stored end up holding the same Tax object.
                    var taxMatch = taxRates.FirstOrDefault(x => x.RateEquals(tax));

                    if(taxMatch == null)
                    {
                        taxMatch = tax;
                        taxMatch.Id = null;

                        taxRates.Add(taxMatch);
                    }
                    else
                    {
                        product.Taxes[i] = taxMatch;
                    }
                }
            }
        }

        /// <summary>
        /// Recurses up through parents whose Id is null before inserting, so the topmost unsaved
        /// ancestor is inserted first and every parent is inserted before its child. Each unsaved
        /// parent takes its child's Rank. The climb stops at the root or at the first parent that
        /// already has an Id.
        /// </summary>
        private void InsertGroupAndParents(ProductGroup group)
        {
            var parentGroup = group.Group;

            if(parentGroup != null && parentGroup.Id == null)
            {
                parentGroup.Rank = group.Rank;

                InsertGroupAndParents(parentGroup);
            }

            productGroupRepository.Insert(group);
        }

        /// <summary>
        /// Taxes are inserted first, then groups, then products, so new taxes and groups are in the
        /// database before products are imported. Only taxes and groups whose Id is null are
        /// inserted here.
        /// </summary>
        public ProductsImportResult Import(IEnumerable<Product> products)
        {
            foreach(var tax in products.SelectMany(x => x.Taxes).Where(x => x.Id == null).Distinct())
            {
                taxRepository.Insert(tax);
            }

            var maxGroupRank = GetMaxProductGroupRank();

            foreach(var group in products.Where(x => x.Group != null && x.Group.Id == null).Select(x => x.Group))
            {
                // When groups already exist, each new group gets a rank one past the current
                // maximum. For example, a maximum of 5 gives every new group in this import rank
                // 6. With a maximum of 0, a group keeps the Rank it came with.
                if(maxGroupRank > 0)
                {
                    group.Rank = maxGroupRank + 1;
                }

                InsertGroupAndParents(group);
            }

            return productRepository.Import(products);
        }

        /// <summary>
        /// CheckExistingItemId must run over every item before the repository import so Ids and
        /// taxes are already resolved. The returned counts come only from that walk.
        /// </summary>
        public ProductsImportResult Import(ProductGroup group)
        {
            // preload taxes
            var taxRates = taxRepository.All().ToList();

            var result = new ProductsImportResult();

            foreach (var item in group.Items)
            {
                CheckExistingItemId(item, taxRates, result);
            }

            productRepository.Import(group);

            return result;
        }

        /// <summary>
        /// Depth-first walk of all descendant group Ids.
        /// </summary>
        private IEnumerable<long> GetChildGroupIds(object uid)
        {
            // Lazily yields each direct child Id followed by that child's descendants, in
            // pre-order. Each level issues another repository query only when enumeration reaches
            // it.
            foreach (var id in productGroupRepository.GetChildGroupIds(uid))
            {
                yield return id;

                foreach(var descendantId in GetChildGroupIds(id))
                {
                    yield return descendantId;
                }
            }
        }

        public void UpdateVisualAppearance(PosItem item)
        {
            // Any item that is not a Product is treated as a ProductGroup.
            if (item is Product)
            {
                productRepository.SetColorAndImage(item as Product);
            }
            else
            {
                productGroupRepository.SetColorAndImage(item as ProductGroup);
            }
        }

        public void SetAveragePrice(Warehouse warehouse, Product product, DateTime date, decimal price)
        {
            throw new NotImplementedException();
        }

        public void DeleteTax(Tax vatRate)
        {
            taxRepository.Delete(vatRate.Id);
        }

        public void SaveTax(Tax vatRate)
        {
            if (vatRate.Id == null)
            {
                taxRepository.Insert(vatRate);
            }
            else
            {
                taxRepository.Update(vatRate);
            }
        }

        public string GetNextCode()
        {
            return productRepository.GetNextCode();
        }

        public IEnumerable<Product> GetProducts()
        {
            return productRepository.All();
        }

        /// <summary>
        /// A group with a null Id yields every product. Otherwise the group's own products come
        /// first, then those of each descendant in GetChildGroupIds order. Because this is an
        /// iterator, no query runs until the result is enumerated.
        /// </summary>
        public IEnumerable<Product> GetProducts(ProductGroup group)
        {
            if (group.Id == null)
            {
                foreach (var p in GetProducts())
                {
                    yield return p;
                }
            }
            else
            {
                foreach (var p in productRepository.GetProductsByGroupId(group.Id))
                {
                    yield return p;
                }

                var childGroups = GetChildGroupIds(group.Id);

                foreach (var childGroup in childGroups)
                {
                    foreach (var p in productRepository.GetProductsByGroupId(childGroup))
                    {
                        yield return p;
                    }
                }
            }
        }

        public IEnumerable<ProductGroup> GetProductGroups()
        {
            return productGroupRepository.All();
        }

        public Product GetProduct(object uid)
        {
            return productRepository.GetById(uid);
        }

        public void Delete(ProductGroup productGroup)
        {
            try
            {
                // Constraint failures from the data layer are rethrown as DataViolationException
                // with the same message; any other exception propagates.
                productGroupRepository.Delete(productGroup.Id);
            }
            catch (Brinevex.Data.Exceptions.DataConstraintException ex)
            {
                throw new DataViolationException(ex.Message);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public IEnumerable<Tax> GetTaxes()
        {
            return taxRepository.All();
        }

        public void Save(Product product)
        {
            if (product.Id == null)
            {
                productRepository.Insert(product);
            }
            else
            {
                productRepository.Update(product);
            }
        }

        public void Delete(Product product)
        {
            try
            {
                // Uses the same translation as group deletion: DataConstraintException becomes
                // DataViolationException with its message.
                productRepository.Delete(product.Id);
            }
            catch (Brinevex.Data.Exceptions.DataConstraintException ex)
            {
                throw new DataViolationException(ex.Message);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Product GetProductByCode(string code)
        {
            return productRepository.GetByCode(code);
        }

        public void Save(ProductGroup productGroup)
        {
            if (productGroup.Id == null)
            {
                productGroupRepository.Insert(productGroup);
            }
            else
            {
                productGroupRepository.Update(productGroup);
            }
        }

        public ProductGroup GetProductGroup(object id)
        {
            return productGroupRepository.GetById(id);
        }

        public int GetLastProductId()
        {
            return productRepository.GetLastProductId();
        }

        public int GetLastProductGroupId()
        {
            return productGroupRepository.GetLastProductGroupId();
        }

        public object GetProductIdByCode(string code)
        {
            return productRepository.GetIdByCode(code);
        }

        public object GetProductIdByBarcode(string barcode)
        {
            return productRepository.GetIdByBarcode(barcode);
        }

        public bool HasProducts()
        {
            return productRepository.HasProducts();
        }

        public void SetProductGroup(Product product, ProductGroup productGroup)
        {
            productRepository.UpdateProductGroup(product, productGroup);
        }

        public void UpdatePricesAndMarkup(Product product)
        {
            productRepository.UpdatePricesAndMarkup(product);
        }

        public void UpdateLastPurchasePrice(object id, decimal price)
        {
            productRepository.UpdateLastPurchasePrice(id, price);
        }

        public void ReplaceTax(Tax oldTax, Tax newTax)
        {
            productRepository.ReplaceTax(oldTax, newTax);
        }

        public void SetProductRank(object productId, int rank)
        {
            productRepository.SetProductRank(productId, rank);
        }

        public void SetProductGroupRank(object productGroupId, int rank)
        {
            productGroupRepository.SetProductGroupRank(productGroupId, rank);
        }

        /// <summary>
        /// Resets product ranks, then group ranks, as two separate repository calls.
        /// </summary>
        public void ResetRank()
        {
            productRepository.ResetRank();
            productGroupRepository.ResetRank();
        }

        public int GetMaxProductRank()
        {
            return productRepository.GetMaxRank();
        }

        public int GetMaxProductGroupRank()
        {
            // Also used by the list import to rank newly inserted groups.
            return productGroupRepository.GetMaxRank();
        }

        public IEnumerable<ItemPath> GetProductGroupsPaths()
        {
            return productGroupRepository.GetProductGroupsPaths();
        }

        public IEnumerable<Product> GetFiscalPrinterProducts()
        {
            return productRepository.GetFiscalProducts();
        }

        /// <summary>
        /// These three handlers pass fiscal item changes to the repository: insert one product,
        /// delete one product, or delete all fiscal items.
        /// </summary>
        public void OnFiscalItemProgrammed(Product product)
        {
            productRepository.InsertFiscalItem(product);
        }

        public void OnFiscalItemDeleted(Product product)
        {
            productRepository.DeleteFiscalItem(product);
        }

        public void OnFiscalItemsDeleted()
        {
            productRepository.DeleteFiscalItems();
        }
    }
}
