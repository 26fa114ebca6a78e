/*
 * Stores customers in a local SQLite database and reads them back, along with each customer's
 * discounts and loyalty cards. Every customer read goes through one shared column list joined to
 * Country and is mapped by customerRowMapper. Discount reads use a three-branch union mapped by
 * customerDiscountRowMapper. Insert and Update write the customer row first and only then replace
 * its discount and loyalty-card rows, because those rows need the customer's Id. Import takes its
 * own path: it opens a separate connection and transaction, matches each record by code or name,
 * updates or inserts it, and rolls back the whole batch on any exception.
 */
using System;
using System.Collections.Generic;
using Brinevex.Common.Helpers;
using Brinevex.Common.Logging;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;
using System.Linq;
using System.Reflection;

namespace Brinevex.Storage.Local.Data
{
    public class CustomerRepository : DataRepository<Customer>
    {
        private static readonly ILogger logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared SELECT and FROM prefix for every customer query. The LEFT JOIN keeps customers
        /// whose CountryId is null or matches no Country; for them the three CN columns come back
        /// null. Reordering or adding columns changes what customerRowMapper receives from every
        /// query built on this prefix, so the two must change together.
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

        private static readonly string GET_ALL_CUSTOMERS = _SELECT_COLUMNS + @" ORDER BY C.Name";
        /// <summary>
        /// Returns enabled rows only, sorted by name. The IsCustomer and IsSupplier placeholders
        /// receive the 1 or 0 values built in GetEnabledCustomers.
        /// </summary>
        private static readonly string GET_ALL_ENABLED_CUSTOMERS_BY_CUSTOMER_AND_SUPPLIER_FLAG = _SELECT_COLUMNS + @" WHERE C.IsEnabled=1 AND ((:IsCustomer=1 AND C.IsCustomer=:IsCustomer) || (:IsSupplier =1 AND C.IsSupplier=:IsSupplier)) ORDER BY C.Name";
        private static readonly string GET_CUSTOMER_BY_ID = _SELECT_COLUMNS + @" WHERE C.Id=:id";
        /// <summary>
        /// DateCreated and DateUpdated both take the single CurrentDate value, so a new row starts
        /// with equal timestamps. Id is not supplied and is left to the database.
        /// </summary>
        private static readonly string INSERT_CUSTOMER = @"INSERT INTO Customer ( Code, Name, TaxNumber, StreetName, AdditionalStreetName, BuildingNumber, PlotIdentification, CitySubdivisionName, PostalCode, City, CountrySubentity, CountryId, Email, PhoneNumber, IsEnabled, IsCustomer, IsSupplier, DueDatePeriod, IsTaxExempt, DateCreated, DateUpdated ) VALUES ( :Code, :Name, :TaxNumber, :StreetName, :AdditionalStreetName, :BuildingNumber, :PlotIdentification, :CitySubdivisionName, :PostalCode, :City, :CountrySubentity, :CountryId, :Email, :PhoneNumber, :IsEnabled, :IsCustomer, :IsSupplier, :DueDatePeriod, :IsTaxExempt, :CurrentDate, :CurrentDate );";


        /// <summary>
        /// Rewrites every column except Id and DateCreated, and DateUpdated takes CurrentDate. The
        /// Id placeholder is not in GetQueryArguments, so Update adds it separately.
        /// </summary>
        private static readonly string UPDATE_CUSTOMER = @"UPDATE Customer SET Code = :Code, Name = :Name, TaxNumber = :TaxNumber, StreetName = :StreetName, AdditionalStreetName = :AdditionalStreetName, BuildingNumber = :BuildingNumber, PlotIdentification = :PlotIdentification, CitySubdivisionName = :CitySubdivisionName, PostalCode = :PostalCode, City = :City, CountrySubentity = :CountrySubentity, CountryId = :CountryId, Email = :Email, PhoneNumber = :PhoneNumber, IsEnabled = :IsEnabled, IsCustomer = :IsCustomer, IsSupplier = :IsSupplier, DueDatePeriod = :DueDatePeriod,  IsTaxExempt = :IsTaxExempt, DateUpdated = :CurrentDate WHERE Id = :Id";

