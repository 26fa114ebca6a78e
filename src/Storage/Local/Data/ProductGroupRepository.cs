/*
 * Reads and writes product groups in a local SQLite table whose rows form a tree through
 * ParentGroupId. Insert, Update, Delete and the path query each open their own Connector and
 * connection for the call. The other members go through the inherited Get, GetList and Execute
 * helpers. Delete removes a group and every descendant found by GetChildGroups inside one
 * transaction. All and GetRootGroupWithChildren build the tree in memory from the rank-ordered
 * select.
 */
using Brinevex.Common.Logging;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
namespace Brinevex.Storage.Local.Data
{
    public class ProductGroupRepository : DataRepository<ProductGroup>
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string _SELECT_GROUPS = "SELECT Id, Name, ParentGroupId, Color, Image, Rank FROM ProductGroup";

        /// <summary>
        /// Sorts by Rank first; groups with equal Rank, such as after ResetRank, fall back to
        /// alphabetical Name order.
        /// </summary>
        private static readonly string SELECT_ALL_GROUPS = _SELECT_GROUPS + " ORDER BY Rank, Name";

        private static readonly string DELETE_GROUP_BY_ID = "DELETE FROM ProductGroup WHERE id=:Id";

        private static readonly string GET_CHILD_GROUP_ID = "SELECT Id FROM ProductGroup WHERE ParentGroupId=:id";

        private static readonly string GET_GROUP_BY_ID = _SELECT_GROUPS + " WHERE Id=:Id";

        private static readonly string UPDATE_COLOR_AND_IMAGE = "UPDATE ProductGroup SET Color=:Color, Image=:Image WHERE Id=:Id";

        private static readonly string GET_CHILD_GROUP_IDS = "SELECT Id FROM ProductGroup WHERE ParentGroupId = :Id";

        private static readonly string PRODUCT_GROUP_EXISTS = "SELECT EXISTS(SELECT 1 FROM ProductGroup WHERE Id = :Id)";

        private static readonly string RESET_RANK = "UPDATE ProductGroup SET Rank=0";

        private static readonly string GET_MAX_RANK = "SELECT MAX(Rank) FROM ProductGroup";

        /// <summary>
        /// sqlite_sequence holds the last value handed out by an AUTOINCREMENT key, so this is the
        /// highest id ever assigned, not the number of rows.
        /// </summary>
        private static readonly string GET_LAST_PRODUCT_GROUP_ID = "select seq from sqlite_sequence where name='ProductGroup'";

        /// <summary>
        /// Roots (ParentGroupId IS NULL) start their path with their own name, and each child
        /// appends " / " and its name. For example, root "Drinks" with child "Hot" yields "Drinks /
        /// Hot". Rows whose parent chain never reaches a root never appear.
        /// </summary>
        private static readonly string GET_GROUPS_PATHS = @"WITH RECURSIVE cte(Id, Path) AS 
                                                            ( 
                                                                SELECT Id, Name FROM ProductGroup WHERE ParentGroupId IS NULL
                                                                UNION ALL
                                                                SELECT G.Id, cte.Path || ' / ' || G.Name FROM ProductGroup G INNER JOIN cte ON cte.Id = G.ParentGroupId
                                                            ) SELECT Id, Path FROM cte ORDER BY Path";

        private static readonly ProductGroupRowMapper productGroupRowMapper
                = new ProductGroupRowMapper();

        private static readonly ProductGroupsDictionaryExtractor productGroupsDictionaryExtractor
                    = new ProductGroupsDictionaryExtractor();

        /// <summary>
        /// Walks the subtree depth-first and yields each descendant before its parent. For example,
        /// if 1 has child 2 and 2 has child 3, then GetChildGroups(1) yields 3, then 2. The walk is
        /// lazy: each level's query runs only as the caller iterates.
        /// </summary>
        private IEnumerable<long> GetChildGroups(object id)
        {
            foreach (var childId in GetList<long>(GET_CHILD_GROUP_ID, SQLiteQueryParameter.Single("Id", id)))
            {
                foreach (var descendantId in GetChildGroups(childId))
                {
                    yield return descendantId;
                }
                yield return childId;
            }
        }

