/*
 * Extension methods that insert or update a product group through a caller-supplied Connector and
 * SQLiteConnection, so the SQL runs on whatever connection state the caller has set up.
 * ParentGroupId is taken from the parent group's Id and is null for a group with no parent.
 */
using System.Data.SQLite;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Storage.Local.Data
{
    internal static class ProductGroupHelper
    {
        private static readonly string INSERT_GROUP = "INSERT INTO ProductGroup (Name, ParentGroupId, Color, Image, Rank) VALUES (:Name, :ParentGroupId, :Color, :Image, :Rank)";
        private static readonly string UPDATE_GROUP = "UPDATE ProductGroup SET Name=:Name, ParentGroupId=:ParentGroupId, Color=:Color, Image=:Image WHERE id=:Id";

        /// <summary>
        /// Sets group.Id only when a positive id comes back, so a failed insert leaves the previous
        /// Id in place. The result is based on rows affected, not on the id.
        /// </summary>
        internal static bool Insert(this ProductGroup group, Connector connector, SQLiteConnection connection)
        {
            long id = 0;

            int rowsAffected = connector.Execute(INSERT_GROUP, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("Name", group.Name),
                new SQLiteQueryParameter("ParentGroupId", group.Group?.Id),
                new SQLiteQueryParameter("Color", group.Color),
                new SQLiteQueryParameter("Image", group.Image),
                new SQLiteQueryParameter("Rank", group.Rank)},
                connection,
                out id);

            if (id > 0)
            {
                group.Id = id;
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Rank is written only by Insert, so this update leaves it unchanged. The row count from
        /// Execute is not returned to the caller.
        /// </summary>
        internal static void Update(this ProductGroup group, Connector connector, SQLiteConnection connection)
        {
            connector.Execute(UPDATE_GROUP, new SQLiteQueryParameter[] {
                new SQLiteQueryParameter("Id", group.Id),
                new SQLiteQueryParameter("Name", group.Name),
                new SQLiteQueryParameter("ParentGroupId", group.Group?.Id),
                new SQLiteQueryParameter("Color", group.Color),
                new SQLiteQueryParameter("Image", group.Image) },
                connection);
        }
    }
}