        /// <summary>
        /// Lists a customer's discounts in three branches. Type 1 with Uid 0 is labelled with the
        /// literal 'Products'. Type 1 whose Uid matches a ProductGroup is labelled with the group
        /// name. Type 0 whose Uid matches a Product is labelled with the product name. In the last
        /// two branches, a row whose Uid matches nothing in the joined table is dropped by the
        /// INNER JOIN.
        /// </summary>
        private static readonly string SELECT_CUSTOMER_DISCOUNTS = @"   SELECT D.Type, D.Uid, D.Value, 'Products' FROM CustomerDiscount D WHERE D.CustomerId=:id AND D.Uid = 0 AND D.Type = 1
                                                                        UNION ALL
                                                                        SELECT D.Type, D.Uid, D.Value, G.Name FROM CustomerDiscount D INNER JOIN ProductGroup G ON G.Id = D.Uid AND D.Type = 1 WHERE D.CustomerId=:id
                                                                        UNION ALL
                                                                        SELECT D.Type, D.Uid, D.Value, P.Name FROM CustomerDiscount D INNER JOIN Product P ON P.Id = D.Uid AND D.Type = 0 WHERE D.CustomerId=:id";

        /// <summary>
        /// Wraps the union as a subquery and keeps only type 0 rows for one product, so each result
        /// carries the product name as its label.
        /// </summary>
        private static readonly string SELECT_CUSTOMER_DISCOUNTS_BY_PRODUCT_ID = "SELECT * FROM (" + SELECT_CUSTOMER_DISCOUNTS + @") AS T WHERE T.Type = 0 AND T.Uid=:ProductId";
        private static readonly string DELETE_CUSTOMER_DISCOUNTS = "DELETE FROM CustomerDiscount WHERE CustomerId=:Id";
        /// <summary>
        /// OR REPLACE means a row that clashes with an existing one under a uniqueness constraint
        /// replaces it instead of failing the insert.
        /// </summary>
        private static readonly string INSERT_CUSTOMER_DISCOUNT = "INSERT OR REPLACE INTO CustomerDiscount (CustomerId, Type, Uid, Value) VALUES (:CustomerId, :Type, :Id, :Value)";

        private static readonly string SELECT_LOYALTY_CARDS = "SELECT CardNumber FROM LoyaltyCard WHERE CustomerId=:Id";
        private static readonly string DELETE_LOYALTY_CARDS = "DELETE FROM LoyaltyCard WHERE CustomerId=:Id";
        private static readonly string INSERT_LOYALTY_CARDS = "INSERT INTO LoyaltyCard (CustomerId, CardNumber) VALUES (:CustomerId, :CardNumber)";

        /// <summary>
        /// Returns 1 or 0. Only rows with Id above 1 count, so a table holding just the row with Id
        /// 1 reports no customers.
        /// </summary>
        private static readonly string HAS_CUSTOMERS = @"SELECT EXISTS (SELECT 1 FROM Customer WHERE Id > 1 LIMIT 1)";

        /// <summary>
        /// Used by Import to find an existing row for an incoming record: by code first, then by
        /// name.
        /// </summary>
        private static readonly string GET_ID_BY_NAME = @"SELECT Id FROM Customer WHERE Name=:Name";
        private static readonly string GET_ID_BY_CODE = @"SELECT Id FROM Customer WHERE Code=:Code";

        /// <summary>
        /// Appends an INNER JOIN after the shared FROM, so only customers holding the given card
        /// number are returned.
        /// </summary>
        private static readonly string SELECT_BY_LOYALTY_CARD = _SELECT_COLUMNS + @" INNER JOIN LoyaltyCard L ON L.CustomerId = C.Id WHERE L.CardNumber=:number";

