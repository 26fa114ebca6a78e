/*
 * Stock operations per product and warehouse: the quantity now or at a given date, filtered stock
 * lists, resetting quantities for one product or for all, setting a quantity, history between two
 * dates as StockHistoryItem rows, and the last inventory count, found by product and warehouse or
 * by document.
 */
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Facade.Services
{
    public interface IStockService
    {
        decimal GetStockQuantity(object productId, object warehouseId);
        decimal GetStockQuantity(object productId, object warehouseId, DateTime date);
        IEnumerable<StockItem> GetStockItems(StockFilter filter);
        /// <summary>
        /// The single-product reset returns a decimal, while the all-products reset returns
        /// nothing.
        /// </summary>
        decimal ResetStockQuantities(object productId, object warehouseId);
        void ResetStockQuantities();
        void UpdateStockQuantity(Product product, Warehouse warehouse, decimal quantity);
        IEnumerable<StockHistoryItem> GetStockHistory(Product product, Warehouse warehouse, DateTime start, DateTime end);
        StockHistoryItem GetLastInventoryCount(Product product, Warehouse warehouse);
        StockHistoryItem GetLastInventoryCount(Document document);
        StockHistoryItem GetLastInventoryCount(Document document, DateTime newStockDate);
        void FixExpectedQantity(StockHistoryItem item);
    }
}
