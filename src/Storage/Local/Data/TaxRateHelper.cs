/*
 * Inserts a tax rate through a caller-supplied Connector and connection, then copies the id
 * written out by Execute onto the Tax.
 */
using System.Data.SQLite;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data
{
    internal static class TaxRateHelper
    {
        private static readonly string INSERT = "INSERT INTO Tax (Code, Name, Rate, IsFixed, IsTaxOnTotal, IsEnabled) VALUES (:Code, :Name, :Rate, :IsFixed, :IsTaxOnTotal, :IsEnabled)";

        /// <summary>
        /// Success is judged by the id, not the row count. tax.Id is overwritten even when the id
        /// is 0, and the result is true only for a positive id.
        /// </summary>
        internal static bool Insert(this Tax tax, Connector connector, SQLiteConnection connection)
        {
            long id = 0;

            connector.Execute(INSERT,
                new SQLiteQueryParameter[] {
                    new SQLiteQueryParameter("Code", tax.Code),
                    new SQLiteQueryParameter("Name", tax.Name),
                    new SQLiteQueryParameter("Rate", tax.Rate),
                    new SQLiteQueryParameter("IsFixed", tax.IsFixed),
                    new SQLiteQueryParameter("IsTaxOnTotal", tax.IsTaxOnTotal),
                    new SQLiteQueryParameter("IsEnabled", tax.IsEnabled)
                }, connection, out id);

            tax.Id = id;

            return id > 0;
        }

    }
}