        /// <summary>
        /// Finds one other customer that clashes with the given one. The Id guard excludes the
        /// customer itself, and excludes nothing when Id is null. Name always takes part; the other
        /// three fields take part only when bound non-null, so a null field never matches. COLLATE
        /// NOCASE makes 'ACME' match a stored 'Acme'.
        /// </summary>
        private static readonly string SELECT_SIMILAR_CUSTOMER = _SELECT_COLUMNS + @" 
                                    WHERE (:Id IS NULL OR C.Id <> :Id) 
                                    AND 
                                    (
                                        C.Name = :Name COLLATE NOCASE
                                        OR (:TaxNumber IS NOT NULL AND C.TaxNumber = :TaxNumber COLLATE NOCASE) 
                                        OR (:Email IS NOT NULL AND C.Email=:Email COLLATE NOCASE) 
                                        OR (:PhoneNumber IS NOT NULL AND C.PhoneNumber=:PhoneNumber COLLATE NOCASE)
                                    ) LIMIT 1";

        /// <summary>
        /// Import's insert writes neither IsSupplier nor DueDatePeriod, and its DateUpdated value
        /// fills both timestamps.
        /// </summary>
        private static readonly string INSERT_CSV_CUSTOMER = @"INSERT INTO Customer (Code, Name, TaxNumber, StreetName, AdditionalStreetName, BuildingNumber, PlotIdentification, CitySubdivisionName, PostalCode, City, CountrySubentity, CountryId, Email, PhoneNumber, IsEnabled, IsCustomer, IsTaxExempt, DateCreated, DateUpdated) VALUES (:Code, :Name, :TaxNumber, :StreetName, :AdditionalStreetName, :BuildingNumber, :PlotIdentification, :CitySubdivisionName, :PostalCode, :City, :CountrySubentity, :CountryId, :Email, :PhoneNumber, :IsEnabled, :IsCustomer, :IsTaxExempt, :DateUpdated, :DateUpdated)";
        /// <summary>
        /// Import's update leaves IsSupplier, DueDatePeriod and DateCreated as they are.
        /// </summary>
        private static readonly string UPDATE_CSV_CUSTOMER = @"UPDATE Customer SET Code=:Code, Name=:Name, TaxNumber=:TaxNumber, StreetName = :StreetName, AdditionalStreetName = :AdditionalStreetName, BuildingNumber = :BuildingNumber, PlotIdentification = :PlotIdentification, CitySubdivisionName = :CitySubdivisionName, PostalCode = :PostalCode, City = :City, CountrySubentity = :CountrySubentity, CountryId = :CountryId, Email=:Email, PhoneNumber=:PhoneNumber, CountryId=:CountryId, IsEnabled=:IsEnabled, IsCustomer=:IsCustomer, IsTaxExempt=:IsTaxExempt, DateUpdated=:DateUpdated WHERE Id=:Id";

        private static readonly CustomerRowMapper customerRowMapper = new CustomerRowMapper();
        private static readonly CustomerDiscountRowMapper customerDiscountRowMapper = new CustomerDiscountRowMapper();

