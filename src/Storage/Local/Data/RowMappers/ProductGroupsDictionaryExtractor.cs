/*
 * Builds a lookup of product groups by id that also links the groups into a tree under a root with
 * Id 0. Each row gives a group (columns 0, 1, 3 to 5) and its parent id (column 2). A child row
 * can arrive before its parent's row, so a missing parent is created as an empty placeholder with
 * only its Id and is filled in when its own row is read. Groups with a NULL parent hang under the
 * root, and the single dictionary is returned in a one-element array.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class ProductGroupsDictionaryExtractor : IDataExtractor<ProductGroupsDictionary>
    {
        public IEnumerable<ProductGroupsDictionary> Extract(IDataReader reader)
        {
            // The root is never added to the dictionary; callers reach it only through Root.
            var root = new ProductGroup
            {
                Id = 0L
            };

            var dic = new ProductGroupsDictionary
            {
                Root = root
            };

            while (reader.Read())
            {
                var groupId = reader.GetValue(0);
                ProductGroup group;

                // An existing entry here is a placeholder made earlier as some group's parent. Its
                // fields are filled in on that same instance, so children already linked to it
                // stay attached.
                if (dic.TryGetValue(groupId, out group))
                {
                    group.Name = reader.GetString(1);
                    group.Color = reader.GetNullableString(3);
                    group.Image = reader.IsDBNull(4) ? null : reader[4] as byte[];
                    group.Rank = reader.GetInt32(5);
                }
                else
                {
                    group = new ProductGroup
                    {
                        Id = groupId,
                        Name = reader.GetString(1),
                        Color = reader.GetNullableString(3),
                        Image = reader.IsDBNull(4) ? null : reader[4] as byte[],
                        Rank = reader.GetInt32(5)
                    };

                    dic.Add(groupId, group);
                }

                var parentId = reader.IsDBNull(2) ? null : reader.GetValue(2);

                if (parentId != null)
                {
                    ProductGroup parent;

                    if (!dic.TryGetValue(parentId, out parent))
                    {
                        parent = new ProductGroup
                        {
                            Id = parentId
                        };

                        dic.Add(parentId, parent);
                    }

                    group.Group = parent;
                    parent.Items.Add(group);
                }
                else
                {
                    group.Group = root;
                    root.Items.Add(group);
                }
            }

            return new ProductGroupsDictionary[] { dic };
        }
    }
}
