/*
 * Copies payment types from the source store into the target and records in context.PaymentTypes
 * which target id each source id now maps to. The whole source list is validated first, and every
 * failure goes into one ValidationException, so nothing is written if any record fails. A payment
 * type whose name already exists in the target is reused rather than saved again.
 */
using Brinevex.Networking.Validators;
using Brinevex.Pos.Core;
using Brinevex.Pos.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.AfterCleanup)]
    public class PaymentTypeImporter : IDataImporter
    {
        private static PaymentTypeValidator validator = new PaymentTypeValidator();

        public string DisplayMessage => "Importing payment types...";

        public void Import(in ImportContext context)
        {
            List<PaymentType> paymentTypes = context.Source.DocumentService.GetPaymentTypes().ToList();
            StringBuilder errors = new StringBuilder();

            foreach (var result in validator.Validate(paymentTypes))
            {
                errors.AppendLine($"Payment type \"{(result.Data as PaymentType).Name}\": {result.Message}");
            }
            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            var targetPaymentTypes = context.Target.DocumentService.GetPaymentTypes();

            foreach (var paymentType in paymentTypes)
            {
                // Matching is by exact, case-sensitive name, and the first target hit wins.
                var existing = targetPaymentTypes.FirstOrDefault(x => x.Name == paymentType.Name);

                if (existing == null)
                {
                    // Add new
                    var id = paymentType.Id;
                    // Clearing the id makes the save create a new record; the code then reads back
                    // the id that the save leaves on the object.
                    paymentType.Id = null;

                    context.Target.DocumentService.SavePaymentType(paymentType);

                    context.PaymentTypes.Add(id, paymentType.Id);
                }
                else
                {
                    context.PaymentTypes.Add(paymentType.Id, existing.Id);
                }
            }
        }
    }
}
