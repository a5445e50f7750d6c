using System.Globalization;
using System.Text.RegularExpressions;

namespace GraphConnector.Helpers
{
    /// <summary>
    /// Text helpers for log masking and dashboard display.
    /// </summary>
    public static class StringHelpers
    {
        private const string EmailMask = "***@***";

        private const string GuidMask = "********-****-****-****-************";

        private static readonly Regex EmailAddressRegex = new Regex(
            @"[A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
            RegexOptions.Compiled);

        private static readonly Regex GuidRegex = new Regex(
            @"\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}?",
            RegexOptions.Compiled);

        /// <summary>
        /// Replaces every e-mail address in the text with a mask.
        /// </summary>
        public static string HideEmailAddresses(string value)
        {
            return string.IsNullOrEmpty(value) ? value : EmailAddressRegex.Replace(value, EmailMask);
        }

        /// <summary>
        /// Replaces every GUID, such as an Entra ID, in the text with a mask.
        /// </summary>
        public static string HideGuids(string value)
        {
            return string.IsNullOrEmpty(value) ? value : GuidRegex.Replace(value, GuidMask);
        }

        /// <summary>
        /// Replaces every recognized identifier, e-mail addresses and GUIDs, in the text with a mask.
        /// </summary>
        public static string HideRecognizedIdentifiers(string value)
        {
            return HideGuids(HideEmailAddresses(value));
        }

        /// <summary>
        /// Splits PascalCase text into capitalized words: "ErrorInSchemaRegistration" reads "Error In Schema Registration".
        /// </summary>
        public static string PascalCaseToCapitalizedText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var text = Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            return char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
        }
    }
}
