/*
 * Reads and writes product groups in a ProductGroup table whose rows form a tree through
 * ParentGroupId. Single-statement work goes through the base repository's Get, GetList and Execute
 * helpers. Delete and Update instead open their own SqlConnection and transaction and hand them to
 * a Connector, so every statement they issue commits or rolls back together. Delete uses the
 * recursive GetChildGroups walk to reach all descendants, while All and GetRootGroupWithChildren
 * load every row ordered by Rank then Name and let the dictionary extractor assemble the result.
 */
using Brinevex.Common.Logging;
using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Brinevex.Networking.Data
{
    public class ProductGroupRepository : EntityRepository<ProductGroup>
    {
        static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Queries
        /// <summary>
        /// Shared column list, so the single-row and all-rows queries feed the row mapper and
        /// extractor the same columns in the same order.
        /// </summary>
        private static readonly string _SELECT_GROUPS = "SELECT Id, Name, ParentGroupId, Color, [Image], Rank FROM ProductGroup";
        private static readonly string SELECT_ALL_GROUPS = $"{_SELECT_GROUPS} ORDER BY Rank, Name";

        private static readonly string DELETE_GROUP_BY_ID = "DELETE FROM ProductGroup WHERE id=@Id";

        private static readonly string GET_CHILD_GROUP_ID = "SELECT Id FROM ProductGroup WHERE ParentGroupId=@id";

        private static readonly string GET_GROUP_BY_ID = $"{_SELECT_GROUPS} WHERE Id=@Id";

        private static readonly string UPDATE_COLOR_AND_IMAGE = "UPDATE ProductGroup SET Color=@Color, [Image]=@Image WHERE Id=@Id";

        private static readonly string GET_CHILD_GROUP_IDS = "SELECT Id FROM ProductGroup WHERE ParentGroupId = @Id";

        /// <summary>
        /// IDENT_CURRENT reports the last identity value generated for the table in any session or
        /// scope, not only by this connection.
        /// </summary>
        private static readonly string GET_LAST_PRODUCT_GROUP_ID = "SELECT IDENT_CURRENT('ProductGroup')";

        private static readonly string SET_RANK = "UPDATE ProductGroup SET Rank=@Rank WHERE Id=@Id";

        private static readonly string RESET_RANK = "UPDATE ProductGroup SET Rank=0";

        /// <summary>
        /// COALESCE turns the NULL that MAX gives on an empty table into 0.
        /// </summary>
        private static readonly string GET_MAX_RANK = "SELECT COALESCE(MAX(Rank), 0) FROM ProductGroup";

        /// <summary>
        /// Recursive CTE: the anchor takes root groups (ParentGroupId NULL) and each recursion
        /// appends " / " and the child's name, so root "Drinks" with child "Hot" yields "Drinks /
        /// Hot". Both parts cast to NVARCHAR(MAX) because SQL Server requires matching column types
        /// across the UNION ALL. The leading semicolon ends any preceding statement, as WITH
        /// demands.
        /// </summary>
        private static readonly string GET_GROUPS_PATHS = @";WITH cte(Id, Path)
                                                            AS
                                                            (
                                                                SELECT Id, CAST(Name AS NVARCHAR(MAX)) FROM ProductGroup WHERE ParentGroupId IS NULL
                                                                UNION ALL
                                                                SELECT ProductGroup.Id, CAST(CONCAT(cte.Path, ' / ', ProductGroup.Name) AS NVARCHAR(MAX)) FROM ProductGroup INNER JOIN cte ON cte.Id = ProductGroup.ParentGroupId
                                                            ) 
                                                            SELECT Id, Path FROM cte ORDER BY Path";
        #endregion Queries

        private static readonly ProductGroupRowMapper productGroupRowMapper = new ProductGroupRowMapper();
        private static readonly ProductGroupsDictionaryExtractor productGroupsDictionaryExtractor = new ProductGroupsDictionaryExtractor();

        /// <summary>
        /// Lazy depth-first walk that yields a child's descendants before the child and never
        /// yields the starting id; for 1 → 2 → 3 it yields 3, then 2. Each SELECT runs only as the
        /// caller enumerates, inside the caller's transaction.
        /// </summary>
        private IEnumerable<long> GetChildGroups(object id,  Connector connector, SqlTransaction transaction)
        {
            foreach (int childId in connector.Select<int>(GET_CHILD_GROUP_ID, QueryParameter.Single("Id", id), transaction: transaction))
            {
                foreach (long subId in GetChildGroups(childId, connector, transaction))
                {
                    yield return subId;
                }
                yield return childId;
            }
        }

        #region EntityRepository Overrides

        public override IEnumerable<ProductGroup> All()
        {
            var rootWithChildren = this.GetRootGroupWithChildren();           

            // Keeps only the root's items whose IsGroup is true.
            return rootWithChildren.Root.Items.Where(x => x.IsGroup).Cast<ProductGroup>();
        }

        public override bool Insert(ProductGroup group)
        {
            return ProductGroupHelper.Insert(group);
        }

        public override void Delete(object id)
        {
            using(var connector = new Connector())
            using (var conn = new SqlConnection(Connector.ConnectionString))
            {
                conn.Open();

                using (var tran = conn.BeginTransaction())
                { 
                    logger.Debug($"Deleting product group {id}");
                    try
                    {
                        // Only the parent row is removed here; its children still carry
                        // ParentGroupId pointing at it, so the lookup below still finds them
                        // within the same transaction.
                        connector.Execute(DELETE_GROUP_BY_ID, QueryParameter.Single("Id", id), tran);
                        logger.Debug("Product group deleted.");


                        // Because enumeration is lazy, child lookups and deletes interleave; a
                        // child's subtree is queried before the child itself is deleted, so no
                        // link is lost mid-walk.
                        foreach (long childId in GetChildGroups(id, connector, tran))
                        {
                            logger.Debug($"Deleting child product group with id {childId}.");
                            connector.Execute(DELETE_GROUP_BY_ID, QueryParameter.Single("Id", childId), tran);
                            logger.Debug("Child product group deleted.");
                        }

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        // A failing rollback is only logged, so the bare throw below still
                        // rethrows the original exception with its stack trace.
                        try
                        {
                            tran.Rollback();
                        }
                        catch(Exception e)
                        {
                            logger.Error("Error occured while trying to rollback transaction", e);                            
                        }
    
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Passing connector and transaction lets the helper's statements share one commit or
        /// rollback.
        /// </summary>
        public void Update(ProductGroup group)
        {
            using(var connector = new Connector())
            using (var conn = new SqlConnection(Connector.ConnectionString))
            {
                conn.Open();

                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        // Whatever statements the helper runs become permanent only when Commit
                        // below succeeds.
                        ProductGroupHelper.Update(group, connector, tran);

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        tran.Rollback();
                        throw;
                    }
                }
            }
        }

        public override ProductGroup GetById(object id)
        {
            return base.Get<ProductGroup>(GET_GROUP_BY_ID, QueryParameter.Single("Id", id), productGroupRowMapper);
        }
        #endregion EntityRepository Overrides

        public IEnumerable<long> GetChildGroupIds(object uid)
        {
            return base.GetList<long>(GET_CHILD_GROUP_IDS, QueryParameter.Single("Id", uid));
        }

        public void SetColorAndImage(ProductGroup item)
        {
            base.Execute(
                UPDATE_COLOR_AND_IMAGE,
                new QueryParameter("Id", item.Id),
                new ImageQueryParameter("Image", item.Image),
                new QueryParameter("Color", item.Color));
        }

        public int GetLastProductGroupId()
        {
            // IDENT_CURRENT returns a numeric value, hence the conversion to int.
            return Convert.ToInt32(base.Get<object>(GET_LAST_PRODUCT_GROUP_ID));
        }

        public ProductGroupsDictionary GetRootGroupWithChildren()
        {
            // First throws if the extractor produces no dictionary.
            return base.GetList<ProductGroupsDictionary>(SELECT_ALL_GROUPS, productGroupsDictionaryExtractor).First();
        }

        /// <summary>
        /// Sets product group's rank.
        /// </summary>
        public void SetProductGroupRank(object productGroupId, int rank)
        {
            // An id with no matching row updates nothing and raises no error.
            base.Execute(
                    SET_RANK,
                    new QueryParameter("Id", productGroupId),
                    new QueryParameter("Rank", rank));
        }

        /// <summary>
        /// Resets ranks to 0 on all product groups.
        /// </summary>
        public void ResetRank()
        {
            // Every group's rank becomes 0, so ordering in SELECT_ALL_GROUPS then falls back to
            // Name alone.
            base.Execute(RESET_RANK);
        }

        /// <summary>
        /// Gets last rank based on an existing groups.
        /// </summary>
        internal int GetMaxRank()
        {
            // Returns 0 when no groups exist, thanks to COALESCE.
            return base.Get<int>(GET_MAX_RANK);
        }

        internal IEnumerable<ItemPath> GetProductGroupsPaths()
        {
            // Results arrive sorted by path text, so each group follows its ancestors.
            return this.GetEntities<ItemPath>(GET_GROUPS_PATHS);
        }
    }
}
