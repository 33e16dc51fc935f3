/*
 * Carries a license state and renders it as a one-line summary in English, French or Spanish,
 * falling back to English for any other code.
 */
namespace QuaneVo.Core.Licensing;

public sealed record LicenseStatus(
    bool IsActivated,
    LicenseValidationStatus ValidationStatus,
    LicenseEdition Edition,
    string HolderDisplay,
    string SummaryText,
    bool IsPerpetual,
    DateTimeOffset? UpdatesUntilUtc = null,
    string? ErrorMessage = null,
    int Seats = 1)
{
    public string GetLocalizedSummary(string languageCode)
    {
        // A null code becomes "en". Matching is exact after trimming and lower-casing, so 'FR '
        // matches French while 'fr-CA' gets English.
        var lang = (languageCode ?? "en").Trim().ToLowerInvariant();
        if (!IsActivated)
        {
            return lang switch
            {
                "fr" => "QuaneVo · Évaluation Pro (100 % local, ES256 natif)",
                "es" => "QuaneVo · Evaluación Pro (100 % local, ES256 nativo)",
                _ => "QuaneVo · Pro Evaluation (100% Local, ES256 Native Gate)"
            };
        }

        // An update end in the year 2099 or later is shown as lifetime instead of as a date.
        var lifetime = UpdatesUntilUtc.HasValue && UpdatesUntilUtc.Value.Year >= 2099;
        // Any count of 1 or less prints the singular label; Seats 3 gives '3 seats' in English.
        var seatsLabel = lang switch
        {
            "fr" => Seats > 1 ? $"{Seats} postes" : "1 poste",
            "es" => Seats > 1 ? $"{Seats} equipos" : "1 equipo",
            _ => Seats > 1 ? $"{Seats} seats" : "1 seat"
        };

        var editionLabel = lifetime
            ? lang switch
            {
                "fr" => $"{Edition} (À vie · {seatsLabel})",
                "es" => $"{Edition} (De por vida · {seatsLabel})",
                _ => $"{Edition} (Lifetime · {seatsLabel})"
            }
            : lang switch
            {
                "fr" => $"{Edition} ({seatsLabel} · MAJ jusqu'au {UpdatesUntilUtc:yyyy-MM-dd})",
                "es" => $"{Edition} ({seatsLabel} · act. hasta {UpdatesUntilUtc:yyyy-MM-dd})",
                _ => $"{Edition} ({seatsLabel} · updates until {UpdatesUntilUtc:yyyy-MM-dd})"
            };
        return $"QuaneVo {editionLabel} · {HolderDisplay}";
    }
}
