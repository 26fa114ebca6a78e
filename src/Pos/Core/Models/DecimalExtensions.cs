namespace Brinevex.Pos.Core.Models
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// Drops the trailing zeros of the scale, so 12.5000 becomes 12.5. The value is unchanged.
        /// </summary>
        public static decimal Trim(this decimal value)
        {
            return value / 1.000000000000000000000000000000000m;
        }
    }
}
