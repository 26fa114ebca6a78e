/*
 * Serves product, product-group and tax data from the local database by delegating to three
 * repositories created for the same data file. Most members forward a single call. The service
 * itself assembles the group tree, lists products recursively across subgroups, turns SQLite
 * constraint failures into DataViolationException, and offers two import paths. Importing a flat
 * product list saves new taxes and groups before the products. Importing a group tree first
 * resolves each product against stored ones by code or name and reuses known tax rates.
 */
using Brinevex.Common.Text;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Exceptions;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Import;
using Brinevex.Pos.Facade.Services;
using Brinevex.Storage.Local.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Brinevex.Storage.Local.Services
{
    public class ProductService : LocalService, IProductService
    {
        #region Fields

        private ProductGroupRepository productGroupRepository;
        private ProductRepository productRepository;
        private TaxRepository taxRateRepository;

        #endregion Fields

        #region Constructors

        public ProductService() : base()
        {
            InitializeRepositories();
        }

        public ProductService(string dataFile) : base(dataFile)
        {
            InitializeRepositories();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Called by both constructors. InitializeRepository on the base class creates each
        /// repository, and every member below relies on these three fields being set.
        /// </summary>
        private void InitializeRepositories()
        {
            this.productGroupRepository = this.InitializeRepository<ProductGroupRepository>();
            this.productRepository = this.InitializeRepository<ProductRepository>();
            this.taxRateRepository = this.InitializeRepository<TaxRepository>();
        }

        private ProductGroup GetRootGroup(bool includeDisabledProducts, ProductSort productSort)
        {
            // Loads the group hierarchy first, then has the product repository fill in either all
            // products or only enabled ones, sorted by productSort.
            var groups = this.productGroupRepository.GetRootGroupWithChildren();

            var root = includeDisabledProducts
                ? this.productRepository.GetRootGroup(groups, productSort)
                : this.productRepository.GetRootGroupWithEnabledProducts(groups, productSort);

            // The root's stored name is overwritten with the translated text for
            // Order.Items.Start.
            root.Name = TranslationService.GetTranslation("Order.Items.Start");

            return root;
        }

        private void CheckExistingItemId(PosItem item, List<Tax> taxRates, ProductsImportResult result)
        {
            // Groups are not looked up themselves; only their children are walked. Subgroups come
            // first, since OrderByDescending on a bool puts true before false.
            if (item is ProductGroup)
            {
                foreach (var child in ((ProductGroup)item).Items.OrderByDescending(x => x.IsGroup))
                {
                    CheckExistingItemId(child, taxRates, result);
                }

                return;
            }
            object id = null;

            Product product =  item as Product;

            // Code takes precedence. The name lookup runs when the code is empty or matches no
            // stored product.
            if (!string.IsNullOrEmpty(product.Code))
            {
                id = this.productRepository.GetIdByCode(product.Code);
            }

            if (id == null)
            {
                id = this.productRepository.GetIdByName(product.Name);
            }

            // The resolved Id, or null, is written back onto the item. Null counts as a product to
            // create; anything else counts as one to update.
            item.Id =  id;

            if (id == null)
            {
                result.NumberOfCreatedProducts++;
            }
            else
            {
                result.NumberOfUpdatedProducts++;
            }

            // Taxes are matched by rate against taxRates, which grows during the walk. An unknown
            // rate gets a null Id and is added, so later products with the same rate are given
            // that same Tax instance. For example, if two imported products carry a rate not yet
            // stored, the first adds its tax and the second's tax is replaced by the first's. A
            // rate already stored is replaced by the stored Tax, which carries its Id.
            for (int i = 0; i < product.Taxes.Count; i++)
            {
                var tax = product.Taxes[i];
                var knownTax = taxRates.FirstOrDefault(x => x.RateEquals(tax));

                if (knownTax == null)
                {
                    knownTax = tax;
                    knownTax.Id = null;
                    taxRates.Add(knownTax);
                }
                else
                {
                    product.Taxes[i] = knownTax;
                }
            }
        }

        /// <summary>
        /// Walks the group tree depth first and lazily, with one repository query per group. If
        /// group 1 has children 2 and 3, and group 2 has child 4, GetChildGroupIds(1) yields 2, 4,
        /// 3.
        /// </summary>
        private IEnumerable<long> GetChildGroupIds(object uid)
        {
            foreach (long id in this.productGroupRepository.GetChildGroupIds(uid))
            {
                yield return id;

                foreach (long descendantId in GetChildGroupIds(id))
                {
                    yield return descendantId;
                }
            }
        }

        private void InsertGroupAndParents(ProductGroup group)
        {
            var parent = group.Group;

            // An unsaved parent takes the child's rank and is inserted first, recursively, so
            // ancestors are written before the groups below them. A parent that already has an Id
            // stops the climb.
            if (parent != null && parent.Id == null)
            {
                parent.Rank = group.Rank;
                this.InsertGroupAndParents(parent);
            }

            this.productGroupRepository.Insert(group);
        }

        #endregion Methods

        #region IProductService Members

        public IEnumerable<Product> GetFiscalPrinterProducts()
        {
            return this.productRepository.GetFiscalProducts();
        }

        public IEnumerable<MeasurementUnit> GetMeasurementUnits()
        {
            return this.productRepository.GetMeasurementUnits();
        }

        public IEnumerable<Package> GetPackages()
        {
            return null;
        }

        public ProductGroup GetRootGroup()
        {
            return this.GetRootGroup(true, ProductSort.None);
        }

        public ProductGroup GetRootGroup(ProductSort productSort)
        {
            return this.GetRootGroup(true, productSort);
        }

        public ProductGroup GetRootGroupWithEnabledProducts()
        {
            return this.GetRootGroup(false, ProductSort.None);
        }

        public ProductGroup GetRootGroupWithEnabledProducts(ProductSort productSort)
        {
            return this.GetRootGroup(false, productSort);
        }

        public void OnFiscalItemDeleted(Product product)
        {
            this.productRepository.DeleteFiscalItem(product);
        }

        public void OnFiscalItemProgrammed(Product product)
        {
            this.productRepository.InsertFiscalItem(product);
        }

        public void OnFiscalItemsDeleted()
        {
            this.productRepository.DeleteFiscalItems();
        }

        public void SetAveragePrice(Warehouse warehouse, Product product, DateTime date, decimal price)
        {
            // Average price on products is not used anymore.
        }

        public IEnumerable<Product> GetProducts()
        {
            return this.productRepository.All();
        }

        public IEnumerable<Product> GetProducts(ProductGroup group)
        {
            // Runs lazily when enumerated. A group without an Id yields every product. Otherwise
            // the group's own products come first, then those of each descendant group in the
            // depth-first order of GetChildGroupIds.
            if (group.Id == null)
            {
                foreach (var product in GetProducts())
                {
                    yield return product;
                }
            }
            else
            {
                foreach (var product in this.productRepository.GetProductsByGroupId(group.Id))
                {
                    yield return product;
                }

                foreach (var childGroupId in GetChildGroupIds(group.Id))
                {
                    foreach (var product in this.productRepository.GetProductsByGroupId(childGroupId))
                    {
                        yield return product;
                    }
                }
            }
        }

        public IEnumerable<ProductGroup> GetProductGroups()
        {
            return this.productGroupRepository.All();
        }

        public Product GetProduct(object uid)
        {
            return this.productRepository.GetById(uid);
        }

        public Product GetProductByCode(string code)
        {
            return this.productRepository.GetByCode(code);
        }

        public IEnumerable<Tax> GetTaxes()
        {
            return this.taxRateRepository.All();
        }

        public override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this.productGroupRepository.Dispose();
            this.productRepository.Dispose();
            this.taxRateRepository.Dispose();
        }

        public void Save(Product product)
        {
            // A null Id marks a new product to insert; any other Id updates the stored row.
            // SaveTax and Save for groups follow the same rule.
            if (product.Id == null)
            {
                this.productRepository.Insert(product);
            }
            else
            {
                this.productRepository.Update(product);
            }
        }

        public void Delete(Product product)
        {
            try
            {
                // A SQLite constraint error reaches callers as DataViolationException; other
                // exceptions propagate. Delete for groups follows the same pattern.
                this.productRepository.Delete(product.Id);
            }
            catch (SQLiteException ex)
            {
                // Handle foreigin key constraint failures 
                if (ex.ErrorCode == (int)SQLiteErrorCode.Constraint)
                {
                    throw new DataViolationException();
                }

                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetNextCode()
        {
            return this.productRepository.GetNextCode();
        }

        public void Delete(ProductGroup productGroup)
        {
            try
            {
                this.productGroupRepository.Delete(productGroup.Id);
            }
            catch (SQLiteException ex)
            {
                // Handle foreigin key constraint failures 
                if (ex.ErrorCode == (int)SQLiteErrorCode.Constraint)
                {
                    throw new DataViolationException();
                }

                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void Save(ProductGroup group)
        {
            if (group.Id == null)
            {
                this.productGroupRepository.Insert(group);
            }
            else
            {
                this.productGroupRepository.Update(group);
            }
        }

        public void DeleteTax(Tax tax)
        {
            this.taxRateRepository.Delete(tax.Id);
        }

        public void SaveTax(Tax tax)
        {
            if (tax.Id == null)
            {
                this.taxRateRepository.Insert(tax);
            }
            else
            {
                this.taxRateRepository.Update(tax);
            }
        }

        public Tax GetTax(object id)
        {
            return this.taxRateRepository.GetById(id);
        }

        public ProductsImportResult Import(IEnumerable<Product> products)
        {
            // Save new taxes first
            foreach (var tax in products.SelectMany(x => x.Taxes).Where(x => x.Id == null).Distinct())
            {
                // Distinct uses Tax equality, so an unsaved Tax object shared by several products
                // is inserted once. This runs before the product import below.
                taxRateRepository.Insert(tax);
            }

            // New groups are placed after the existing ones: with a highest stored rank of 7, each
            // new product group gets rank 8. When no rank above 0 exists, the groups keep the
            // ranks they already carry.
            int rankingOffset = GetMaxProductGroupRank();

            foreach (var group in products.Where(x => x.Group != null && x.Group.Id == null).Select(x => x.Group))
            {
                if (rankingOffset > 0)
                {
                    group.Rank = rankingOffset + 1;
                }

                // Ancestors not yet saved are inserted as well, taking this group's rank.
                InsertGroupAndParents(group);
            }

            return this.productRepository.Import(products);
        }

        public ProductsImportResult Import(ProductGroup group)
        {
            // All stored taxes are loaded once and shared across the walk, so new rates met during
            // it are matched too.
            var taxes = this.taxRateRepository.All().ToList();
            var result = new ProductsImportResult();

            foreach (var child in group.Items)
            {
                CheckExistingItemId(child, taxes, result);
            }

            // The returned counts come from the CheckExistingItemId walk above, not from this
            // call.
            this.productRepository.Import(group);

            return result;
        }

        public ProductGroup GetProductGroup(object id)
        {
            return this.productGroupRepository.GetById(id);
        }

        public object GetProductIdByCode(string code)
        {
            return this.productRepository.GetIdByCode(code);
        }

        public object GetProductIdByBarcode(string barcode)
        {
            return this.productRepository.GetIdByBarcode(barcode);
        }

        public int GetLastProductId()
        {
            return this.productRepository.GetLastProductId();
        }

        public int GetLastProductGroupId()
        {
            return this.productGroupRepository.GetLastProductGroupId();
        }

        public bool HasProducts()
        {
            return this.productRepository.HasProducts();
        }

        public void SetProductGroup(Product product, ProductGroup productGroup)
        {
            this.productRepository.UpdateProductGroup(product, productGroup);
        }

        public void UpdateVisualAppearance(PosItem item)
        {
            // Any item that is not a Product is cast to ProductGroup.
            if (item is Product)
            {
                this.productRepository.SetColorAndImage((Product)item);
            }
            else
            {
                this.productGroupRepository.SetColorAndImage((ProductGroup)item);
            }
        }

        public void UpdatePricesAndMarkup(Product product)
        {
            this.productRepository.UpdatePricesAndMarkup(product);
        }

        public void ReplaceTax(Tax oldTax, Tax newTax)
        {
            try
            {
                this.productRepository.ReplaceTax(oldTax, newTax);
            }
            catch (SQLiteException ex)
            {
                // Here a constraint error means the replacement would leave a product with the
                // same tax twice, which the DataViolationException message reports.
                if (ex.ErrorCode == (int)SQLiteErrorCode.Constraint)
                {
                    throw new DataViolationException("Cannot set duplicate taxes on product.");
                }

                throw ex;
            }
            catch
            {
                throw;
            }
        }

        public void UpdateLastPurchasePrice(object id, decimal price)
        {
            this.productRepository.UpdateLastPurchasePrice(id, price);
        }

        public void SetProductRank(object productId, int rank)
        {
            this.productRepository.SetProductRank(productId, rank);
        }

        public void SetProductGroupRank(object productGroupId, int rank)
        {
            // Group ranks are set through the product repository, not the group repository.
            this.productRepository.SetProductGroupRank(productGroupId, rank);
        }

        public int GetMaxProductRank()
        {
            return this.productRepository.GetMaxRank();
        }

        public int GetMaxProductGroupRank()
        {
            return this.productGroupRepository.GetMaxRank();
        }

        public void ResetRank()
        {
            this.productRepository.ResetRank();
            this.productGroupRepository.ResetRank();
        }

        public IEnumerable<ItemPath> GetProductGroupsPaths()
        {
            return this.productGroupRepository.GetProductGroupsPaths();
        }

        #endregion IProductService Members
    }
}
