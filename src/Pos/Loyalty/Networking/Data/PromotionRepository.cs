/*
 * Stores promotions through the general entity repository base.
 */
using Brinevex.Data;
using Brinevex.Pos.Loyalty.Models;

namespace Brinevex.Pos.Loyalty.Networking.Data
{
    public class PromotionRepository : EntityRepository<Promotion>
    {
    }
}
