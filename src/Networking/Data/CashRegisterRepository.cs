/*
 * Maps cash registers, each with an Id and a Name, to the CashRegister table on top of the generic
 * entity repository. It supplies its own select query, renames a register with a direct UPDATE by
 * Id, and counts rows to tell whether more than one register exists.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;

namespace Brinevex.Networking.Data
{
    public class CashRegisterRepository : EntityRepository<CashRegister>
    {
        private static readonly string SELECT_ALL = "SELECT Id, Name FROM CashRegister";
        private static readonly string UPDATE = "UPDATE CashRegister SET Name=@Name WHERE Id=@Id";
        private static readonly string COUNT_CASH_REGISTERS = "SELECT COUNT(*) FROM CashRegister";

        protected override string SelectQueryString
        {
            get
            {
                return SELECT_ALL;
            }
        }

        /// <summary>
        /// Returns the base insert query unchanged.
        /// </summary>
        protected override string InsertQueryString
        {
            get
            {
                return base.InsertQueryString;
            }
        }

        public void Update(CashRegister cashRegister)
        {
            Execute(UPDATE, new QueryParameter[] { new QueryParameter("Name", cashRegister.Name), new QueryParameter("Id", cashRegister.Id) });
        }

        /// <summary>
        /// True only when the table holds two or more rows; a count of 0 or 1 gives false.
        /// </summary>
        public bool HasMultipleCashRegisters()
        {
            return Get<int>(COUNT_CASH_REGISTERS) > 1;
        }
    }
}
