namespace Brinevex.Common.Helpers
{
    public static class StringHelper
    {
        /// <summary>
        /// Trims the text; blank text gives null.
        /// </summary>
        public static string TrimToNull(this string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
