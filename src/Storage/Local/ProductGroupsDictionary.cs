/*
 * Maps ids to product groups and holds one separate Root group.
 */
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;

namespace Brinevex.Storage.Local
{
    public class ProductGroupsDictionary : Dictionary<object, ProductGroup>
    {
        public ProductGroup Root { get; set; }
    }
}
