/*
 * Validates payment types using only the attribute-based rules of AttributeValidator.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Validation;

namespace Brinevex.Networking.Validators
{
    public class PaymentTypeValidator : AttributeValidator<PaymentType>
    {

    }
}
