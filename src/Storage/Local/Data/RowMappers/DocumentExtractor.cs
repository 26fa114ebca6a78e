/*
 * Rebuilds documents with their items, item taxes and product taxes from one flattened result set,
 * where a row is one document-item-item tax-product tax combination. Rows are read once in order.
 * Dictionaries keyed by document id, document type id and item id make sure each object is built
 * only from the first row it appears in; later rows only add what is new. Two sets of composite
 * string keys stop the same tax from being attached twice when the rows repeat it. Column
 * positions are fixed from 0 to 82, so the query and this method must change together.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Storage.Local.Data.RowMappers
{
    public class DocumentExtractor : IDataExtractor<Document>
    {
        public IEnumerable<Document> Extract(IDataReader reader)
        {
            // Documents by id; the values of this dictionary are the result.
            var docs = new Dictionary<object, Document>();
            // Document types are shared, so documents of the same type get one DocumentType
            // instance, filled from the first row of that type.
            var docTypes = new Dictionary<object, DocumentType>();
            // Items are keyed by item id alone, not per document, so a repeated item id is added
            // only to the document of its first row.
            var items = new Dictionary<object, DocumentItem>();

            // Holds keys of the form itemId-taxId. For example, item 5 with tax 2 gives "5-2", and
            // any later row carrying that pair is skipped. This happens when several product-tax
            // rows repeat the same item tax.
            var taxesHash = new HashSet<string>();
            // Holds keys of the form itemId-productId-taxId, so a product tax is attached once per
            // item, to that item's own Product object.
            var productTaxesHash = new HashSet<string>();

            while (reader.Read())
            {
                var documentId = reader.GetValue(0);

                Document document;
                // Document-level columns are read only on a document's first row; later rows are
                // used only for their item and tax columns.
                if(!docs.TryGetValue(documentId, out document))
                {
                    Customer customer = null;

                    // Column 3 holds the customer id. When it is NULL the document has no
                    // customer, Customer stays null and no customer columns are read. Inside a
                    // customer, Country is null in the same way when column 73 is NULL.
                    if (!reader.IsDBNull(3))
                    {
                        customer = new Customer
                        {
                            Id = reader.GetValue(3),
                            Name = reader.GetNullableString(4),
                            TaxNumber = reader.GetNullableString(33),
                            StreetName = reader.GetNullableString(34),
                            PostalCode = reader.GetNullableString(35),
                            City = reader.GetNullableString(36),
                            Code = reader.GetNullableString(57),
                            PhoneNumber = reader.GetNullableString(58),
                            Email = reader.GetNullableString(59),
                            AdditionalStreetName = reader.GetNullableString(68),
                            BuildingNumber = reader.GetNullableString(69),
                            PlotIdentification = reader.GetNullableString(70),
                            CitySubdivisionName = reader.GetNullableString(71),
                            CountrySubentity = reader.GetNullableString(72),
                            Country = reader.IsDBNull(73) ? null : new Country
                            {
                                Id = reader.GetValue(73),
                                Code = reader.GetNullableString(74),
                                Name = reader.GetNullableString(75)
                            }
                        };
                    }                   

                    DocumentType type;
                    // Column 37 holds the document type id; that type's columns are read only the
                    // first time its id appears.
                    var typeId = reader.GetValue(37);

                    if (docTypes.ContainsKey(typeId))
                    {
                        type = docTypes[typeId];
                    }
                    else
                    {
                        // Each new type gets its own DocumentCategory built from columns 47, 48
                        // and 65. Two types with the same category id do not share that object,
                        // unlike in DocumentCategoryExtractor.
                        type = new DocumentType
                        {
                            Id = typeId,
                            Code = reader.GetString(38),
                            Name = reader.GetString(39),
                            StockDirection = (StockDirection)reader.GetInt32(40),
                            EditorType = (EditorType)reader.GetInt32(41),
                            PrintTemplate = reader.GetNullableString(42),
                            DocumentCategory = new DocumentCategory(reader.GetValue(47), reader.GetString(48))
                            {
                                LanguageKey = reader.GetString(65)
                            },
                            PriceType = (PriceType)reader.GetInt32(63),
                            LanguageKey = reader.GetString(66)
                        };

                        docTypes.Add(typeId, type);
                    }

                    // User and Warehouse are built fresh for every document, even when another
                    // document has the same user or warehouse. Discount combines the amount in
                    // column 53 with the type in 54 and the apply rule in 55.
                    document = new Document
                    {
                        Id = documentId,
                        Number = reader.GetString(1),
                        User = new User
                        {
                            Id = reader.GetValue(2),
                            FirstName = reader.GetNullableString(45),
                            LastName = reader.GetNullableString(46)
                        },
                        Customer = customer,
                        OrderNumber = reader.GetNullableString(5),
                        Date = reader.GetDateTime(6),
                        StockDate = reader.GetDateTime(7),
                        Total = reader.GetDecimal(8),
                        ReferenceDocumentNumber = reader.GetNullableString(9),
                        DateCreated = reader.GetDateTime(10),
                        DateUpdated = reader.GetDateTime(11),
                        PaymentTypesNames = reader.GetNullableString(32),
                        DocumentType = type,
                        Warehouse = new Warehouse
                        {
                            Id = reader.GetValue(43),
                            Name = reader.GetString(44)
                        },
                        InternalNote = reader.GetNullableString(49),
                        Note = reader.GetNullableString(50),
                        DueDate = reader.GetDateTime(51),
                        Discount = new Discount(reader.GetDecimal(53), (DiscountType)reader.GetInt32(54), (DiscountApplyRule)reader.GetInt32(55)),
                        PaidStatus = (PaidStatus)reader.GetInt32(56)
                    };

                    docs.Add(documentId, document);
                }

                // Column 12 holds the item id. When it is NULL the row has no item: the document
                // is kept with whatever items it already has, and no tax columns are read.
                if (!reader.IsDBNull(12))
                {
                    var documentItemId = reader.GetValue(12);

                    DocumentItem item;
                    // Item and product columns are read only on the item's first row, which also
                    // appends the item to the current document. Items therefore appear in the
                    // order their first rows arrive.
                    if (!items.TryGetValue(documentItemId, out item))
                    {
                        // The item discount takes its amount from column 15, its type from 52 and
                        // its apply rule from 64. Both the item and its product start with
                        // Package.Default.
                        item = new DocumentItem
                        {
                            Id = documentItemId,
                            Quantity = reader.GetDecimal(13),
                            ExpectedQuantity = reader.GetDecimal(14),
                            Discount = new Discount(reader.GetDecimal(15), (DiscountType)reader.GetInt32(52), (DiscountApplyRule)reader.GetInt32(64)),
                            Price = reader.GetDecimal(17),
                            Package = Package.Default,
                            Product = new Product
                            {
                                Id = reader.GetValue(24),
                                Name = reader.GetString(25),
                                Code = reader.GetNullableString(26),
                                IsService = reader.GetBoolean(27),
                                IsPriceChangeAllowed = reader.GetBoolean(28),
                                IsUsingDefaultQuantity = reader.GetBoolean(29),
                                MeasurementUnit = new MeasurementUnit
                                {
                                    Name = reader.GetNullableString(30)
                                },
                                PLU = reader.GetInt32(31),
                                Package = Package.Default,
                                Cost = reader.GetDecimalOrZero(60),
                                Price = reader.GetDecimalOrZero(61),
                                IsTaxInclusivePrice = reader.GetBoolean(62),
                                LastPurchasePrice = reader.GetDecimal(67),
                                Markup = reader.GetDecimalOrZero(76)
                            }
                        };

                        items.Add(documentItemId, item);

                        document.Items.Add(item);
                    }

                    // Handle item taxes
                    if (!reader.IsDBNull(18))
                    {
                        // Column 18 holds the item tax id; each item/tax pair creates a Tax only
                        // once.
                        var taxId = reader.GetValue(18);
                        var hashId = $"{item.Id}-{taxId}";

                        if (!taxesHash.Contains(hashId))
                        {
                            taxesHash.Add(hashId);

                            var itemTax = new Tax
                            {
                                Id = taxId,
                                Code = reader.GetNullableString(19),
                                Name = reader.GetNullableString(20),
                                Rate = reader.GetDecimal(21),
                                IsFixed = reader.GetBoolean(22),
                                IsTaxOnTotal = reader.GetBoolean(23)
                            };

                            item.Taxes.Add(itemTax);
                        }
                    }

                    // Handle product taxes
                    if (!reader.IsDBNull(77))
                    {
                        // Column 77 holds the product tax id. Its key includes the product id as
                        // well as the item id, and the tax is added to item.Product rather than to
                        // the item.
                        var taxId = reader.GetValue(77);
                        var hashId = $"{item.Id}-{item.Product.Id}-{taxId}";

                        if (!productTaxesHash.Contains(hashId))
                        {
                            productTaxesHash.Add(hashId);

                            var productTax = new Tax
                            {
                                Id = taxId,
                                Code = reader.GetNullableString(78),
                                Name = reader.GetNullableString(79),
                                Rate = reader.GetDecimal(80),
                                IsFixed = reader.GetBoolean(81),
                                IsTaxOnTotal = reader.GetBoolean(82)
                            };

                            item.Product.Taxes.Add(productTax);
                        }
                    }
                }
            }

            // Returns one Document per distinct id; an empty reader gives an empty sequence.
            return docs.Values;
        }
    }
}
