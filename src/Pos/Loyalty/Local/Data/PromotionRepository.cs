/*
 * Stores promotions through the SQLite data repository base.
 */
using Brinevex.Data.SQLite;
using Brinevex.Pos.Loyalty.Models;

namespace Brinevex.Pos.Loyalty.Local.Data
{
    public class PromotionRepository : DataRepository<Promotion>
    {
    }
}
