/*
 * Stores and reads payment types in the local SQLite PaymentType table. The statements are built
 * once as static strings. GetQueryArguments supplies the named values that Insert and Update
 * share, and Update adds Id to them, while Insert takes Id from the row id the database reports.
 * Reads go through one row mapper, whether they list all types or look one up by shortcut key.
 */
using System.Collections.Generic;
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data.RowMappers;

namespace Brinevex.Storage.Local.Data
{
    public class PaymentTypeRepository : DataRepository<PaymentType>
    {
        private static readonly string _COLUMNS = @"SELECT Id, Name, Code, IsCustomerRequired, IsFiscal, IsSlipRequired, IsChangeAllowed, Ordinal, IsEnabled, IsQuickPayment, OpenCashDrawer, ShortcutKey, MarkAsPaid FROM PaymentType";
        /// <summary>
        /// Ordinal sets the listing order and Id breaks ties: with Ordinal 1 on Ids 5 and 3, Id 3
        /// comes first.
        /// </summary>
        private static readonly string SELECT_PAYMENT_TYPES = (_COLUMNS + " ORDER BY Ordinal, Id");

        private static readonly string INSERT = "INSERT INTO PaymentType (Name, Code, IsCustomerRequired, IsFiscal, IsChangeAllowed, Ordinal, IsEnabled, IsQuickPayment, OpenCashDrawer, ShortcutKey, MarkAsPaid) VALUES (:Name, :Code, :IsCustomerRequired, :IsFiscal, :IsChangeAllowed, :Ordinal, :IsEnabled, :IsQuickPayment, :OpenCashDrawer, :ShortcutKey, :MarkAsPaid)";
        private static readonly string UPDATE = "UPDATE PaymentType SET Name=:Name, Code=:Code, IsCustomerRequired=:IsCustomerRequired, IsFiscal=:IsFiscal, IsChangeAllowed=:IsChangeAllowed, Ordinal=:Ordinal, IsEnabled=:IsEnabled, IsQuickPayment=:IsQuickPayment, OpenCashDrawer=:OpenCashDrawer, ShortcutKey=:ShortcutKey, MarkAsPaid=:MarkAsPaid WHERE Id=:Id";
        /// <summary>
        /// COLLATE NOCASE makes the match ignore ASCII letter case, so a key of f2 finds a row
        /// stored as F2.
        /// </summary>
        private static readonly string SELECT_PAYMENT_TYPE_BY_SHORTCUT_KEY = _COLUMNS + " WHERE ShortcutKey = :ShortcutKey COLLATE NOCASE";

        private static readonly PaymentTypeRowMapper paymentTypeRowMapper = new PaymentTypeRowMapper();

        /// <summary>
        /// Values bind by the names after the colons in the statements, so this list need not
        /// follow the column order. Id is left out so that Insert can use the list unchanged.
        /// </summary>
        private static List<SQLiteQueryParameter> GetQueryArguments(PaymentType paymentType)
        {
            return new List<SQLiteQueryParameter>(new SQLiteQueryParameter[] 
            {
                new SQLiteQueryParameter("Name", paymentType.Name),
                new SQLiteQueryParameter("Code", paymentType.Code),
                new SQLiteQueryParameter("IsChangeAllowed", paymentType.IsChangeAllowed),
                new SQLiteQueryParameter("IsCustomerRequired", paymentType.IsCustomerRequired),
                new SQLiteQueryParameter("IsFiscal", paymentType.IsFiscal),
                new SQLiteQueryParameter("Ordinal", paymentType.Ordinal),
                new SQLiteQueryParameter("IsEnabled", paymentType.IsEnabled),
                new SQLiteQueryParameter("IsQuickPayment", paymentType.IsQuickPayment),
                new SQLiteQueryParameter("OpenCashDrawer", paymentType.OpenCashDrawer),
                new SQLiteQueryParameter("ShortcutKey", paymentType.ShortcutKey),
                new SQLiteQueryParameter("MarkAsPaid", paymentType.MarkAsPaid),
            });
        }

        public override IEnumerable<PaymentType> All()
        {
            return GetList(SELECT_PAYMENT_TYPES, paymentTypeRowMapper);
        }

        public override bool Insert(PaymentType paymentType)
        {
            long rowId = 0;

            Execute(INSERT,
                    GetQueryArguments(paymentType),
                    out rowId);

            // The id is written back even when it is zero, so the returned flag, which is true
            // only for a positive row id, is the success signal.
            paymentType.Id = rowId;

            return rowId > 0;
        }

        public void Update(PaymentType paymentType)
        {
            var args = GetQueryArguments(paymentType);
            // Id appears only in the WHERE clause, so it is added after the shared arguments.
            args.Add(new SQLiteQueryParameter("Id", paymentType.Id));

            Execute(UPDATE, args);
        }

        public PaymentType GetByShortcutKey(string shortcutKey)
        {
            return Get(SELECT_PAYMENT_TYPE_BY_SHORTCUT_KEY,
                SQLiteQueryParameter.Single("ShortcutKey", shortcutKey), paymentTypeRowMapper);
        }
    }
}
