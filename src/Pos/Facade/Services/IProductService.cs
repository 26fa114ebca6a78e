/*
 * Product catalogue operations: the product tree reached from its root group, either sorted or
 * limited to enabled products; products, groups, taxes, measurement units and packages; import,
 * codes and ids; ranks, prices and markup; and the products kept in step with a fiscal printer.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Models.Import;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface IProductService
    {
        ProductGroup GetRootGroup();
        ProductGroup GetRootGroup(ProductSort productSort);
        ProductGroup GetRootGroupWithEnabledProducts();
        ProductGroup GetRootGroupWithEnabledProducts(ProductSort productSort);
        IEnumerable<MeasurementUnit> GetMeasurementUnits();
        IEnumerable<Package> GetPackages();
        Tax GetTax(object id);
        ProductsImportResult Import(IEnumerable<Product> products);
        /// <summary>
        /// Import accepts either a flat list of products or a whole group tree, and both return a
        /// ProductsImportResult.
        /// </summary>
        ProductsImportResult Import(ProductGroup group);
        void UpdateVisualAppearance(PosItem item);
        void SetAveragePrice(Warehouse warehouse, Product product, DateTime date, decimal price);
        void DeleteTax(Tax tax);
        void SaveTax(Tax tax);
        string GetNextCode();
        IEnumerable<Product> GetProducts();
        IEnumerable<Product> GetProducts(ProductGroup group);
        IEnumerable<ProductGroup> GetProductGroups();
        Product GetProduct(object uid);
        void Delete(ProductGroup productGroup);
        IEnumerable<Tax> GetTaxes();
        void Save(Product product);
        void Delete(Product product);
        Product GetProductByCode(string code);
        void Save(ProductGroup productGroup);
        ProductGroup GetProductGroup(object id);
        int GetLastProductId();
        int GetLastProductGroupId();
        /// <summary>
        /// These return only the id for a code or a barcode, not the whole product.
        /// </summary>
        object GetProductIdByCode(string code);
        object GetProductIdByBarcode(string barcode);
        bool HasProducts();
        void SetProductGroup(Product product, ProductGroup productGroup);
        void UpdatePricesAndMarkup(Product product);
        void UpdateLastPurchasePrice(object id, decimal price);
        /// <summary>
        /// Takes the tax to swap out first and the tax to put in its place second.
        /// </summary>
        void ReplaceTax(Tax oldTax, Tax newTax);
        /// <summary>
        /// Ranks are set separately for products and for groups, by id; each kind has its own max
        /// getter.
        /// </summary>
        void SetProductRank(object productId, int rank);
        void SetProductGroupRank(object productGroupId, int rank);
        void ResetRank();
        int GetMaxProductRank();
        int GetMaxProductGroupRank();
        IEnumerable<ItemPath> GetProductGroupsPaths();
        /// <summary>
        /// The fiscal-printer hooks take the product when one item is programmed or deleted, and
        /// nothing when all items are deleted.
        /// </summary>
        IEnumerable<Product> GetFiscalPrinterProducts();
        void OnFiscalItemProgrammed(Product product);
        void OnFiscalItemDeleted(Product product);
        void OnFiscalItemsDeleted();
    }
}
