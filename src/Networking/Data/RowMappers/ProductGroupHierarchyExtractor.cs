/*
 * Places products read by ProductExtractor into the groups of a ProductGroupsDictionary passed in,
 * so that dictionary must already hold the groups and is changed in place.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class ProductGroupHierarchyExtractor : IDataExtractor<ProductGroup, ProductGroupsDictionary>
    {
        public IEnumerable<ProductGroup> Extract(IDataReader reader, ProductGroupsDictionary args)
        {
            ProductExtractor.Extract(reader, (product) =>
            {
                if (product.Group != null)
                {
                    // The group the product was read with is replaced by the dictionary's instance
                    // for that id, so all products of one group share a single group object.
                    ProductGroup productGroup = args[product.Group.Id];

                    product.Group = productGroup;

                    productGroup.Add(product);
                }
                else
                {
                    // Products without a group are placed directly under the root.
                    product.Group = args.Root;
                    args.Root.Add(product);
                }
            });

            // Only the root is returned; the whole tree with its products hangs below it.
            return new ProductGroup[] { args.Root };
        }
    }
}
