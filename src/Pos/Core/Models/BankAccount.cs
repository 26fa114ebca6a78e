/*
 * An account number together with free text about its bank.
 */
namespace Brinevex.Pos.Core.Models
{
    public class BankAccount
    {
        public string Number { get; set; }

        public string BankDetails { get; set; }
    }
}
