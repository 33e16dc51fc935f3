/*
 * Builds review, support and versions links, choosing the French base address only when the
 * trimmed language code equals "fr" ignoring case, and English otherwise. All three methods clean
 * their inputs the same way before adding the tracking parameters, so a change to those rules has
 * to be made in each of them.
 */
using System;
using System.Linq;

namespace QuaneVo.Core.Licensing
{
    public static partial class ReviewLink
    {
        public const string BaseUrlFr     = "https://www.lanlatia.example/quanevo/";
        public const string BaseUrlEn     = "https://www.lanlatia.example/en/quanevo/";
        
        public const string VersionsUrlFr = "https://www.lanlatia.example/quanevo/versions/";
        public const string VersionsUrlEn = "https://www.lanlatia.example/en/quanevo/versions/";
        
        public const string SupportUrlFr = "https://www.lanlatia.example/contact/";
        public const string SupportUrlEn = "https://www.lanlatia.example/en/contact/";

        public static string BuildReviewUrl(string languageCode, string appVersion, string medium)
        {
            var baseUrl = string.Equals(languageCode?.Trim(), "fr", StringComparison.OrdinalIgnoreCase) ? BaseUrlFr : BaseUrlEn;
            // Version text that does not match the three-part pattern, such as "1.2" or
            // "1.2.3-beta", drops the v parameter entirely instead of being escaped, so only
            // digits and dots ever reach the query.
            var safeVersion = !string.IsNullOrWhiteSpace(appVersion) && SemVerRx().IsMatch(appVersion.Trim()) ? "&v=" + appVersion.Trim() : string.Empty;
            var rawMedium = (medium ?? "app").ToLowerInvariant();
            // Filtering after lowercasing turns "Pop-Up Menu" into "popupmenu"; no surviving
            // character needs URL encoding.
            var safeMedium = new string(rawMedium.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
            if (safeMedium.Length > 40) safeMedium = safeMedium.Substring(0, 40);
            // A medium made only of symbols, such as "--", filters to empty and gets the same
            // default as a null medium.
            if (safeMedium.Length == 0) safeMedium = "app";

            return $"{baseUrl}?src=app{safeVersion}&utm_source=app&utm_medium={safeMedium}#reviews";
        }

        public static string BuildSupportUrl(string languageCode, string appVersion, string medium)
        {
            var baseUrl = string.Equals(languageCode?.Trim(), "fr", StringComparison.OrdinalIgnoreCase) ? SupportUrlFr : SupportUrlEn;
            var safeVersion = !string.IsNullOrWhiteSpace(appVersion) && SemVerRx().IsMatch(appVersion.Trim()) ? "&v=" + appVersion.Trim() : string.Empty;
            var rawMedium = (medium ?? "app").ToLowerInvariant();
            var safeMedium = new string(rawMedium.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
            if (safeMedium.Length > 40) safeMedium = safeMedium.Substring(0, 40);
            if (safeMedium.Length == 0) safeMedium = "app";

            // Unlike the other two links, this one adds a product parameter and has no fragment.
            return $"{baseUrl}?product=quanevo&src=app{safeVersion}&utm_source=app&utm_medium={safeMedium}";
        }

        public static string BuildVersionsUrl(string languageCode, string appVersion, string medium)
        {
            var baseUrl = string.Equals(languageCode?.Trim(), "fr", StringComparison.OrdinalIgnoreCase) ? VersionsUrlFr : VersionsUrlEn;
            var safeVersion = !string.IsNullOrWhiteSpace(appVersion) && SemVerRx().IsMatch(appVersion.Trim()) ? "&v=" + appVersion.Trim() : string.Empty;
            var rawMedium = (medium ?? "app").ToLowerInvariant();
            var safeMedium = new string(rawMedium.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
            if (safeMedium.Length > 40) safeMedium = safeMedium.Substring(0, 40);
            if (safeMedium.Length == 0) safeMedium = "app";

            return $"{baseUrl}?src=app{safeVersion}&utm_source=app&utm_medium={safeMedium}";
        }

        [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,4}\.\d{1,4}\.\d{1,6}$")]
        private static partial System.Text.RegularExpressions.Regex SemVerRx();
    }
}
