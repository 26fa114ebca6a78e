using Brinevex.Common.Text;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Brinevex.Pos.Core.Validation
{
    /// <summary>
    /// Checks the rules declared on the model's properties as validation attributes, such as
    /// Required and MaxLength.
    /// </summary>
    public class AttributeValidator<T>
    {
        /// <summary>
        /// Always returns a result holding the item. When a rule fails, Error is the translated
        /// title of the first failing rule ("Validations.{Rule}.Error", for example
        /// "Validations.Required.Error") and Message lists every failure.
        /// </summary>
        public virtual ValidationResult Validate(T input)
        {
            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>();

            var result = new ValidationResult
            {
                Data = input,
                IsValid = Validator.TryValidateObject(input, new ValidationContext(input), errors, true)
            };

            if (!result.IsValid)
            {
                result.Error = TranslationService.GetTranslation(GetErrorKey(input, errors[0]));
                result.Message = string.Join(" ", errors.Select(x => x.ErrorMessage));
            }

            return result;
        }

        /// <summary>
        /// Yields a result for each invalid item only; valid items give nothing.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate(IEnumerable<T> input)
        {
            foreach (var item in input)
            {
                var result = this.Validate(item);

                if (!result.IsValid)
                {
                    yield return result;
                }
            }
        }

        private static string GetErrorKey(T input, System.ComponentModel.DataAnnotations.ValidationResult error)
        {
            var property = input.GetType().GetProperty(error.MemberNames.FirstOrDefault() ?? string.Empty);
            var attribute = property?.GetCustomAttributes<ValidationAttribute>(true).FirstOrDefault(x => !x.IsValid(property.GetValue(input)));

            if (attribute == null)
            {
                return "Validations.Error";
            }

            var rule = attribute.GetType().Name;

            return "Validations." + rule.Substring(0, rule.Length - "Attribute".Length) + ".Error";
        }
    }
}
