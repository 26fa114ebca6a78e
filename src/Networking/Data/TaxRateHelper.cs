/*
 * Inserts a Tax row within the caller's Connector and transaction and copies the new identity from
 * OUTPUT INSERTED.[Id] onto the model.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data.SqlClient;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Tax rate helper.
    /// </summary>
    internal static class TaxRateHelper
    {
        #region Queries
        private readonly static string INSERT = @"INSERT INTO Tax (Code, Name, Rate, IsFixed, IsTaxOnTotal, IsEnabled) OUTPUT INSERTED.[Id] VALUES (@Code, @Name, @Rate, @IsFixed, @IsTaxOnTotal, @IsEnabled)";

        #endregion
        internal static bool Insert(this Tax rate, Connector connector, SqlTransaction transaction)
        {
            int id = connector.SelectValue<int>(INSERT, new[]
            {
                new QueryParameter("Code", rate.Code),
                new QueryParameter("Name", rate.Name),
                new QueryParameter("Rate", rate.Rate),
                new QueryParameter("IsFixed", rate.IsFixed),
                new QueryParameter("IsTaxOnTotal", rate.IsTaxOnTotal),
                new QueryParameter("IsEnabled", rate.IsEnabled)
            }, transaction: transaction);

            // The Id is set from whatever came back, so a result of 0 is written to rate.Id before
            // the method returns false.
            rate.Id = id;

            return id > 0;
        }
    }
}
