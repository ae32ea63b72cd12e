/*
 * Checks e-mail text for WPF bindings. Validate tests the address against a regex and rejects a
 * domain that the static DomainCache marks as false. CheckMX separately asks a public DNS JSON
 * resolver whether the domain has an MX record. Validate never makes a network call and only reads
 * the cache.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Basic regex mail validator implemented as ValidationRule
    /// </summary>
    public class GenericEmailAddressValidationRule : ValidationRule
    {
        /// <summary>
        /// Returns the cached answer when there is one. Otherwise the domain counts as mail-capable
        /// when the JSON reply has Status 0 (the DNS no-error code) and a non-blank first Answer
        /// data field. Network and parse errors surface as exceptions from the returned task.
        /// </summary>
        public static async Task<bool> CheckMX(string domain)
        {
            if (DomainCache.ContainsKey(domain))
                return DomainCache[domain];
            string mxQueryUrl = "https://dns.google.com/resolve?name=" + domain + "&type=MX";
            using (var wc = new WebClient())
            {
                var jsonStr = await wc.DownloadStringTaskAsync(mxQueryUrl);
                JObject res = JObject.Parse(jsonStr);
                var mxStatus = (int)res.SelectToken("Status");
                if (mxStatus == 0)
                {
                    var mxAnswer = (string)res.SelectToken("Answer[0].data");
                    if (!string.IsNullOrWhiteSpace(mxAnswer))
                        return true;
                }
                return false;
            }
        }
        public virtual string TextMember { get; set; } = "EmailInvalid";

        public static Dictionary<string, bool> DomainCache = new Dictionary<string, bool>();

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var regex = new Regex(@"^[\w-/+\.]+@([\w-]+\.)+[\w-][\w-]+$");
            // Empty or whitespace text, and any value that is not a string, counts as valid, so a
            // required-field check has to come from another rule.
            if (string.IsNullOrWhiteSpace(value as string))
                return ValidationResult.ValidResult;
            var match = regex.Match(value.ToString());
            // On a mismatch the message is looked up in Texts by the key in TextMember, so a
            // subclass changes the message by overriding that key. A blank key gives an empty
            // message.
            if (match == null || match == Match.Empty)
            {
                //Try to find translated string
                return new ValidationResult(false, string.IsNullOrWhiteSpace(TextMember) ? string.Empty : Texts.ResourceManager.GetString(TextMember, Texts.Culture));
            }
            else
            {
                var domain = value.ToString().Split('@')[1].Trim();
                // Only a cached false rejects the address; a domain the cache has never seen is
                // accepted.
                if (DomainCache.ContainsKey(domain) && !DomainCache[domain])
                {
                    return new ValidationResult(false, Texts.EmailDomainInvalid);
                }
            }
            return ValidationResult.ValidResult;
        }
    }
    public class LoginEmailAddressValidationRule : GenericEmailAddressValidationRule
    {
        /// <summary>
        /// Only the resource key for the mismatch message changes; both checks are inherited
        /// unchanged.
        /// </summary>
        public override string TextMember { get; set; } = "EmailHelp";
        public LoginEmailAddressValidationRule() : base() { }
    }
}
