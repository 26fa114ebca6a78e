/*
 * Kinds of starting-cash record: opening cash, cash put in, cash taken out.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum StartingCashType
    {
        StartingCash = 0,
        CashIn = 1,
        CashOut = 2
    }
}
