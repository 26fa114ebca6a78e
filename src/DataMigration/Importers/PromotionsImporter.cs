/*
 * Copies every source promotion into the target as a new record. The whole list is validated
 * first, and any failure throws one combined ValidationException. Nothing is matched against
 * existing target promotions, and no id map is filled.
 */
using Brinevex.Pos.Core;
using Brinevex.Pos.Loyalty.Models;
using Brinevex.Pos.Loyalty.Networking;
using System.Linq;
using System.Text;

namespace DataMigration.Importers
{
    [Importer(ImportOrder.Promotions)]
    public class PromotionsImporter : IDataImporter
    {
        private static PromotionValidator validator = new PromotionValidator();

        public string DisplayMessage => "Importing promotions...";

        public void Import(in ImportContext context)
        {
            var promotions = context.Source.LoyaltyService.GetPromotions().ToList();

            StringBuilder errors = new StringBuilder();

            foreach (var result in validator.Validate(promotions))
            {
                errors.AppendLine($"Promotion \"{(result.Data as Promotion).Name}\": {result.Message}");
            }
            if (errors.Length > 0)
            {
                throw new ValidationException(errors.ToString());
            }

            foreach (var id in promotions.Select(x => x.Id))
            {
                // Each promotion is reloaded from the source by id, and that reloaded object, not
                // the listed one, is saved.
                var promotion = context.Source.LoyaltyService.GetPromotion(id);

                promotion.Id = null;

                context.Target.LoyaltyService.Save(promotion);
            }
        }
    }
}
