/*
 * Validates companies with the attribute-based rules. Both overrides, for a single company and for
 * a list, only pass through to the AttributeValidator base methods.
 */
using Brinevex.Pos.Core.Models;
using Brinevex.Pos.Core.Validation;
using System.Collections.Generic;

namespace Brinevex.Networking.Validators
{
    public class CompanyValidator : AttributeValidator<Company>
    {
        public override ValidationResult Validate(Company input)
        {
            var result = base.Validate(input);

            return result;
        }

        public override IEnumerable<ValidationResult> Validate(IEnumerable<Company> input)
        {
            return base.Validate(input);
        }
    }
}
