/*
 * Declares the Promotion validator and adds nothing to AttributeValidator<Promotion>.
 */
using Brinevex.Pos.Core.Validation;
using Brinevex.Pos.Loyalty.Models;

namespace Brinevex.Pos.Loyalty.Networking
{
    public class PromotionValidator : AttributeValidator<Promotion>
    {

    }
}
