/*
 * Places products into an existing group tree. ProductExtractor reads each product and hands it to
 * the callback. When the product has a Group, the callback swaps it for the dictionary's instance
 * with that id, so every product in a group shares one object, and adds the product to that group.
 * Products without a group go under the dictionary's root. The result is a one-element sequence
 * holding the root.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ProductGroupHierarchyExtractor : IDataExtractor<ProductGroup, ProductGroupsDictionary>
    {
        public IEnumerable<ProductGroup> Extract(IDataReader reader, ProductGroupsDictionary args)
        {
            ProductExtractor.Extract(reader, product =>
            {
                if(product.Group != null)
                {
                    var group = args[product.Group.Id];

                    product.Group = group;
                    group.Add(product);
                }
                else
                {
                    product.Group = args.Root;
                    args.Root.Add(product);
                }
            });

            return new ProductGroup[] { args.Root };
        }
    }
}
