using Brinevex.Pos.Loyalty.Models;
using Brinevex.Pos.Loyalty.Networking.Data;

namespace Brinevex.Pos.Loyalty.Networking
{
    public class LoyaltyService
    {
        private PromotionRepository promotionRepository = new PromotionRepository();

        /// <summary>
        /// Inserts a promotion without an id and sets its new id; updates one with an id.
        /// </summary>
        public void Save(Promotion promotion)
        {
            if (promotion.Id == null)
            {
                promotion.Id = promotionRepository.Insert<int>(promotion, "Id");
            }
            else
            {
                promotionRepository.Update(promotion);
            }
        }
    }
}
