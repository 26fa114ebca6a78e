/*
 * Reads promotions from a local data file. The constructor hands the file to the LocalService base
 * and gets the promotion repository from it; the two read methods then return either every
 * promotion or the one with a given id.
 */
using Brinevex.Pos.Loyalty.Local.Data;
using Brinevex.Pos.Loyalty.Models;
using Brinevex.Storage.Local.Services;
using System;
using System.Collections.Generic;

namespace Brinevex.Pos.Loyalty.Local
{
    public class LoyaltyService : LocalService
    {
        private PromotionRepository promotionRepository;

        public LoyaltyService(String dataFile) : base(dataFile)
        {
            this.promotionRepository = this.InitializeRepository<PromotionRepository>();
        }

        public IEnumerable<Promotion> GetPromotions()
        {
            return this.promotionRepository.All();
        }

        /// <summary>
        /// Returns the promotion with the given id, or null when there is none.
        /// </summary>
        public Promotion GetPromotion(object id)
        {
            return this.promotionRepository.GetById(id);
        }
    }
}
