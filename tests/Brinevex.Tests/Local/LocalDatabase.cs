using System;
using System.Data.SQLite;

namespace Brinevex.Tests.Local
{
    /// <summary>
    /// Writes rows that no service of these tests writes.
    /// </summary>
    internal static class LocalDatabase
    {
        /// <summary>Inserts a sale by the given user with one item of the given product.</summary>
        public static void InsertSale(string file, object userId, object productId)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file + "; Version=3; Foreign Keys=True;"))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO Document (Number, UserId, DocumentTypeId, WarehouseId, Date, DueDate, StockDate, Total, Discount, DiscountType, DiscountApplyRule, PaidStatus, DateCreated, DateUpdated) " +
                        "VALUES ('1', @UserId, 2, 1, @Date, @Date, @Date, 2, 0, 0, 0, 1, @Date, @Date); " +
                        "INSERT INTO DocumentItem (DocumentId, ProductId, Quantity, ExpectedQuantity, Discount, DiscountType, DiscountApplyRule, PriceBeforeTax, PriceBeforeTaxAfterDiscount, Price, PriceAfterDiscount, Total, TotalAfterDocumentDiscount, ProductCost) " +
                        "VALUES (last_insert_rowid(), @ProductId, 1, 0, 0, 0, 0, 2, 2, 2, 2, 2, 2, 1);";
                    command.Parameters.AddWithValue("@UserId", userId);
                    command.Parameters.AddWithValue("@ProductId", productId);
                    command.Parameters.AddWithValue("@Date", DateTime.Now);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
