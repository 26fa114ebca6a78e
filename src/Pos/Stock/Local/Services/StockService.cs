/*
 * Exposes the local stock operations through the service interface by passing each call straight
 * to one StockRepository. Both constructors create the repository after the base constructor has
 * run; the second one first passes the given data file to the base. Every method relies on that
 * repository being set.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Pos.Stock.Local.Data;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Stock.Local.Services
{
    public class StockService : Storage.Local.Services.LocalService, IStockService
    {
        private StockRepository stockRepository;

        public StockService()
        {
            this.InitializeRepositories();
        }

        public StockService(string dataFile) : base(dataFile)
        {
            this.InitializeRepositories();
        }

        private void InitializeRepositories()
        {
            stockRepository = this.InitializeRepository<StockRepository>();
        }

        public decimal GetStockQuantity(object productId, object warehouseId)
        {
            return stockRepository.GetStockQuantity(productId, warehouseId);
        }

        public decimal GetStockQuantity(object productId, object warehouseId, DateTime date)
        {
            return stockRepository.GetStockQuantity(productId, warehouseId, date);
        }

        public IEnumerable<StockItem> GetStockItems(StockFilter filter)
        {
            return stockRepository.GetStockItems(filter);
        }

        /// <summary>
        /// Recomputes one pair from its documents and returns the new balance.
        /// </summary>
        public decimal ResetStockQuantities(object productId, object warehouseId)
        {
            return stockRepository.ResetStockQuantities(productId, warehouseId);
        }

        /// <summary>
        /// Clears and rebuilds stock for every product and warehouse.
        /// </summary>
        public void ResetStockQuantities()
        {
            stockRepository.ResetStockQuantities();
        }

        /// <summary>
        /// quantity is a delta added to the stored balance, not a new total.
        /// </summary>
        public void UpdateStockQuantity(Product product, Warehouse warehouse, decimal quantity)
        {
            stockRepository.UpdateStockQuantity(product, warehouse, quantity);
        }

        public IEnumerable<StockHistoryItem> GetStockHistory(Product product, Warehouse warehouse, DateTime start, DateTime end)
        {
            // A null warehouse falls back to id 1. Only ids reach the repository, and product
            // itself must not be null.
            return stockRepository.GetStockHistory(product.Id, warehouse?.Id ?? 1, start, end);
        }

        public StockHistoryItem GetLastInventoryCount(Product product, Warehouse warehouse)
        {
            return stockRepository.GetLastInventoryCount(product, warehouse);
        }

        public StockHistoryItem GetLastInventoryCount(Document document)
        {
            // Looks for the first count after the document's own stock date.
            return stockRepository.GetLastInventoryCount(document, document.StockDate);
        }

        public StockHistoryItem GetLastInventoryCount(Document document, DateTime newStockDate)
        {
            // Same lookup, with a caller-chosen date in place of the document's stock date.
            return stockRepository.GetLastInventoryCount(document, newStockDate);
        }

        public void FixExpectedQantity(StockHistoryItem item)
        {
            // Overwrites the item's expected quantity, then recomputes the stored balance for its
            // product and warehouse.
            stockRepository.FixExpectedQuantity(item);
        }
    }
}
