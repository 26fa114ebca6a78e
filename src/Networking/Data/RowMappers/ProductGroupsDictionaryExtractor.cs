/*
 * Builds the product-group tree in one pass over the reader and returns it as a single
 * ProductGroupsDictionary whose Root is a synthetic group with Id 0. Each row names a group and
 * its optional parent; a parent not yet seen is added as an empty placeholder and filled in when
 * its own row arrives, so children may come before their parents. The dictionary is the shared
 * state that ties rows to the same group instances and is the kind of dictionary
 * ProductGroupHierarchyExtractor takes to place products.
 */
using Brinevex.Data;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class ProductGroupsDictionaryExtractor : IDataExtractor<ProductGroupsDictionary>
    {
        public IEnumerable<ProductGroupsDictionary> Extract(IDataReader reader)
        {
            // Create Root
            ProductGroup root = new ProductGroup() { Id = 0 };

            ProductGroupsDictionary groups = new ProductGroupsDictionary() { Root = root };

            while (reader.Read())
            {
                object productGroupId = reader.GetValue(0);

                ProductGroup productGroup = null;

                // A hit means an earlier row used this id as a parent and left a placeholder, or
                // the same id appeared before; its details are overwritten with this row's values.
                if (groups.TryGetValue(productGroupId, out productGroup))
                {
                    // Found from placeholder, update with ProductGroup details
                    productGroup.Name = reader.GetString(1);
                    productGroup.Color = reader.GetNullableString(3);
                    productGroup.Image = reader.IsDBNull(4) ? null : reader[4] as byte[];
                    productGroup.Rank = reader.GetInt32(5);
                }
                else
                {
                    // First sight of this id: the group is created with its details and registered
                    // so that later child rows can find it.
                    productGroup = new ProductGroup()
                    {
                        Id = productGroupId,
                        Name = reader.GetString(1),
                        Color = reader.GetNullableString(3),
                        Image = reader.IsDBNull(4) ? null : reader[4] as byte[],
                        Rank = reader.GetInt32(5)
                    };

                    groups.Add(productGroupId, productGroup);
                }

                // Parent Group ID
                // WARNING: This expects ordering by Group ID not to add child groups to root group
                // Worst scenario, duplicate groups at the end
                object parentGroupId = reader.IsDBNull(2) ? null : reader.GetValue(2);

                // A group whose column 2 is DBNull hangs directly under the root.
                if (parentGroupId == null)
                {
                    productGroup.Group = root;

                    root.Items.Add(productGroup);
                }
                else
                {
                    ProductGroup parentGroup = null;

                    // Example: if the row for group 7 with parent 3 comes before the row for group
                    // 3, a nameless placeholder 3 is created here and 7 is added to it; when group
                    // 3's own row arrives, the lookup above finds it and fills in name, colour,
                    // image and rank, keeping 7 as a child.
                    if (!groups.TryGetValue(parentGroupId, out parentGroup))
                    {
                        // Didn't find ParentGroup. Create temp ParentGroup. It will be updated as soon as we get to it
                        parentGroup = new ProductGroup()
                        {
                            Id = parentGroupId,
                        };

                        groups.Add(parentGroupId, parentGroup);
                    }

                    productGroup.Group = parentGroup;

                    parentGroup.Items.Add(productGroup);
                }
            }

            // A placeholder whose own row never arrives stays nameless and is linked to no parent,
            // so it and its subtree cannot be reached from the root.
            return new ProductGroupsDictionary[] { groups };
        }
    }
}
