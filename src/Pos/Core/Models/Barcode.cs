using System;

namespace Brinevex.Pos.Core.Models
{
    /// <summary>
    /// Barcodes are equal when their values are equal, whatever their ids.
    /// </summary>
    public class Barcode
    {
        public Barcode(string value)
        {
            this.Value = value;
        }

        public object Id { get; set; }

        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Barcode other && string.Equals(this.Value, other.Value, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return this.Value == null ? 0 : StringComparer.Ordinal.GetHashCode(this.Value);
        }
    }
}
