/*
 * Inserts and updates ProductGroup rows, building parameters from the group model and sending the
 * Image through ImageQueryParameter. One Insert joins the caller's Connector and transaction; the
 * other opens its own Connector and runs without a transaction. Both read the new key from OUTPUT
 * INSERTED.[Id] and write it to group.Id only when it is positive.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Data.SqlClient;

namespace Brinevex.Networking.Data
{
    /// <summary>
    /// Product group.
    /// </summary>
    internal static class ProductGroupHelper
    {
        #region Queries        
        private static readonly string INSERT_GROUP = @"INSERT INTO ProductGroup (Name, ParentGroupId, Color, [Image], Rank) OUTPUT INSERTED.[Id] VALUES (@Name, @ParentGroupId, @Color, @Image, @Rank)";

        private static readonly string UPDATE_GROUP = @"UPDATE ProductGroup SET Name=@Name, ParentGroupId=@ParentGroupId, Color=@Color, [Image]=@Image WHERE id=@Id";
        #endregion
        /// <summary>
        /// ParentGroupId is null for a group with no parent Group.
        /// </summary>
        private static QueryParameter[] GetGroupParams(ProductGroup group)
        {
            return new QueryParameter[]
            {
                new QueryParameter("Name", group.Name),
                new QueryParameter("ParentGroupId", group.Group?.Id),
                new QueryParameter("Color", group.Color),
                new ImageQueryParameter("Image", group.Image),
                new QueryParameter("Rank", group.Rank)
            };
        }

        internal static bool Insert(this ProductGroup group, Connector connector, SqlTransaction transaction)
        {
            int groupId = connector.SelectValue<int>(INSERT_GROUP, GetGroupParams(group), transaction: transaction);

            if (groupId > 0)
            {
                group.Id = groupId;
            }

            return groupId > 0;
        }

        internal static bool Insert(this ProductGroup group)
        {
            using (Connector connector = new Connector())
            {
                // Runs outside any transaction, so this insert is not tied to other writes.
                int groupId = connector.SelectValue<int>(INSERT_GROUP, GetGroupParams(group));

                if (groupId > 0)
                {
                    group.Id = groupId;
                }

                return groupId > 0;
            }
        }

        /// <summary>
        /// Rank is not part of UPDATE_GROUP, so an existing group keeps its stored rank.
        /// </summary>
        internal static void Update(this ProductGroup group, Connector connector, SqlTransaction transaction)
        {
            connector.Execute(UPDATE_GROUP, new QueryParameter[]
            {
                new QueryParameter("Id", group.Id),
                new QueryParameter("Name", group.Name),
                new QueryParameter("ParentGroupId", group.Group?.Id),
                new QueryParameter("Color", group.Color),
                new ImageQueryParameter("Image", group.Image)
            }
            , transaction: transaction);
        }
    }
}
