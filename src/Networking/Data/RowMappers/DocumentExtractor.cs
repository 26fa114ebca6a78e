/*
 * Rebuilds Document objects from a flat reader in which each row joins one document, optionally
 * one of its items, and optionally one item tax and one product tax. Rows are folded by id: a
 * document is built from the first row carrying its id, an item is added once per item id, and
 * each tax is added once per key string, so the repeated rows a join produces collapse into one
 * object graph. The three dictionaries and two sets live only for one call and are the shared
 * state that makes this fold work, so rows of the same document need not be adjacent.
 */
using Brinevex.Data;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Data;

namespace Brinevex.Networking.Data.RowMappers
{
    public class DocumentExtractor : IDataExtractor<Document>
    {
        public IEnumerable<Document> Extract(IDataReader reader)
        {
            // Documents by id, so later rows of a document reuse the instance built from its first
            // row.
            Dictionary<object, Document> documents = new Dictionary<object, Document>();
            // Document types by id: documents with the same type id point at one DocumentType
            // instance, built from the first row that shows that id.
            Dictionary<object, DocumentType> docTypes = new Dictionary<object, DocumentType>();
            // Items by id across the whole result, so an item repeated on several rows, one per
            // tax combination, is built and added to its document only once.
            Dictionary<object, DocumentItem> docItems = new Dictionary<object, DocumentItem>();

            // itemId+tax
            var taxes = new HashSet<string>();

            // itemId+productId+tax
            var productTaxes = new HashSet<string>();

            // Every column index below is fixed and must match the query's select list; adding or
            // moving a column there shifts every index read here.
            while (reader.Read())
            {
                // Document
                object docId = reader.GetValue(0);

                Document document = null;
                // Document-level columns are read only on the first row of a document; on later
                // rows they are skipped, so differing values there are never seen.
                if (!documents.ContainsKey(docId))
                {
                    Customer customer = null;
                    // Column 3 DBNull means the document has no customer and Customer stays null.
                    // The customer's country is likewise null when column 75 is DBNull.
                    if (!reader.IsDBNull(3))
                    {
                        customer = new Customer()
                        {
                            Id = reader.GetValue(3),
                            Name = reader.GetNullableString(4),
                            TaxNumber = reader.GetNullableString(33),
                            StreetName = reader.GetNullableString(34),
                            PostalCode = reader.GetNullableString(35),
                            City = reader.GetNullableString(36),
                            Code = reader.GetNullableString(56),
                            PhoneNumber = reader.GetNullableString(57),
                            Email = reader.GetNullableString(58),
                            AdditionalStreetName = reader.GetNullableString(70),
                            BuildingNumber = reader.GetNullableString(71),
                            PlotIdentification = reader.GetNullableString(72),
                            CitySubdivisionName = reader.GetNullableString(73),
                            CountrySubentity = reader.GetNullableString(74),
                            Country = reader.IsDBNull(75) ? null : new Country
                            {
                                Id = reader.GetValue(75),
                                Code = reader.GetNullableString(76),
                                Name = reader.GetNullableString(77)
                            }
                        };
                    }

                    DocumentType docType = null;

                    // The type id is read for every new document, even when the type is already
                    // cached.
                    object docTypeId = reader.GetValue(37);
                    if (docTypes.ContainsKey(docTypeId))
                    {
                        docType = docTypes[docTypeId];
                    }
                    else
                    {
                        // Category comes from columns 47, 48 and 67; a fresh DocumentCategory is
                        // made for each new type, so two types of one category hold separate
                        // category objects, and that category's DocumentTypes is not filled here.
                        docType = new DocumentType
                        {
                            Id = docTypeId,
                            Code = reader.GetString(38),
                            Name = reader.GetString(39),
                            StockDirection = (StockDirection)reader.GetInt32(40),
                            EditorType = (EditorType)reader.GetInt32(41),
                            PrintTemplate = reader.GetNullableString(42),
                            DocumentCategory = new DocumentCategory(reader.GetValue(47), reader.GetString(48))
                            {
                                LanguageKey = reader.GetString(67)
                            },
                            PriceType = (PriceType)reader.GetInt32(64),
                            LanguageKey = reader.GetString(68),
                        };

                        docTypes.Add(docTypeId, docType);
                    }

                    // User, Warehouse, Discount and CashRegister are built anew for each document
                    // and never shared. Dates in columns 6, 7, 10, 11 and 51 are read with
                    // GetDateTime without a null check. The document discount takes its amount
                    // from 53, type from 54 and apply rule from 65. CashRegister is null when
                    // column 62 is DBNull, and its Id is read as an int, unlike most ids here,
                    // which keep the raw column value.
                    document = new Document()
                    {
                        Id = docId,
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
                        Total = reader.ToDecimal(8),
                        ReferenceDocumentNumber = reader.GetNullableString(9),
                        DateCreated = reader.GetDateTime(10),
                        DateUpdated = reader.GetDateTime(11),
                        PaymentTypesNames = reader.GetNullableString(32),
                        DocumentType = docType,
                        Warehouse = new Warehouse
                        {
                            Id = reader.GetValue(43),
                            Name = reader.GetString(44)
                        },
                        InternalNote = reader.GetNullableString(49),
                        Note = reader.GetNullableString(50),
                        DueDate = reader.GetDateTime(51),
                        Discount = new Discount(
                            reader.ToDecimal(53),
                            (DiscountType)reader.GetInt32(54),
                            (DiscountApplyRule)reader.GetInt32(65)),
                        PaidStatus = (PaidStatus)reader.GetInt32(55),
                        CashRegister = reader.IsDBNull(62) ? null : new CashRegister
                        {
                            Id = reader.GetInt32(62),
                            Name = reader.GetNullableString(63)
                        }
                    };

                    documents.Add(docId, document);
                }
                else
                {
                    document = documents[docId];
                }

                // Column 12 DBNull means the row carries no item, as for a document without lines;
                // the document itself is still kept.
                if (!reader.IsDBNull(12))
                {
                    // DocumentItem
                    object docItemId = reader.GetValue(12);

                    DocumentItem docItem = null;

                    // On a repeated item id the existing item is reused and its item and product
                    // columns are not read again, but the tax columns below still are, so each row
                    // can contribute one more tax.
                    if (!docItems.TryGetValue(docItemId, out docItem))
                    {
                        // Each item gets its own Product instance, even when two items refer to
                        // the same product id. Item and product both start with Package.Default.
                        // Product cost and price use ToDecimalOrZero and markup uses
                        // GetDecimalOrZero, while LastPurchasePrice in column 69 uses ToDecimal.
                        docItem = new DocumentItem()
                        {
                            Id = docItemId,

                            Quantity = reader.ToDecimal(13),
                            ExpectedQuantity = reader.ToDecimal(14),
                            Discount = new Discount(
                                reader.ToDecimal(15),
                                (DiscountType)reader.GetInt32(52),
                                (DiscountApplyRule)reader.GetInt32(66)),
                            Price = reader.ToDecimal(17),

                            Package = Package.Default,

                            Product = new Product()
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
                                Cost = reader.ToDecimalOrZero(59),
                                Price = reader.ToDecimalOrZero(60),
                                IsTaxInclusivePrice = reader.GetBoolean(61),
                                LastPurchasePrice = reader.ToDecimal(69),
                                Markup = reader.GetDecimalOrZero(78)
                            }
                        };

                        docItems.Add(docItemId, docItem);
                        // Items join their document in the order their first row arrives, and only
                        // when newly created, so no item is listed twice.
                        document.Items.Add(docItem);
                    }

                    // TaxAmount
                    if (!reader.IsDBNull(18))
                    {
                        // The item tax is read from columns 18 to 23 and is skipped entirely when
                        // column 18 is DBNull.
                        var taxId = reader.GetValue(18);

                        // Example: item 10 with tax 2 gives the key "10-2"; a second row for the
                        // same pair, such as one repeated by the product tax join, is skipped.
                        var itemTaxKey = $"{docItem.Id}-{taxId}";

                        if (!taxes.Contains(itemTaxKey))
                        {
                            taxes.Add(itemTaxKey);

                            // Rate, IsFixed and IsTaxOnTotal are read with GetDecimal and
                            // GetBoolean without null checks, so columns 21 to 23 must hold values
                            // whenever column 18 does.
                            Tax tax = new Tax()
                            {
                                Id = taxId,
                                Code = reader.GetNullableString(19),
                                Name = reader.GetNullableString(20),
                                Rate = reader.GetDecimal(21),
                                IsFixed = reader.GetBoolean(22),
                                IsTaxOnTotal = reader.GetBoolean(23)
                            };

                            // Each item receives its own Tax objects; the same tax id on two items
                            // produces two instances.
                            docItem.Taxes.Add(tax);
                        }
                    }

                    // ProductTax
                    if (!reader.IsDBNull(79))
                    {
                        // The product tax is read from columns 79 to 84 and goes to the item's
                        // product rather than to the item.
                        var taxId = reader.GetValue(79);

                        // Example: item 10, product 5, tax 2 gives the key "10-5-2". This set is
                        // separate from the item-tax set, so one tax id can appear both as an item
                        // tax and as a product tax.
                        var productTaxKey = $"{docItem.Id}-{docItem.Product.Id}-{taxId}";

                        if (!productTaxes.Contains(productTaxKey))
                        {
                            productTaxes.Add(productTaxKey);

                            Tax tax = new Tax()
                            {
                                Id = taxId,
                                Code = reader.GetNullableString(80),
                                Name = reader.GetNullableString(81),
                                Rate = reader.GetDecimal(82),
                                IsFixed = reader.GetBoolean(83),
                                IsTaxOnTotal = reader.GetBoolean(84)
                            };

                            // Because every item holds its own Product, product taxes are attached
                            // per item and not per distinct product.
                            docItem.Product.Taxes.Add(tax);
                        }
                    }
                }
            }

            // Documents come back in the dictionary's enumeration order; an empty reader gives an
            // empty collection.
            return documents.Values;
        }
    }
}
