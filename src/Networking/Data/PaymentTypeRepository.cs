/*
 * Reads and writes payment types through fixed SQL text, with the parameters built from a payment
 * type object. Insert and Update share one parameter list. Update adds the Id afterwards because
 * its WHERE clause needs it. Insert takes the new Id from the OUTPUT clause and writes it back to
 * the object it was given.
 */
using System;

using Brinevex.Data;
using Brinevex.Networking.Data.RowMappers;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Networking.Data
{
    public class PaymentTypeRepository : EntityRepository<PaymentType>
    {
        /// <summary>
        /// Shared column list, so the full list and the shortcut lookup return the same columns for
        /// the row mapper.
        /// </summary>
        private static readonly string _COLUMNS = "SELECT Id, Name, Code, IsCustomerRequired, IsFiscal, IsSlipRequired, IsChangeAllowed, Ordinal, IsEnabled, IsQuickPayment, OpenCashDrawer, ShortcutKey, MarkAsPaid FROM PaymentType";

        /// <summary>
        /// Sorts by Ordinal for display order. Id breaks ties, so types with the same Ordinal still
        /// come back in a fixed order.
        /// </summary>
        private static readonly string SELECT_PAYMENT_TYPES = String.Concat(_COLUMNS, " ORDER BY Ordinal, Id");

        private static readonly string INSERT = "INSERT INTO PaymentType (Name, Code, IsCustomerRequired, IsFiscal, IsChangeAllowed, Ordinal, IsEnabled, IsQuickPayment, OpenCashDrawer, ShortcutKey, MarkAsPaid) OUTPUT INSERTED.[Id] VALUES (@Name, @Code, @IsCustomerRequired, @IsFiscal, @IsChangeAllowed, @Ordinal, @IsEnabled, @IsQuickPayment, @OpenCashDrawer, @ShortcutKey, @MarkAsPaid)";

        private static readonly string UPDATE = "UPDATE PaymentType SET Name=@Name, Code=@Code, IsCustomerRequired=@IsCustomerRequired, IsFiscal=@IsFiscal, IsChangeAllowed=@IsChangeAllowed, Ordinal=@Ordinal, IsEnabled=@IsEnabled, IsQuickPayment=@IsQuickPayment, OpenCashDrawer=@OpenCashDrawer, ShortcutKey=@ShortcutKey, MarkAsPaid=@MarkAsPaid WHERE Id=@Id";

        private static readonly string SELECT_PAYMENT_TYPE_BY_SHORTCUT_KEY = String.Concat(_COLUMNS, " WHERE ShortcutKey = @ShortcutKey");

        private static readonly PaymentTypeRowMapper paymentTypeRowMapper = new PaymentTypeRowMapper();

        /// <summary>
        /// Builds a new list on each call, so Update can add the Id without changing a shared list.
        /// There is no Id parameter here because the insert does not supply one.
        /// </summary>
        static List<QueryParameter> GetQueryArguments(PaymentType paymentType)
        {
            return new List<QueryParameter>(new QueryParameter[] {
                    new QueryParameter("Name", paymentType.Name),
                    new QueryParameter("Code", paymentType.Code),
                    new QueryParameter("IsChangeAllowed", paymentType.IsChangeAllowed),
                    new QueryParameter("IsCustomerRequired", paymentType.IsCustomerRequired),
                    new QueryParameter("IsFiscal", paymentType.IsFiscal),
                    new QueryParameter("Ordinal", paymentType.Ordinal),
                    new QueryParameter("IsEnabled", paymentType.IsEnabled),
                    new QueryParameter("IsQuickPayment", paymentType.IsQuickPayment),
                    new QueryParameter("OpenCashDrawer", paymentType.OpenCashDrawer),
                    new QueryParameter("ShortcutKey", paymentType.ShortcutKey),
                    new QueryParameter("MarkAsPaid", paymentType.MarkAsPaid)
            });
        }

        public override IEnumerable<PaymentType> All()
        {
            return GetList<PaymentType>(SELECT_PAYMENT_TYPES, paymentTypeRowMapper);
        }

        public override bool Insert(PaymentType paymentType)
        {
            // OUTPUT INSERTED.[Id] returns the identity generated for the new row as a one-value
            // result.
            var id = Get<int>(INSERT, GetQueryArguments(paymentType));

            // The object gets the returned value even when it is not positive, so a failed insert
            // can leave a zero Id on it.
            paymentType.Id = id;

            // A positive Id is taken as success. For example, 0 returns false and 17 returns true.
            return id > 0;
        }

        public void Update(PaymentType paymentType)
        {
            var args = GetQueryArguments(paymentType);

            // Matches the @Id placeholder in the WHERE clause, so only the row with this Id
            // changes.
            args.Add(new QueryParameter("Id", paymentType.Id));

            Execute(UPDATE, args);
        }

        public PaymentType GetByShortcutKey(string shortcutKey)
        {
            // The query does not enforce that shortcut keys are unique, so any match it finds is
            // what comes back.
            return Get(SELECT_PAYMENT_TYPE_BY_SHORTCUT_KEY, QueryParameter.Single("ShortcutKey", shortcutKey), paymentTypeRowMapper);
        }
    }
}
