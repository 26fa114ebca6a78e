namespace Brinevex.Pos.Core.Models.Reporting
{
    /// <summary>
    /// One bar of a chart: a month, an hour, a product, a group or a customer, and its figure.
    /// </summary>
    public class ChartItem
    {
        public string Category { get; set; }

        public decimal Value { get; set; }
    }
}
