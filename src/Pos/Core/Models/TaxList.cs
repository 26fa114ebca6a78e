/*
 * A list of taxes, built empty or copied from a sequence.
 */
using System.Collections.Generic;

namespace Brinevex.Pos.Core.Models
{
    public class TaxList : List<Tax>
    {
        public TaxList()
        {
        }

        public TaxList(IEnumerable<Tax> taxes) : base(taxes)
        {
        }
    }
}