        public override IEnumerable<ProductGroup> All()
        {
            // Takes the in-memory tree and keeps only the entries that are groups, cast back to
            // ProductGroup.
            return this.GetRootGroupWithChildren().Root.Items.Where(x => x.IsGroup).Cast<ProductGroup>();
        }

        public override bool Insert(ProductGroup group)
        {
            using (var connector = new Connector(this.DataFile))
            using (var conn = connector.GetConnection())
            {
                conn.Open();
                
                return ProductGroupHelper.Insert(group, connector, conn);
            }
        }

        public override void Delete(object id)
        {
            using (var connector = new Connector(this.DataFile))
            using (var conn = connector.GetConnection())
            {
                conn.Open();
                
                using (var trans = conn.BeginTransaction())
                {
                    logger.Debug(string.Format("Deleting product group {0}", id));

                    try
                    {
                        connector.Execute(DELETE_GROUP_BY_ID, SQLiteQueryParameter.Single("Id", id), conn);

                        logger.Debug("Product group deleted.");

                        // Enumerating this sequence in the loop below is what runs the child
                        // queries, while the transaction is still open.
                        var childIds = GetChildGroups(id);

                        foreach (var childId in childIds)
                        {
                            logger.Debug(string.Format("Deleting child product group with id {0}.", childId));
                            connector.Execute(DELETE_GROUP_BY_ID, SQLiteQueryParameter.Single("Id", childId), conn);
                            logger.Debug("Child product group deleted.");
                        }

                        // The parent and all descendants commit together, so a failure part-way
                        // leaves none of them deleted.
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);

                        // A rollback failure is only logged, so the original exception is still
                        // the one rethrown below.
                        try
                        {
                            trans.Rollback();
                        }
                        catch (Exception e2)
                        {
                            logger.Error("Error occured while trying to rollback transaction", e2);
                        }

                        throw;
                    }
                }
            }
        }

        public void Update(ProductGroup group)
        {
            using (var connector = new Connector(this.DataFile))
            using (var conn = connector.GetConnection())
            {
                conn.Open();

                ProductGroupHelper.Update(group, connector, conn);
            }
        }

        public override ProductGroup GetById(object id)
        {
            return Get(GET_GROUP_BY_ID, SQLiteQueryParameter.Single("Id", id), productGroupRowMapper);
        }

        public IEnumerable<long> GetChildGroupIds(object uid)
        {
            return GetList<long>(GET_CHILD_GROUP_IDS, SQLiteQueryParameter.Single("Id", uid));
        }

        public void SetColorAndImage(ProductGroup item)
        {
            // Changes only Color and Image for the row matching item.Id; other columns stay as
            // they are, and an unknown Id changes nothing.
            Execute(
                UPDATE_COLOR_AND_IMAGE,
                new[]
                {
                    new SQLiteQueryParameter("Id", item.Id),
                    new SQLiteQueryParameter("Color", item.Color),
                    new SQLiteQueryParameter("Image", item.Image),
                });
        }

        public bool Exists(object id)
        {
            // EXISTS evaluates to 0 or 1, so this is true only when a row with that Id is present.
            return Get<long>(PRODUCT_GROUP_EXISTS, SQLiteQueryParameter.Single("Id", id)) > 0;
        }

        public int GetLastProductGroupId()
        {
            // Convert.ToInt32 throws OverflowException if the stored sequence value exceeds int
            // range.
            return Convert.ToInt32(Get<long>(GET_LAST_PRODUCT_GROUP_ID));
        }

        public ProductGroupsDictionary GetRootGroupWithChildren()
        {
            // First() throws InvalidOperationException if the extractor produces no dictionary.
            return GetList(SELECT_ALL_GROUPS, productGroupsDictionaryExtractor).First();
        }

        public int GetMaxRank()
        {
            // MAX(Rank) is SQL NULL when the table is empty, so the value is read as object and
            // handed to Convert.ToInt32.
            return Convert.ToInt32(Get<object>(GET_MAX_RANK));
        }

        public void ResetRank()
        {
            // Sets Rank to 0 on every row, so ordering in SELECT_ALL_GROUPS then depends on Name
            // alone.
            Execute(RESET_RANK);
        }

        internal IEnumerable<ItemPath> GetProductGroupsPaths()
        {
            using (var connector = new Connector(this.DataFile))
            {
                return connector.Select<ItemPath>(GET_GROUPS_PATHS, null);
            }
        }
    }
}