        /// <summary>
        /// Builds the parameters shared by INSERT_CUSTOMER and UPDATE_CUSTOMER; Id is not among
        /// them. CountryId is null when the customer has no Country. CurrentDate is read from the
        /// local clock at each call.
        /// </summary>
        private static List<SQLiteQueryParameter> GetQueryArguments(Customer customer)
        {
            return new List<SQLiteQueryParameter>()
            {
                new SQLiteQueryParameter("Code", customer.Code),
                new SQLiteQueryParameter("Name",  customer.Name),
                new SQLiteQueryParameter("TaxNumber", customer.TaxNumber),
                new SQLiteQueryParameter("StreetName", customer.StreetName),
                new SQLiteQueryParameter("AdditionalStreetName", customer.AdditionalStreetName),
                new SQLiteQueryParameter("BuildingNumber", customer.BuildingNumber),
                new SQLiteQueryParameter("PlotIdentification", customer.PlotIdentification),
                new SQLiteQueryParameter("CitySubdivisionName", customer.CitySubdivisionName),
                new SQLiteQueryParameter("PostalCode", customer.PostalCode),
                new SQLiteQueryParameter("City", customer.City),
                new SQLiteQueryParameter("CountrySubentity", customer.CountrySubentity),
                new SQLiteQueryParameter("CountryId", customer.Country?.Id),
                new SQLiteQueryParameter("Email", customer.Email),
                new SQLiteQueryParameter("PhoneNumber", customer.PhoneNumber),
                new SQLiteQueryParameter("IsEnabled", customer.IsEnabled),
                new SQLiteQueryParameter("IsCustomer", customer.IsCustomer),
                new SQLiteQueryParameter("IsSupplier", customer.IsSupplier),
                new SQLiteQueryParameter("DueDatePeriod", customer.DueDatePeriod),
                new SQLiteQueryParameter("IsTaxExempt", customer.IsTaxExempt),
                new SQLiteQueryParameter("CurrentDate", DateTime.Now),
            };
        }

        /// <summary>
        /// Replaces the customer's whole discount set. All stored rows for the customer are deleted
        /// first, so a null Discounts list leaves none, and then each listed discount is inserted
        /// again. It needs customer.Id to be set, which is why Insert calls it only after the
        /// customer row exists.
        /// </summary>
        private void SetCustomerDiscount(Customer customer)
        {
            Execute(DELETE_CUSTOMER_DISCOUNTS, SQLiteQueryParameter.Single("Id", customer.Id));

            if (customer.Discounts != null)
            {
                foreach (CustomerDiscount discount in customer.Discounts)
                {
                    logger.Debug($"Set customer discount. Discount: ${discount.Value}%");

                    // A null ItemId is stored as Uid 0. With a type value of 1, that row is read
                    // back by SELECT_CUSTOMER_DISCOUNTS under the name 'Products'.
                    Execute(INSERT_CUSTOMER_DISCOUNT, new[]
                    {
                        new SQLiteQueryParameter("CustomerId", customer.Id),
                        new SQLiteQueryParameter("Type", (int)discount.DiscountType),
                        new SQLiteQueryParameter("Id", discount.ItemId ?? 0),
                        new SQLiteQueryParameter("Value", discount.Value)
                    });
                }
            }
        }

        /// <summary>
        /// Uses the same delete-then-insert replacement as SetCustomerDiscount, for card numbers. A
        /// null LoyaltyCards clears the customer's cards, and an empty list has the same result
        /// because nothing is inserted.
        /// </summary>
        private void SetLoyaltyCards(Customer customer)
        {
            Execute(DELETE_LOYALTY_CARDS, SQLiteQueryParameter.Single("Id", customer.Id));

            if (customer.LoyaltyCards == null)
            {
                return;
            }

            foreach (var card in customer.LoyaltyCards)
            {
                Execute(INSERT_LOYALTY_CARDS, new[]
                {
                    new SQLiteQueryParameter("CustomerId", customer.Id),
                    new SQLiteQueryParameter("CardNumber", card)
                });
            }
        }


        public override IEnumerable<Customer> All()
        {
            return GetList<Customer>(GET_ALL_CUSTOMERS, customerRowMapper);
        }

        /// <summary>
        /// The argument order is suppliers first, then customers, the reverse of the SQL
        /// placeholders. Each bool is bound as 1 or 0.
        /// </summary>
        public IEnumerable<Customer> GetEnabledCustomers(bool suppliers, bool customers)
        {
            return GetList<Customer>(GET_ALL_ENABLED_CUSTOMERS_BY_CUSTOMER_AND_SUPPLIER_FLAG, new[] {
                new SQLiteQueryParameter("IsCustomer", customers ? 1 : 0),
                new SQLiteQueryParameter("IsSupplier", suppliers ? 1 : 0)
            }, customerRowMapper);
        }

