/*
 * Exposes stock queries and updates by forwarding each call to one StockRepository held in a
 * static field, so every StockService instance shares the same repository. Most methods pass their
 * arguments straight through. The history overload and the document-only inventory-count overload
 * first derive the repository's arguments from the given objects.
 */
using System;
using System.Collections.Generic;
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Facade.Services;
using Brinevex.Pos.Stock.Networking.Data;

namespace Brinevex.Pos.Stock.Networking.Services
{
    /// <summary>
    /// Provides facade access to stock related repository.
    /// </summary>
    public class StockService : IStockService
    {
        /// <summary>
        /// Cached repository instance.
        /// </summary>
        static StockRepository stockRepository = new StockRepository();

        /// <inheritdoc/>
        public decimal GetStockQuantity(object productId, object warehouseId)
        {
            return stockRepository.GetStockQuantity(productId, warehouseId);
        }

        /// <inheritdoc/>
        public decimal GetStockQuantity(object productId, object warehouseId, DateTime date)
        {
            // This is the same lookup as the overload above, but it passes a date through for the
            // repository to evaluate the quantity against.
            return stockRepository.GetStockQuantity(productId, warehouseId, date);
        }

        /// <inheritdoc/>
        public IEnumerable<StockItem> GetStockItems(StockFilter filter)
        {
            return stockRepository.GetStockItems(filter);
        }

        /// <inheritdoc/>
        public decimal ResetStockQuantities(object productId, object warehouseId)
        {
            return stockRepository.ResetStockQuantities(productId, warehouseId);
        }

        /// <inheritdoc />
        public void ResetStockQuantities()
        {
            // This parameterless overload forwards no product or warehouse, which leaves the scope
            // entirely to the repository.
            stockRepository.ResetStockQuantities();
        }

        /// <inheritdoc/>
        public void UpdateStockQuantity(Product product, Warehouse warehouse, decimal quantity)
        {
            stockRepository.UpdateStockQuantity(product, warehouse, quantity);
        }

        /// <inheritdoc />
        public IEnumerable<StockHistoryItem> GetStockHistory(Product product, Warehouse warehouse, DateTime start, DateTime end)
        {
            // Only ids are passed on. The product must not be null because product.Id is read
            // directly, while a null warehouse falls back to id 1.
            return stockRepository.GetStockHistory(product.Id, warehouse?.Id ?? 1, start, end);
        }

        /// <inheritdoc />
        public StockHistoryItem GetLastInventoryCount(Product product, Warehouse warehouse)
        {
            return stockRepository.GetLastInventoryCount(product, warehouse);
        }

        /// <inheritdoc />
        public StockHistoryItem GetLastInventoryCount(Document document)
        {
            // The document's own StockDate is used as the date; the overload below lets the caller
            // supply a different date instead.
            return stockRepository.GetLastInventoryCount(document, document.StockDate);
        }

        /// <inheritdoc />
        public StockHistoryItem GetLastInventoryCount(Document document, DateTime newStockDate)
        {
            return stockRepository.GetLastInventoryCount(document, newStockDate);
        }

        /// <inheritdoc />
        public void FixExpectedQantity(StockHistoryItem item)
        {
            stockRepository.FixExpectedQuantity(item);
        }
    }
}
