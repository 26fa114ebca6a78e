/*
 * Reads and writes Tax rows through the EntityRepository base class. Selects and updates go
 * through its GetEntities, GetEntity and Execute helpers with named parameters, while Insert opens
 * its own connection and transaction and hands the work to TaxRateHelper.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Brinevex.Networking.Data
{
    public class TaxRepository : EntityRepository<Tax>
    {
        /// <summary>
        /// The select list order is Id, Name, Rate, Code, IsFixed, IsTaxOnTotal, IsEnabled;
        /// whatever maps these rows must follow it.
        /// </summary>
        private static readonly string SELECT = "SELECT Id, Name, Rate, Code, IsFixed, IsTaxOnTotal, IsEnabled FROM Tax";
        /// <summary>
        /// Built from the plain select, so the lookup by id returns the same columns as All.
        /// </summary>
        private static readonly string SELECT_VAT_RATE_BY_ID = SELECT + " WHERE Id=@Id";
        private static readonly string UPDATE = "UPDATE Tax SET Code=@Code, Name=@Name, Rate=@Rate, IsFixed=@IsFixed, IsTaxOnTotal=@IsTaxOnTotal, IsEnabled=@IsEnabled WHERE Id=@Id";


        public override IEnumerable<Tax> All()
        {
            return GetEntities<Tax>(TaxRepository.SELECT);
        }

        public override bool Insert(Tax tax)
        {
            // A Connector and a separate SqlConnection are both created; the transaction belongs
            // to the SqlConnection and is passed along with the Connector to TaxRateHelper.
            using (var connector = new Connector())
            using (var conn = new SqlConnection(Connector.ConnectionString))
            {
                conn.Open();

                using (var transaction = conn.BeginTransaction())
                {
                    var result = TaxRateHelper.Insert(tax, connector, transaction);

                    // Commit runs whatever bool the helper returns, but only if it does not throw;
                    // an exception skips the commit and disposing the transaction rolls the work
                    // back.
                    transaction.Commit();

                    return result;
                }
            }
        }

        public void Update(Tax rate)
        {
            // Every column except Id is overwritten from the object, so a property left unset on
            // it replaces the stored value.
            Execute(TaxRepository.UPDATE,
                new QueryParameter("Id", rate.Id),
                new QueryParameter("Code", rate.Code),
                new QueryParameter("Name", rate.Name),
                new QueryParameter("Rate", rate.Rate),
                new QueryParameter("IsFixed", rate.IsFixed),
                new QueryParameter("IsTaxOnTotal", rate.IsTaxOnTotal),
                new QueryParameter("IsEnabled", rate.IsEnabled)
            );
        }

        public override Tax GetById(object id)
        {
            return GetEntity<Tax>(TaxRepository.SELECT_VAT_RATE_BY_ID, QueryParameter.Single("Id", id));
        }
    }
}