        /// <summary>
        /// Returns true when the customer row was written. Only then are Id, discounts and cards
        /// set, because the child rows need the new Id. When no row is affected, nothing else is
        /// written and customer.Id is left unchanged.
        /// </summary>
        public override bool Insert(Customer customer)
        {
            var parameters = GetQueryArguments(customer);

            long id;
            int rowsAffected = Execute(INSERT_CUSTOMER, parameters, out id);

            if (rowsAffected > 0)
            {
                customer.Id = id;
                SetCustomerDiscount(customer);
                SetLoyaltyCards(customer);
            }

            return rowsAffected > 0;
        }

        /// <summary>
        /// Adds Id as the WHERE key. Discounts and cards are then rewritten whatever row count
        /// Execute returns, because that count is not checked.
        /// </summary>
        public void Update(Customer customer)
        {
            var parameters = GetQueryArguments(customer);

            parameters.Add(new SQLiteQueryParameter("Id", customer.Id));

            Execute(UPDATE_CUSTOMER, parameters);

            SetCustomerDiscount(customer);
            SetLoyaltyCards(customer);
        }

        public override Customer GetById(object id)
        {
            return Get(GET_CUSTOMER_BY_ID, SQLiteQueryParameter.Single("id", id), customerRowMapper);
        }

        /// <summary>
        /// Binds only customer.Id, so the customer argument must not be null.
        /// </summary>
        public IEnumerable<CustomerDiscount> GetDiscounts(Customer customer)
        {
            return GetList<CustomerDiscount>(SELECT_CUSTOMER_DISCOUNTS, SQLiteQueryParameter.Single("id", customer.Id), customerDiscountRowMapper);
        }

        public IEnumerable<CustomerDiscount> GetDiscounts(object customerId, object productId)
        {
            return GetList<CustomerDiscount>(SELECT_CUSTOMER_DISCOUNTS_BY_PRODUCT_ID, new[] { new SQLiteQueryParameter("Id", customerId), new SQLiteQueryParameter("ProductId", productId) }, customerDiscountRowMapper);
        }

        /// <summary>
        /// Returns raw card numbers for the given customer Id, not Customer objects.
        /// </summary>
        public IEnumerable<string> GetLoyaltyCards(object id)
        {
            return GetList<string>(SELECT_LOYALTY_CARDS, SQLiteQueryParameter.Single("Id", id));
        }

        public Customer FindByLoyaltyCard(string loyaltyCardNumber)
        {
            return Get(SELECT_BY_LOYALTY_CARD, SQLiteQueryParameter.Single("Number", loyaltyCardNumber), customerRowMapper);
        }

        /// <summary>
        /// Get&lt;long&gt; reads the 0 or 1 produced by HAS_CUSTOMERS, and Convert.ToBoolean maps
        /// any non-zero value to true.
        /// </summary>
        public Boolean HasCustomers()
        {
            return Convert.ToBoolean(Get<long>(HAS_CUSTOMERS));
        }

        /// <summary>
        /// Each text value passes through StringHelper.TrimToNull before binding. Any value that
        /// comes back null is skipped by the SQL guards, except Name, which has no guard. When Id
        /// is null, as for a customer not yet saved, no row is excluded.
        /// </summary>
        public Customer FindSimilar(Customer customer)
        {
            return Get(SELECT_SIMILAR_CUSTOMER, new[] {
                new SQLiteQueryParameter("Id", customer.Id),
                new SQLiteQueryParameter("Name", StringHelper.TrimToNull(customer.Name)),
                new SQLiteQueryParameter("TaxNumber", StringHelper.TrimToNull(customer.TaxNumber)),
                new SQLiteQueryParameter("Email", StringHelper.TrimToNull(customer.Email)),
                new SQLiteQueryParameter("PhoneNumber", StringHelper.TrimToNull(customer.PhoneNumber)) }, customerRowMapper);
        }

