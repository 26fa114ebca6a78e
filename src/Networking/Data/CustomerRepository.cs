/*
 * Reads and writes customer rows in the Customer table together with each customer's
 * CustomerDiscount and LoyaltyCard rows, using SQL strings built from one shared SELECT column
 * list and rows turned into models by two shared row mappers. Reads go through the base
 * repository's Get and GetList helpers. Insert, Update and Import each open their own
 * SqlConnection and transaction and pass that transaction to every Connector call. Insert and
 * Update first write the customer row, then replace its discounts and loyalty cards by deleting
 * and reinserting them, so the customer Id must be known before those two helpers run. On any
 * exception the transaction is rolled back, the error is logged and it is rethrown.
 */
using Brinevex.Common.Helpers;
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
    /// <summary>
	/// Customer repository.
	/// </summary>
	public class CustomerRepository : EntityRepository<Pos.Core.Models.Customer>
    {
        /// <summary>
        /// One logger for the whole class, named after the declaring type found by reflection.
        /// </summary>
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #region Queries
        /// <summary>
        /// Shared column list for every customer read; CustomerRowMapper reads these columns by
        /// position, so adding, removing or reordering a column here changes what the mapper sees.
        /// The LEFT JOIN keeps customers with no CountryId, whose country columns come back as
        /// NULL.
        /// </summary>
        private static string _SELECT_COLUMNS = @"  SELECT  C.Id,
                                                            C.Code,
                                                            C.Name,
                                                            C.TaxNumber,
                                                            C.StreetName,
                                                            C.AdditionalStreetName,
                                                            C.BuildingNumber,
                                                            C.PlotIdentification,
                                                            C.CitySubdivisionName,
                                                            C.PostalCode,
                                                            C.City,
                                                            C.CountrySubentity,
                                                            CN.Id, 
                                                            CN.Code,
                                                            CN.Name,
                                                            C.Email,
                                                            C.PhoneNumber,
                                                            C.IsEnabled,
                                                            C.IsCustomer,
                                                            C.IsSupplier,
                                                            C.DueDatePeriod, 
                                                            C.IsTaxExempt, 
                                                            C.DateCreated,
                                                            C.DateUpdated
                                                    FROM    Customer AS C LEFT JOIN Country CN ON CN.Id = C.CountryId ";

        private readonly static string GET_ALL_CUSTOMERS = _SELECT_COLUMNS + " ORDER BY C.Name";

        private readonly static string GET_ALL_ENABLED_CUSTOMERS_BY_CUSTOMER_AND_SUPPLIER_FLAG = _SELECT_COLUMNS + " WHERE C.IsEnabled=1 AND ((@IsCustomer=1 AND C.IsCustomer=@IsCustomer) OR (@IsSupplier =1 AND C.IsSupplier=@IsSupplier)) ORDER BY C.Name";

        /// <summary>
        /// Matches by primary key, so at most one row.
        /// </summary>
        private readonly static string GET_CUSTOMER_BY_ID = _SELECT_COLUMNS + " WHERE C.Id=@id";

        private readonly static string INSERT_CUSTOMER = @"INSERT INTO [Customer]
                                                                           ([Code]
                                                                           ,[Name]
                                                                           ,[TaxNumber]
                                                                           ,[PostalCode]
                                                                           ,[City]
                                                                           ,[CountryId]
                                                                           ,[Email]
                                                                           ,[PhoneNumber]
                                                                           ,[IsEnabled]
                                                                           ,[IsCustomer]
                                                                           ,[IsSupplier]
                                                                           ,[DueDatePeriod]
                                                                           ,[DateCreated]
                                                                           ,[DateUpdated]
                                                                           ,[StreetName]
                                                                           ,[AdditionalStreetName]
                                                                           ,[BuildingNumber]
                                                                           ,[PlotIdentification]
                                                                           ,[CitySubdivisionName]
                                                                           ,[CountrySubentity]
                                                                           ,[IsTaxExempt])
                                                                     OUTPUT INSERTED.[Id] 
                                                                     VALUES
                                                                           (@Code
                                                                           ,@Name
                                                                           ,@TaxNumber
                                                                           ,@PostalCode
                                                                           ,@City
                                                                           ,@CountryId
                                                                           ,@Email
                                                                           ,@PhoneNumber
                                                                           ,@IsEnabled
                                                                           ,@IsCustomer
                                                                           ,@IsSupplier
                                                                           ,@DueDatePeriod
                                                                           ,@CurrentDate
                                                                           ,@CurrentDate
                                                                           ,@StreetName
                                                                           ,@AdditionalStreetName
                                                                           ,@BuildingNumber
                                                                           ,@PlotIdentification
                                                                           ,@CitySubdivisionName
                                                                           ,@CountrySubentity
                                                                           ,@IsTaxExempt)";

        private readonly static string UPDATE_CUSTOMER = @"UPDATE [Customer]
                                                           SET [Code] = @Code
                                                              ,[Name] = @Name
                                                              ,[TaxNumber] = @TaxNumber
                                                              ,[PostalCode] = @PostalCode
                                                              ,[City] = @City
                                                              ,[CountryId] = @CountryId
                                                              ,[Email] = @Email
                                                              ,[PhoneNumber] = @PhoneNumber
                                                              ,[IsEnabled] = @IsEnabled
                                                              ,[IsCustomer] = @IsCustomer
                                                              ,[IsSupplier] = @IsSupplier
                                                              ,[DueDatePeriod] = @DueDatePeriod
                                                              ,[DateUpdated] = @CurrentDate
                                                              ,[StreetName] = @StreetName
                                                              ,[AdditionalStreetName] = @AdditionalStreetName
                                                              ,[BuildingNumber] = @BuildingNumber
                                                              ,[PlotIdentification] = @PlotIdentification
                                                              ,[CitySubdivisionName] = @CitySubdivisionName
                                                              ,[CountrySubentity] = @CountrySubentity
                                                              ,[IsTaxExempt] = @IsTaxExempt
                                                         WHERE Id=@ID";

        /// <summary>
        /// Combines three sources: a Type 1 row with Uid 0 is named 'Products'; other Type 1 rows
        /// take their name from ProductGroup; Type 0 rows take theirs from Product. Rows whose Uid
        /// has no matching group or product drop out of the inner joins. A Type 1 row with Uid 0
        /// also appears in the second branch if a ProductGroup with Id 0 exists.
        /// </summary>
        private readonly static string SELECT_CUSTOMER_DISCOUNTS = @"   SELECT D.Type, D.Uid, D.Value, 'Products' AS Name FROM CustomerDiscount D WHERE D.CustomerId=@id AND D.Uid = 0 AND D.Type = 1
                                                                        UNION ALL
                                                                        SELECT D.Type, D.Uid, D.Value, G.Name FROM CustomerDiscount D INNER JOIN ProductGroup G ON G.Id = D.Uid AND D.Type = 1 WHERE D.CustomerId=@id
                                                                        UNION ALL
                                                                        SELECT D.Type, D.Uid, D.Value, P.Name FROM CustomerDiscount D INNER JOIN Product P ON P.Id = D.Uid AND D.Type = 0 WHERE D.CustomerId=@id";

        /// <summary>
        /// Only the discount on the product itself; a group that has the same id as the product is left out.
        /// </summary>
        private readonly static string SELECT_CUSTOMER_DISCOUNTS_BY_PRODUCT_ID = "SELECT * FROM (" + SELECT_CUSTOMER_DISCOUNTS + @") AS T WHERE T.Type = 0 AND T.Uid=@ProductId";

        private readonly static string DELETE_CUSTOMER_DISCOUNTS = @"DELETE FROM CustomerDiscount WHERE CustomerId=@Id";

        private readonly static string INSERT_CUSTOMER_DISCOUNT = @"INSERT INTO CustomerDiscount (CustomerId, Type, Uid, Value) VALUES (@CustomerId, @Type, @Id, @Value)";

        private readonly static string SELECT_LOYALTY_CARDS = @"SELECT CardNumber FROM LoyaltyCard WHERE CustomerId=@Id";

        private readonly static string DELETE_LOYALTY_CARDS = @"DELETE FROM LoyaltyCard WHERE CustomerId=@Id";

        private readonly static string INSERT_LOYALTY_CARDS = @"INSERT INTO LoyaltyCard (CustomerId, CardNumber) VALUES (@CustomerId, @CardNumber)";

        /// <summary>
        /// Yields true only when a customer with an Id greater than 1 exists; a table holding only
        /// the row with Id 1, or no rows, yields false.
        /// </summary>
        private readonly static string HAS_CUSTOMERS = "SELECT CAST(CASE WHEN EXISTS (SELECT TOP 1 1 FROM Customer WHERE Id > 1) THEN 1 ELSE 0 END AS BIT)";

        private readonly static string GET_ID_BY_NAME = "SELECT Id FROM Customer WHERE Name=@Name";

        private readonly static string GET_ID_BY_CODE = "SELECT Id FROM Customer WHERE Code=@Code";

        /// <summary>
        /// The inner join means a customer is returned only through a matching card number; the
        /// card's own columns are not selected.
        /// </summary>
        private readonly static string SELECT_BY_LOYALTY_CARD = _SELECT_COLUMNS + @" INNER JOIN LoyaltyCard L ON L.CustomerId = C.Id WHERE L.CardNumber=@number";

        private readonly static string SELECT_SIMILAR_CUSTOMER = _SELECT_COLUMNS + @" 
                                    WHERE (@Id IS NULL OR C.Id <> @Id) 
                                    AND 
                                    (
                                        C.Name = @Name
                                        OR (@TaxNumber IS NOT NULL AND C.TaxNumber = @TaxNumber) 
                                        OR (@Email IS NOT NULL AND C.Email=@Email) 
                                        OR (@PhoneNumber IS NOT NULL AND C.PhoneNumber=@PhoneNumber)
                                    )";

        private readonly static string INSERT_CSV_CUSTOMER = @"INSERT INTO Customer (Code, Name, TaxNumber, StreetName, AdditionalStreetName, BuildingNumber, PlotIdentification, CitySubdivisionName, CountrySubentity, PostalCode, City, CountryId, Email, PhoneNumber, IsEnabled, IsCustomer, IsTaxExempt, DateCreated, DateUpdated) VALUES (@Code, @Name, @TaxNumber, @StreetName, @AdditionalStreetName, @BuildingNumber, @PlotIdentification, @CitySubdivisionName, @CountrySubentity, @PostalCode, @City, @CountryId, @Email, @PhoneNumber, @IsEnabled, @IsCustomer, @IsTaxExempt, @DateUpdated, @DateUpdated)";

        /// <summary>
        /// Import's update also leaves IsSupplier, DueDatePeriod and DateCreated as they are.
        /// </summary>
        private readonly static string UPDATE_CSV_CUSTOMER = @"UPDATE Customer SET Code=@Code, Name=@Name, TaxNumber=@TaxNumber, StreetName=@StreetName, AdditionalStreetName=@AdditionalStreetName, BuildingNumber=@BuildingNumber, PlotIdentification=@PlotIdentification, CitySubdivisionName=@CitySubdivisionName, CountrySubentity=@CountrySubentity, PostalCode=@PostalCode, City=@City, CountryId=@CountryId, Email=@Email, PhoneNumber=@PhoneNumber, IsEnabled=@IsEnabled, IsCustomer=@IsCustomer, IsTaxExempt=@IsTaxExempt, DateUpdated=@DateUpdated WHERE Id=@Id";
        #endregion

        /// <summary>
        /// Row mappers hold no per-call data here and are shared by every query in the class.
        /// </summary>
        private static readonly CustomerRowMapper customerRowMapper = new CustomerRowMapper();

        private static readonly CustomerDiscountRowMapper customerDiscountRowMapper = new CustomerDiscountRowMapper();

        /// <summary>
        /// Builds the parameters that INSERT_CUSTOMER and UPDATE_CUSTOMER share; Id is not
        /// included, so Update adds it itself. CountryId becomes null when the customer has no
        /// Country. CurrentDate is taken once, so in an insert DateCreated and DateUpdated get the
        /// same value.
        /// </summary>
        private static List<QueryParameter> GetQueryArguments(Pos.Core.Models.Customer customer)
        {
            return new List<QueryParameter>
            {
                new QueryParameter("Code", customer.Code),
                new QueryParameter("Name", customer.Name),
                new QueryParameter("TaxNumber", customer.TaxNumber),
                new QueryParameter("StreetName", customer.StreetName),
                new QueryParameter("AdditionalStreetName", customer.AdditionalStreetName),
                new QueryParameter("BuildingNumber", customer.BuildingNumber),
                new QueryParameter("PlotIdentification", customer.PlotIdentification),
                new QueryParameter("CitySubdivisionName", customer.CitySubdivisionName),
                new QueryParameter("PostalCode", customer.PostalCode),
                new QueryParameter("City", customer.City),
                new QueryParameter("CountrySubentity", customer.CountrySubentity),
                new QueryParameter("CountryId", customer.Country?.Id),
                new QueryParameter("Email", customer.Email),
                new QueryParameter("PhoneNumber", customer.PhoneNumber),
                new QueryParameter("IsEnabled", customer.IsEnabled),
                new QueryParameter("IsCustomer", customer.IsCustomer),
                new QueryParameter("IsSupplier", customer.IsSupplier),
                new QueryParameter("DueDatePeriod", customer.DueDatePeriod),
                new QueryParameter("IsTaxExempt", customer.IsTaxExempt),
                new QueryParameter("CurrentDate", DateTime.Now)
            };
        }

        /// <summary>
        /// Makes the stored discounts match customer.Discounts by removing every row for the
        /// customer and inserting the list again, inside the caller's transaction. A null list
        /// leaves the customer with no discounts.
        /// </summary>
        private void SetCustomerDiscount(Pos.Core.Models.Customer customer, Connector connector, SqlTransaction transaction)
        {
            // Delete all existing discounts
            connector.Execute(DELETE_CUSTOMER_DISCOUNTS,
                QueryParameter.Single("Id", customer.Id), transaction);

            // Null Discounts skips the inserts but the delete above has already run.
            if(customer.Discounts != null)
            {
                // Insert all new discounts
                foreach (var discount in customer.Discounts)
                {
                    logger.Debug(string.Format("Set customer discount. Discount: ${0}%", discount.Value));

                    // A discount without an ItemId is stored with Uid 0, which
                    // SELECT_CUSTOMER_DISCOUNTS reports under the name 'Products' when its Type is
                    // 1.
                    connector.Execute(INSERT_CUSTOMER_DISCOUNT,
                        new QueryParameter("CustomerId", customer.Id),
                        new QueryParameter("Type", (int)discount.DiscountType),
                        new QueryParameter("Id", discount.ItemId ?? 0),
                        new QueryParameter("Value", discount.Value),
                        transaction);
                }
            }
        }

        /// <summary>
        /// Same delete-then-reinsert pattern as SetCustomerDiscount, for card numbers; a null
        /// LoyaltyCards list clears all cards. Duplicate numbers in the list are inserted as
        /// separate rows unless the table rejects them.
        /// </summary>
        private void SetLoyaltyCards(Pos.Core.Models.Customer customer, Connector connector, SqlTransaction transaction)
        {
            // Delete all existing cards
            connector.Execute(DELETE_LOYALTY_CARDS,
                QueryParameter.Single("Id", customer.Id), transaction);

            if(customer.LoyaltyCards == null)
            {
                return;
            }

            // Insert all new cards
            foreach (var card in customer.LoyaltyCards)
            {
                connector.Execute(INSERT_LOYALTY_CARDS,
                    new QueryParameter("CustomerId", customer.Id),
                    new QueryParameter("CardNumber", card),
                    transaction);
            }
        }

        /// <summary>
        /// Returns list of all customers.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<Pos.Core.Models.Customer> All()
        {
            // Every customer, enabled or not, sorted by name.
            return GetList(GET_ALL_CUSTOMERS, customerRowMapper);
        }

        /// <summary>
        /// The arguments come in the order suppliers, customers and are mapped to 1 or 0 for the
        /// SQL flags; for example GetEnabledCustomers(true, false) returns enabled suppliers only.
        /// </summary>
        public IEnumerable<Pos.Core.Models.Customer> GetEnabledCustomers(bool suppliers, bool customers)
        {
            return GetList(GET_ALL_ENABLED_CUSTOMERS_BY_CUSTOMER_AND_SUPPLIER_FLAG, 
                new[]
                {
                    new QueryParameter("IsCustomer", customers ? 1 : 0),
                    new QueryParameter("IsSupplier", suppliers ? 1 : 0),
                }, customerRowMapper);
        }

        /// <summary>
        /// Add customer to database.
        /// </summary>
        /// <param name="customer"></param>
        /// <returns></returns>
        public override bool Insert(Pos.Core.Models.Customer customer)
        {
            // Stays 0 unless the insert returns an identity.
            int customerId = 0;

            using (Connector connector = new Connector())
            {
                using (var conn = new SqlConnection(Connector.ConnectionString))
                {
                    conn.Open();

                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            List<QueryParameter> args = GetQueryArguments(customer);

                            // Execute query
                            customerId = connector.SelectValue<int>(INSERT_CUSTOMER, args, transaction: trans);

                            // Discounts and cards are only written when a positive Id came back,
                            // since they are keyed by customer.Id.
                            if (customerId > 0)
                            {
                                // The model's Id is set here so the two helpers below use the new
                                // key, and the caller sees the new Id.
                                customer.Id = customerId;

                                SetCustomerDiscount(customer, connector, trans);

                                SetLoyaltyCards(customer, connector, trans);
                            }

                            // Commit runs even when no Id was returned; in that case nothing but
                            // the insert statement has run and the method returns false.
                            trans.Commit();

                            return customerId > 0;
                        }
                        catch (Exception ex)
                        {
                            // log exception
                            logger.Error(ex);

                            // Rollback is wrapped so a failure there is only logged and the
                            // original exception is the one rethrown.
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exRollback)
                            {
                                logger.Error("Error occured while trying to rollback transaction", exRollback);
                            }
                            // A bare throw keeps the original exception's stack trace for the
                            // caller.
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites every column of UPDATE_CUSTOMER for the row with customer.Id and then
        /// rewrites its discounts and loyalty cards, all in one transaction. No row count is
        /// checked, so an Id that matches no row raises no error here, but the discount and card
        /// rows for that Id are still replaced.
        /// </summary>
        public void Update(Pos.Core.Models.Customer customer)
        {
            using (Connector connector = new Connector())
            {
                using (var conn = new SqlConnection(Connector.ConnectionString))
                {
                    conn.Open();

                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            List<QueryParameter> args = GetQueryArguments(customer);
                            // Id is added after the shared arguments because only the UPDATE
                            // statement uses it.
                            args.Add(new QueryParameter("Id", customer.Id));

                            connector.Execute(UPDATE_CUSTOMER, args, transaction: trans);

                            SetCustomerDiscount(customer, connector, trans);

                            SetLoyaltyCards(customer, connector, trans);

                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // log exception
                            logger.Error(ex);

                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exRollback)
                            {
                                logger.Error("Error occured while trying to rollback transaction", exRollback);
                            }
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the mapped customer for that key through the base Get helper.
        /// </summary>
        public override Pos.Core.Models.Customer GetById(object id)
        {
            return Get(GET_CUSTOMER_BY_ID, QueryParameter.Single("id", id), customerRowMapper);
        }

        public IEnumerable<CustomerDiscount> GetDiscounts(Pos.Core.Models.Customer customer)
        {
            // Only customer.Id is read from the model; it fills the @id used in all three parts of
            // the union.
            return GetList(SELECT_CUSTOMER_DISCOUNTS, QueryParameter.Single("id", customer.Id), customerDiscountRowMapper);
        }

        /// <summary>
        /// Wraps the full discount query and keeps only Type 0 rows for the given product Uid.
        /// </summary>
        public IEnumerable<CustomerDiscount> GetDiscounts(object customerId, object productId)
        {
            return GetList(SELECT_CUSTOMER_DISCOUNTS_BY_PRODUCT_ID, new []
            {
                new QueryParameter("Id", customerId),
                new QueryParameter("ProductId", productId)
            }, customerDiscountRowMapper);
        }

        /// <summary>
        /// Returns the card numbers as plain strings from the first selected column, with no row
        /// mapper.
        /// </summary>
        public IEnumerable<string> GetLoyaltyCards(object id)
        {
            return GetList<string>(SELECT_LOYALTY_CARDS, QueryParameter.Single("Id", id));
        }

        /// <summary>
        /// Looks up the single customer that owns the given card number.
        /// </summary>
        public Pos.Core.Models.Customer FindByLoyaltyCard(string loyaltyCardNumber)
        {
            return Get(SELECT_BY_LOYALTY_CARD, QueryParameter.Single("Number", loyaltyCardNumber), customerRowMapper);
        }

        /// <summary>
        /// Used to tell whether any customer beyond the row with Id 1 exists.
        /// </summary>
        public bool HasCustomers()
        {
            return Get<bool>(HAS_CUSTOMERS);
        }

        /// <summary>
        /// Looks for a different customer that would duplicate this one, using
        /// SELECT_SIMILAR_CUSTOMER. Each text value is passed through TrimToNull before it is
        /// compared.
        /// </summary>
        public Pos.Core.Models.Customer FindSimilar(Pos.Core.Models.Customer customer)
        {
            var args = new[]
            {
                new QueryParameter("Id", customer.Id),
                new QueryParameter("Name", customer.Name.TrimToNull()),
                new QueryParameter("TaxNumber", customer.TaxNumber.TrimToNull()),
                new QueryParameter("Email", customer.Email.TrimToNull()),
                new QueryParameter("PhoneNumber", customer.PhoneNumber.TrimToNull())
            };

            return Get(SELECT_SIMILAR_CUSTOMER, args, customerRowMapper);
        }

        /// <summary>
        /// Adds or updates a batch of customers in one transaction; an exception on any row rolls
        /// back the whole batch. A customer is matched to an existing row first by Code and then by
        /// Name, and the match decides between UPDATE_CSV_CUSTOMER and INSERT_CSV_CUSTOMER.
        /// Discounts and loyalty cards are not touched, and customer.Id on each model is
        /// overwritten with the lookup result.
        /// </summary>
        public void Import(IEnumerable<Pos.Core.Models.Customer> customers)
        {
            using (Connector connector = new Connector())
            {
                using (var conn = new SqlConnection(Connector.ConnectionString))
                {
                    conn.Open();

                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            foreach (var customer in customers)
                            {
                                // Booleans are sent as 1 or 0 here, and DateUpdated is read once
                                // per customer and serves as both dates in an insert.
                                var args = new List<QueryParameter>
                                {
                                    new QueryParameter("Code", customer.Code),
                                    new QueryParameter("Name", customer.Name),
                                    new QueryParameter("TaxNumber", customer.TaxNumber),
                                    new QueryParameter("StreetName", customer.StreetName),
                                    new QueryParameter("AdditionalStreetName", customer.AdditionalStreetName),
                                    new QueryParameter("BuildingNumber", customer.BuildingNumber),
                                    new QueryParameter("PlotIdentification", customer.PlotIdentification),
                                    new QueryParameter("CitySubdivisionName", customer.CitySubdivisionName),
                                    new QueryParameter("PostalCode", customer.PostalCode),
                                    new QueryParameter("City", customer.City),
                                    new QueryParameter("CountrySubentity", customer.CountrySubentity),
                                    new QueryParameter("CountryId", customer.Country?.Id),
                                    new QueryParameter("DateUpdated", DateTime.Now),
                                    new QueryParameter("Email", customer.Email),
                                    new QueryParameter("PhoneNumber", customer.PhoneNumber),
                                    new QueryParameter("IsEnabled", customer.IsEnabled ? 1 : 0),
                                    new QueryParameter("IsCustomer", customer.IsCustomer ? 1 : 0),
                                    new QueryParameter("IsTaxExempt", customer.IsTaxExempt ? 1 : 0)
                                };

                                // A Code lookup that finds nothing sets Id to null, so the Name
                                // lookup below still runs. When Code is empty, the Id already on
                                // the model is kept and the Name lookup runs only if that Id is
                                // null.
                                if(!string.IsNullOrEmpty(customer.Code))
                                {
                                    customer.Id = connector.SelectValue<object>(GET_ID_BY_CODE, QueryParameter.Single("Code", customer.Code), transaction: trans);
                                }
                                
                                // If several rows share the name, SelectValue decides which Id is
                                // used.
                                if(customer.Id == null)
                                {
                                    customer.Id = connector.SelectValue<object>(GET_ID_BY_NAME, QueryParameter.Single("Name", customer.Name), transaction: trans);
                                }

                                // A non-null Id from either lookup means the row exists and is
                                // updated in place.
                                if (customer.Id != null)
                                {
                                    // Update if exists.
                                    args.Add(new QueryParameter("Id", customer.Id));

                                    connector.Execute(UPDATE_CSV_CUSTOMER, args, transaction: trans);
                                }
                                else
                                {
                                    // New rows take no Id back, so customer.Id stays null after an
                                    // insert.
                                    connector.Execute(INSERT_CSV_CUSTOMER, args, transaction: trans);
                                }
                            }

                            // Commit happens once after the whole batch, so a partly done import
                            // is never kept.
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // log exception
                            logger.Error(ex);

                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception exRollback)
                            {
                                logger.Error("Error occured while trying to rollback transaction", exRollback);
                            }
                            throw;
                        }
                    }
                }
            }
        }
	}
}
