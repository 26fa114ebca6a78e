using Brinevex.Data.SQLite;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using Brinevex.Storage.Local.Data;
using System;
using System.Linq;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.Documents)]
    public class DocumentsImporter : IDataImporter
    {
        public string DisplayMessage => "Importing documents...";

        public void Import(in ImportContext context)
        {
            var sourceDocuments = context.Source.DocumentService;

            // The search leaves out the payments, so each document is read again by id.
            var documents = sourceDocuments.GetDocuments(new DocumentSearchParameters())
                .OrderBy(x => Convert.ToInt64(x.Id))
                .Select(x => sourceDocuments.GetDocument(x.Id))
                .ToList();

            // Both schemas seed the same document types. Each document takes the target's type of
            // the same id, whose category the target compares with its own to set the register.
            var documentTypes = context.Target.DocumentService.GetDocumentTypes().ToList();

            // Every document is mapped before any is written, so an id missing from a map throws
            // with the target untouched.
            foreach (var document in documents)
            {
                // An imported document keeps its number, which the Z reports are matched by.
                document.IsImported = true;
                document.DocumentType = documentTypes.First(x => Convert.ToInt64(x.Id) == Convert.ToInt64(document.DocumentType.Id));
                document.User.Id = context.Users[document.User.Id];

                if (document.Customer != null)
                {
                    document.Customer.Id = context.Customers[document.Customer.Id];
                }

                foreach (var item in document.Items)
                {
                    item.Product.Id = context.Products[item.Product.Id];

                    foreach (var tax in item.Taxes)
                    {
                        tax.Id = context.Taxes[tax.Id];
                    }
                }

                foreach (var payment in document.Payments)
                {
                    payment.PaymentType.Id = context.PaymentTypes[payment.PaymentType.Id];
                    // The source reads no creation date for a payment; its date stands in.
                    payment.DateCreated = payment.Date;
                }
            }

            foreach (var document in documents)
            {
                context.Target.DocumentService.InsertDocument(document);
            }

            // The target counts one per copied document; each of its counters goes on from the
            // source's counter of the same type and year, which voided documents leave higher.
            var sourceCounters = SQLiteRepositoryInitializer.Init<CounterRepository>(context.Source.DatabaseFile);
            var targetCounters = new Brinevex.Networking.Data.MigrationCounterRepository();

            foreach (var key in documents.Select(x => new { x.DocumentType.Code, x.Date.Year }).Distinct())
            {
                var value = (int)sourceCounters.GetValue($"Document.{key.Code}.{key.Year}");
                var counter = targetCounters.GetById($"{key.Code}_{key.Year}");

                if (counter.Value < value)
                {
                    counter.Value = value;
                    targetCounters.Update(counter);
                }
            }
        }
    }
}