        /// <summary>
        /// Bulk-loads customers in one transaction on its own connection, so either every record is
        /// written or, after an exception, none are. Each record updates a matched row or is
        /// inserted. The lookups overwrite customer.Id on the input objects. Discounts and loyalty
        /// cards are not written here.
        /// </summary>
        public void Import(IEnumerable<Customer> customers)
        {
            using (Connector connector = new Connector(DataFile))
            using (var connection = connector.GetConnection())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        foreach (var customer in customers)
                        {
                            // Booleans are bound as 1 or 0 here, and DateUpdated feeds both
                            // timestamps in INSERT_CSV_CUSTOMER.
                            List<SQLiteQueryParameter> queryParameters = new List<SQLiteQueryParameter>()
                            {
                                new SQLiteQueryParameter("Code", customer.Code),
                                new SQLiteQueryParameter("Name",  customer.Name),
                                new SQLiteQueryParameter("TaxNumber", customer.TaxNumber),
                                new SQLiteQueryParameter("StreetName", customer.StreetName),
                                new SQLiteQueryParameter("AdditionalStreetName", customer.AdditionalStreetName),
                                new SQLiteQueryParameter("BuildingNumber", customer.BuildingNumber),
                                new SQLiteQueryParameter("PlotIdentification", customer.PlotIdentification),
                                new SQLiteQueryParameter("CitySubdivisionName", customer.CitySubdivisionName),
                                new SQLiteQueryParameter("PostalCode", customer.PostalCode),
                                new SQLiteQueryParameter("City", customer.City),
                                new SQLiteQueryParameter("CountrySubentity", customer.CountrySubentity),
                                new SQLiteQueryParameter("CountryId", customer.Country?.Id),
                                new SQLiteQueryParameter("DateUpdated", DateTime.Now),
                                new SQLiteQueryParameter("Email", customer.Email),
                                new SQLiteQueryParameter("PhoneNumber", customer.PhoneNumber),
                                new SQLiteQueryParameter("IsEnabled", customer.IsEnabled ? 1 : 0),
                                new SQLiteQueryParameter("IsCustomer",customer.IsCustomer ? 1 : 0),
                                new SQLiteQueryParameter("IsTaxExempt", customer.IsTaxExempt ? 1: 0),
                            };

                            // Matching tries Code first. When Code is empty, customer.Id keeps
                            // whatever it held on entry, and a non-null value there sends the
                            // record straight to the update.
                            if (!string.IsNullOrEmpty(customer.Code))
                            {
                                customer.Id = connector.SelectValue<object>(GET_ID_BY_CODE, SQLiteQueryParameter.Single("Code", customer.Code), null, connection);
                            }

                            // Falls back to a name lookup when Id is still null. For example, with
                            // Code empty, Id null and Name 'Acme' stored under Id 7, Id becomes 7
                            // and row 7 is updated.
                            if(customer.Id == null)
                            {
                                customer.Id = connector.SelectValue<object>(GET_ID_BY_NAME, SQLiteQueryParameter.Single("Name", customer.Name), null, connection);
                            }

                            if (customer.Id != null)
                            {
                                queryParameters.Add(new SQLiteQueryParameter("Id", customer.Id));
                                connector.Execute(UPDATE_CSV_CUSTOMER, queryParameters, connection);
                            }
                            else
                            {
                                connector.Execute(INSERT_CSV_CUSTOMER, queryParameters, connection);
                            }
                        }

                        // Reached only after every record succeeded; any exception above skips the
                        // commit.
                        transaction.Commit();
                    }
                    catch (Exception exc)
                    {
                        // Logs the error, then tries to roll back. A rollback failure is only
                        // logged, and the throw below rethrows the original exc, not rex.
                        logger.Error(exc);

                        try
                        {
                            transaction.Rollback();
                        }
                        catch(Exception rex)
                        {
                            logger.Error("Error occured while trying to rollback transaction", rex);
                        }
                        throw;
                    }
                }
            }
        }
    }
}
