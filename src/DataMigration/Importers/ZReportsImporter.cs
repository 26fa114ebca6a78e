/*
 * Copies every source Z report into the target and re-points each report's first and last document
 * ids at the target documents that carry the same document numbers. After all reports are
 * inserted, the target's documents are clocked out and UpdateZReportForAllPayments runs, so both
 * calls come after every insert.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System;
using System.Linq;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.ZReports)]
    public class ZReportsImporter : IDataImporter
    {
        public string DisplayMessage => "Importing Z reports...";
        public void Import(in ImportContext context)
        {
            // The query window runs from 1970 to 100 years past today; reports dated outside it
            // are not copied.
            var zReports = context.Source.ReportingService.GetZReports(new DateTime(1970, 1, 1), DateTime.Today.AddYears(100)).ToList();

            foreach (var zReport in zReports)
            {
                var targetZReport = CopyFrom(context, zReport);

                context.Target.ZReportService.Insert(targetZReport);
            }

            context.Target.DocumentHelperService.ClockOutAllDocuments();
            context.Target.DocumentHelperService.UpdateZReportForAllPayments();
        }

        private ZReport CopyFrom(ImportContext context, ZReport z)
        {
            // If the start document no longer exists in the source, the document at the id the
            // helper gives as next is used. The end document falls back the same way to the
            // previous id.
            Document fromDocument
                = context.Source.DocumentService.GetDocument(z.FromDocumentId)
                ?? context.Source.DocumentService.GetDocument(context.Source.DocumentHelperService.GetNextDocumentId(z.FromDocumentId));

            Document toDocument
                = context.Source.DocumentService.GetDocument(z.ToDocumentId)
                ?? context.Source.DocumentService.GetDocument(context.Source.DocumentHelperService.GetPreviousDocumentId(z.ToDocumentId));

            Document targetFromDocument = null;
            Document targetToDocument = null;

            if (fromDocument != null)
            {
                targetFromDocument = context.Target.DocumentService.GetDocuments(new DocumentSearchParameters
                {
                    DocumentNumber = fromDocument.Number,
                    Start = new DateTime(1970, 1, 1),
                    End = DateTime.Today.AddYears(100)
                }).FirstOrDefault();
            }

            if (toDocument != null)
            {
                // When no target document has the end number, the target start document is used
                // instead.
                targetToDocument = context.Target.DocumentService.GetDocuments(new DocumentSearchParameters
                {
                    DocumentNumber = toDocument.Number,
                    Start = new DateTime(1970, 1, 1),
                    End = DateTime.Today.AddYears(100)
                }).FirstOrDefault() ?? targetFromDocument;
            }

            // An unresolved start or end document becomes id 0.
            return new ZReport()
            {
                CashRegister = context.Target.CashRegisterService.Current,
                FromDocumentId = targetFromDocument?.Id ?? 0,
                Number = z.Number,
                DateCreated = z.DateCreated,
                ToDocumentId = targetToDocument?.Id ?? 0
            };
        }
    }
}
