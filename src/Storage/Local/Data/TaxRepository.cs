/*
 * Reads and writes Tax rows in the SQLite data file, creating a new Connector on DataFile for each
 * call. Reads run fixed SQL with :Id-style named parameters. Insert opens its own connection and
 * hands the work to TaxRateHelper, while Update goes through the base class's Execute.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Storage.Local.Data
{
    public class TaxRepository : DataRepository<Tax>
    {
        private static readonly string SELECT_ALL = "SELECT Id, Name, Rate, Code, IsFixed, IsTaxOnTotal, IsEnabled FROM Tax";
        /// <summary>
        /// Builds on SELECT_ALL by appending the WHERE clause, so GetById returns the same columns,
        /// in the same order, as All.
        /// </summary>
        private static readonly string SELECT_TAX_BY_ID = SELECT_ALL + " WHERE Id=:Id";

        private static readonly string UPDATE = "UPDATE Tax SET Code=:Code, Name=:Name, Rate=:Rate, IsFixed=:IsFixed, IsTaxOnTotal=:IsTaxOnTotal, IsEnabled=:IsEnabled WHERE Id=:Id";

        public override IEnumerable<Tax> All()
        {
            using (var db = new Connector(this.DataFile))
            {
                return db.Select<Tax>(SELECT_ALL, null);
            }
        }

        public override bool Insert(Tax rate)
        {
            using (var db = new Connector(this.DataFile))
            {
                using (var conn = db.GetConnection())
                {
                    conn.Open();

                    // The connection is already open when the helper runs, and it is disposed
                    // together with the Connector as soon as the helper returns. The helper's bool
                    // result is passed back unchanged.
                    return TaxRateHelper.Insert(rate, db, conn);
                }
            }
        }

        public void Update(Tax tax)
        {
            // Every stored column, including IsEnabled, is overwritten from the object, and rows
            // are matched by Id only. An Id that matches no row updates nothing.
            this.Execute(UPDATE, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("Id", tax.Id),
                new SQLiteQueryParameter("Code", tax.Code),
                new SQLiteQueryParameter("Name", tax.Name),
                new SQLiteQueryParameter("Rate", tax.Rate),
                new SQLiteQueryParameter("IsFixed", tax.IsFixed),
                new SQLiteQueryParameter("IsTaxOnTotal", tax.IsTaxOnTotal),
                new SQLiteQueryParameter("IsEnabled", tax.IsEnabled),
            });
        }

        public override Tax GetById(object id)
        {
            using (var db = new Connector(this.DataFile))
            {
                return db.SelectEntity<Tax>(SELECT_TAX_BY_ID,
                    SQLiteQueryParameter.Single("Id", id)
                );
            }
        }
    }
}
