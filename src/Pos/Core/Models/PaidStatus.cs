namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Any means not set; as a search criterion it does not filter.
    /// </summary>
    public enum PaidStatus
    {
        Any = 0,
        Unpaid = 1,
        Paid = 2
    }
}
