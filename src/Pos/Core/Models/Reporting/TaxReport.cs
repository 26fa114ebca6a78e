namespace Brinevex.Pos.Core.Models.Reporting
{
    /// <summary>
    /// The tax charged at one rate and the total of the items it was charged on. Tax is null for
    /// the items without tax.
    /// </summary>
    public class TaxReport
    {
        public Tax Tax { get; set; }

        public decimal Amount { get; set; }

        public decimal Total { get; set; }
    }
}
