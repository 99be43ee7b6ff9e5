using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WinRestBooking.Unified
{
    /// <summary>
    /// Text helpers of the screens: money, HTML content and Portuguese postal code and tax number checks.
    /// </summary>
    public static class UnifiedUtils
    {
        /// <summary>
        /// The value as money in the culture, e.g. 12.5 in pt-PT gives "12,50 €"; withoutDecimals
        /// rounds to whole units.
        /// </summary>
        public static string GetCurrencyString(decimal value, string culture, bool withoutDecimals)
        {
            return value.ToString(withoutDecimals ? "C0" : "C", new CultureInfo(culture));
        }

        /// <summary>
        /// The text of an HTML fragment: line and paragraph breaks become new lines, other tags go
        /// and entities are decoded.
        /// </summary>
        public static string GetHtmlContent(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return "";
            }
            string text = Regex.Replace(html, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", "");
            return WebUtility.HtmlDecode(text).Trim();
        }

        /// <summary>
        /// A Portuguese postal code is four digits, a hyphen and three digits, e.g. "1200-195".
        /// </summary>
        public static bool ValidatePortuguesePostalCode(string postalCode)
        {
            return postalCode != null && Regex.IsMatch(postalCode, @"^\d{4}-\d{3}$");
        }

        /// <summary>
        /// A Portuguese tax number has nine digits, a known first digit and a modulo-11 check digit.
        /// </summary>
        public static bool ValidatePortugueseTaxId(string taxId)
        {
            if (taxId == null || !Regex.IsMatch(taxId, @"^([1235689]\d|45|7\d)\d{7}$"))
            {
                return false;
            }
            int sum = taxId.Take(8).Select((c, i) => (c - '0') * (9 - i)).Sum();
            int check = 11 - sum % 11;
            return (check >= 10 ? 0 : check) == taxId[8] - '0';
        }
    }
}
