/*
 * Accepts an access token only as text made entirely of lowercase hexadecimal digits, at least six
 * long. Any other value, including null, gets the InvalidToken message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Check if token is valid or probably invalid (tokens must have > 5h length and are hex-format)
    /// </summary>
    public class TokenValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Five fixed digits plus one or more further digits means six or more in total, and
            // uppercase letters fail. For example, 'abc12' (five digits) fails and 'abc123'
            // passes.
            var regex = new Regex(@"^[0-9a-f]{5}[0-9a-f]+$");
            var result = new ValidationResult(false, Texts.InvalidToken);
            if (value == null)
                return result;
            var match = regex.Match(value.ToString());
            if (match == null || match == Match.Empty)
            {
                return result;
            }
            return ValidationResult.ValidResult;
        }
    }
}
