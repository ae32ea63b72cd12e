/*
 * Requires a boolean to be true. The value is read either directly or through a binding
 * expression's resolved source property, and null counts as checked.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// WARNING: Expects BindingExpression in value, NOT the value itself
    /// </summary>
    public class CheckedValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var isChecked = false;
            // When the rule receives the binding expression itself, the current source value is
            // read by reflection from the property that the binding resolved to.
            var bindingExpression = value as BindingExpression;
            if (bindingExpression != null)
            {
                //Get value from source property
                var res = bindingExpression.ResolvedSource;
                var prop = bindingExpression.ResolvedSourcePropertyName;
                if (res != null && prop != null)
                {
                    var reflProp = res.GetType().GetProperty(prop);
                    var val = reflProp.GetValue(res);
                    // Null counts as checked, so only an explicit false fails; a value that is not
                    // a bool makes the cast throw.
                    isChecked = val == null || (bool)val;
                }
            }
            else { isChecked = value == null || (bool)value; }
            return isChecked
                ? ValidationResult.ValidResult
                : new ValidationResult(false, Texts.ValidationFieldIsRequired);
        }
    }
}
