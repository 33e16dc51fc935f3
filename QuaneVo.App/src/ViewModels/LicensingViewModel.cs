/*
 * Connects the license service, the feature gate and the optional trial state to the UI. Before a
 * paid action, callers ask TryCheckProFeature or TryCheckSingleMasterExport; a refusal writes a
 * localized status line and opens the upgrade dialog with a reason. The dialog's activate and
 * clear commands change the license, refresh the summary text, and push the new tier and edition
 * to telemetry. _lastNotifiedProUnlocked holds the last Pro state reported through the callback,
 * so RefreshFromDisk only reports real changes. The link commands build a localized URL, and if it
 * can't be opened they show it in the status line instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Models;
using QuaneVo.Core.Telemetry;
using System;
using System.Collections.Generic;

namespace QuaneVo.App.ViewModels;

public sealed partial class LicensingViewModel : ObservableObject
{
    /// <summary>
    /// OpenCheckoutUrl picks this one only when the current language is French (case-insensitive);
    /// every other language gets the English page below.
    /// </summary>
    public const string DefaultCheckoutUrl = "https://www.vendor.example/quanevo/#pricing";
    public const string DefaultCheckoutUrlEn = "https://www.vendor.example/en/quanevo/#pricing";
    private readonly ILicenseService _licenseService;
    private readonly ILicenseFeatureGate _featureGate;
    private readonly ILocalizationService _localization;
    private readonly IExternalLinkOpener _linkOpener;
    /// <summary>
    /// Receives user-facing text: refusal reasons, activation results, and URLs that could not be
    /// opened.
    /// </summary>
    private readonly Action<string> _setStatus;
    /// <summary>
    /// Called with the new Pro state after activation, after clearing, or when RefreshFromDisk sees
    /// a change.
    /// </summary>
    private readonly Action<bool>? _onProStatusChanged;
    private readonly IAppTelemetryService _telemetry;
    private readonly Func<bool>? _claimFirstProActivation;
    /// <summary>
    /// When null, a master export gets no trial allowance: TryCheckSingleMasterExport refuses with
    /// the gate's own reason, and RecordTrialWavExportCompleted returns 0.
    /// </summary>
    private readonly ITrialStateService? _trialService;
    /// <summary>
    /// The Pro state last reported through _onProStatusChanged; RefreshFromDisk compares the gate
    /// with it to avoid repeat notifications.
    /// </summary>
    private bool _lastNotifiedProUnlocked;

    [ObservableProperty]
    private string _licenseKeyInput = string.Empty;

    [ObservableProperty]
    private string _licenseSummaryText;

    [ObservableProperty]
    private bool _isProModalOpen;

    [ObservableProperty]
    private string _proModalReason = string.Empty;

    [ObservableProperty]
    private string _modalFeedbackMessage = string.Empty;

    [ObservableProperty]
    private bool _isModalFeedbackError;

    /// <summary>
    /// Remembers whether a paywall or the plain upgrade command opened the dialog, so activation
    /// and checkout events can tag their source. Closing does not reset it, so a later checkout
    /// click still reports the last opening.
    /// </summary>
    private string _modalOpenedVia = "pro_modal";

    public LicensingViewModel(
        ILicenseService licenseService,
        ILicenseFeatureGate featureGate,
        ILocalizationService localization,
        IExternalLinkOpener linkOpener,
        Action<string> setStatus,
        Action<bool>? onProStatusChanged = null,
        IAppTelemetryService? telemetry = null,
        Func<bool>? claimFirstProActivation = null,
        ITrialStateService? trialService = null)
    {
        _licenseService = licenseService;
        _featureGate = featureGate;
        _localization = localization;
        _linkOpener = linkOpener;
        _setStatus = setStatus;
        _onProStatusChanged = onProStatusChanged;
        // NullAppTelemetryService is used when no service is passed, so the rest of the class
        // calls _telemetry without null checks.
        _telemetry = telemetry ?? new NullAppTelemetryService();
        _claimFirstProActivation = claimFirstProActivation;
        _trialService = trialService;
        _licenseSummaryText = _licenseService.CurrentStatus.GetLocalizedSummary(_localization.CurrentLanguage);
        // Seeds the last-reported state, so the first RefreshFromDisk notifies only if Pro changed
        // after construction.
        _lastNotifiedProUnlocked = _featureGate.IsProUnlocked;
    }

    /// <summary>
    /// Kept current by OnModalFeedbackMessageChanged, because the generated setter raises a change
    /// only for ModalFeedbackMessage itself.
    /// </summary>
    public bool HasModalFeedback => !string.IsNullOrWhiteSpace(ModalFeedbackMessage);

    public bool IsProUnlocked => _featureGate.IsProUnlocked;

    public void RefreshLocalization()
    {
        LicenseSummaryText = _licenseService.CurrentStatus.GetLocalizedSummary(_localization.CurrentLanguage);
    }

    /// <summary>
    /// Re-reads the license from DISK first — the C++ engine can be re-initialised when switching projects
    /// (a fresh plugin instance defaults to Free), which would otherwise silently drop Pro from the app.
    /// </summary>
    public void RefreshFromDisk()
    {
        _licenseService.ReloadFromDisk();
        LicenseSummaryText = _licenseService.CurrentStatus.GetLocalizedSummary(_localization.CurrentLanguage);
        var nowUnlocked = IsProUnlocked;
        // Raised every time, so bound controls re-read the gate after the reload even when no
        // transition is reported below.
        OnPropertyChanged(nameof(IsProUnlocked));
        // Only a real transition updates the telemetry context and fires the callback, so repeated
        // refreshes with the same license stay silent.
        if (_lastNotifiedProUnlocked != nowUnlocked)
        {
            _lastNotifiedProUnlocked = nowUnlocked;
            _telemetry.UpdateLicenseContext(
                TelemetrySanitizer.TierOf(_licenseService.CurrentStatus),
                TelemetrySanitizer.EditionOf(_licenseService.CurrentStatus));
            _onProStatusChanged?.Invoke(nowUnlocked);
        }
    }

    /// <summary>Alias pour le code appelé depuis les paywalls inline du MainWindow.</summary>
    public void OpenProModalWithReason(string reason, string featureBucket = "stem_cut_limit")
    {
        // Marks this opening as a paywall; ActivateLicense and OpenCheckoutUrl read the mark to
        // tag their events.
        _modalOpenedVia = "paywall";
        ProModalReason = reason;
        // Clears feedback left by an earlier activation attempt, so a freshly opened dialog shows
        // no stale error.
        ModalFeedbackMessage = string.Empty;
        IsModalFeedbackError = false;
        IsProModalOpen = true;
        _telemetry.TrackEvent("paywall_shown", new Dictionary<string, object>
        {
            ["feature"] = TelemetrySanitizer.SanitizeClosedToken(
                featureBucket,
                "other",
                36)
        });
    }

    public bool TryCheckProFeature(ProFeature feature)
    {
        // On refusal, the decision's reason key becomes both the status line and the dialog
        // reason, and the feature is mapped to its telemetry bucket.
        var decision = _featureGate.Evaluate(feature);
        if (decision.IsAllowed)
        {
            return true;
        }

        var reason = _localization.GetString(decision.ReasonKey);
        _setStatus(reason);
        OpenProModalWithReason(reason, FeatureBucketOf(feature));
        return false;
    }

    /// <summary>
    /// Gate d'un export master : Free peut consommer un export WAV essai, pas FLAC.
    /// </summary>
    public bool TryCheckSingleMasterExport(ExportFormat format, out bool isTrialWavExport, out int trialExportsRemaining)
    {
        // Both outputs are zeroed first, so every return path leaves them defined; a Pro user gets
        // true with isTrialWavExport false.
        isTrialWavExport = false;
        trialExportsRemaining = 0;
        var decision = _featureGate.Evaluate(ProFeature.LosslessMasterExport);
        if (decision.IsAllowed)
        {
            return true;
        }

        // Trials are considered only after the gate refuses. With 2 left, WAV returns true with
        // isTrialWavExport true and trialExportsRemaining 2. FLAC is refused with a hint quoting
        // the remaining exports, the free limit and the trial days. With 0 left, or with no trial
        // service, both formats fall through to the gate's reason.
        if (_trialService != null)
        {
            var snapshot = _trialService.Refresh();
            if (format == ExportFormat.Wav && snapshot.ExportTrialsRemaining > 0)
            {
                isTrialWavExport = true;
                trialExportsRemaining = snapshot.ExportTrialsRemaining;
                return true;
            }

            if (format == ExportFormat.Flac && snapshot.ExportTrialsRemaining > 0)
            {
                var hint = _localization.Format(
                    "ProGate.ExportFlacTrialHint",
                    snapshot.ExportTrialsRemaining,
                    snapshot.ExportTrialFreeLimit,
                    snapshot.TrialDaysRemaining);
                _setStatus(hint);
                OpenProModalWithReason(hint, "export_master");
                return false;
            }
        }

        var reason = _localization.GetString(decision.ReasonKey);
        _setStatus(reason);
        OpenProModalWithReason(reason, "export_master");
        return false;
    }

    /// <summary>Consomme un export d'essai WAV après rendu réussi.</summary>
    public int RecordTrialWavExportCompleted(int remainingBefore)
    {
        // Pro users, and setups without a trial service, consume nothing and get 0.
        if (_trialService == null || IsProUnlocked)
        {
            return 0;
        }

        var snapshot = _trialService.Refresh();
        // Consumes only if the count has not already dropped below the value seen at check time.
        // With remainingBefore 3, a snapshot of 3 consumes one export; a snapshot of 2 means one
        // was already taken, so nothing more is consumed.
        if (snapshot.ExportTrialsRemaining >= remainingBefore)
        {
            // The out argument overwrites snapshot, so the count returned below is the one after
            // consumption; the call's boolean result is ignored.
            _trialService.TryConsumeExportTrial(false, out snapshot);
        }

        return snapshot.ExportTrialsRemaining;
    }

    private static string FeatureBucketOf(ProFeature feature)
    {
        // Maps features to the fixed bucket names sent with paywall_shown; any feature not listed
        // reports "other".
        return feature switch
        {
            ProFeature.LosslessMasterExport => "export_master",
            ProFeature.DistributionPackExport => "export_pack",
            ProFeature.AlbumBatchExport => "album_batch",
            ProFeature.UnlimitedSessionSave => "session_save",
            ProFeature.NeuralStemPacks => "neural_stems",
            _ => "other"
        };
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        // The summary and IsProUnlocked are refreshed before the branch, so the bound text is
        // current after both a success and a failure.
        var status = _licenseService.ActivateKey(LicenseKeyInput);
        LicenseSummaryText = _licenseService.CurrentStatus.GetLocalizedSummary(_localization.CurrentLanguage);
        OnPropertyChanged(nameof(IsProUnlocked));

        if (status.IsActivated)
        {
            ModalFeedbackMessage = string.Empty;
            IsModalFeedbackError = false;
            _setStatus(LicenseSummaryText);
            LicenseKeyInput = string.Empty;
            IsProModalOpen = false;
            // Recording the new state here keeps a later RefreshFromDisk from reporting the same
            // transition again.
            _lastNotifiedProUnlocked = IsProUnlocked;
            var tier = TelemetrySanitizer.TierOf(_licenseService.CurrentStatus);
            var edition = TelemetrySanitizer.EditionOf(_licenseService.CurrentStatus);
            _telemetry.UpdateLicenseContext(tier, edition);
            // With no claim callback, the event reports is_first as false.
            var isFirst = _claimFirstProActivation?.Invoke() ?? false;
            _telemetry.TrackEvent(
                "pro_activated",
                new Dictionary<string, object>
                {
                    ["plan"] = edition,
                    ["via"] = _modalOpenedVia == "paywall" ? "paywall" : "pro_modal",
                    ["is_first"] = isFirst
                });
            _onProStatusChanged?.Invoke(IsProUnlocked);
            return;
        }

        // A service error message is shown as given; a blank one falls back to the generic
        // invalid-key text. The dialog stays open with the key still entered so it can be
        // corrected.
        var message = string.IsNullOrWhiteSpace(status.ErrorMessage)
            ? _localization.GetString("ProGate.InvalidKey")
            : status.ErrorMessage;
        ModalFeedbackMessage = message;
        IsModalFeedbackError = true;
        _setStatus(message);
    }

    [RelayCommand]
    private void ClearLicense()
    {
        // Unlike RefreshFromDisk, this always fires the callback and sets the telemetry context to
        // free, without checking whether Pro actually changed.
        _licenseService.ClearLicense();
        LicenseSummaryText = _licenseService.CurrentStatus.GetLocalizedSummary(_localization.CurrentLanguage);
        ModalFeedbackMessage = string.Empty;
        IsModalFeedbackError = false;
        OnPropertyChanged(nameof(IsProUnlocked));
        _lastNotifiedProUnlocked = IsProUnlocked;
        _telemetry.UpdateLicenseContext("free", "free");
        _onProStatusChanged?.Invoke(IsProUnlocked);
        _setStatus(LicenseSummaryText);
    }

    [RelayCommand]
    private void OpenProModal()
    {
        // Opens the dialog with the default subtitle as the reason; unlike the paywall path, it
        // records no paywall_shown event.
        _modalOpenedVia = "pro_modal";
        ProModalReason = _localization.GetString("ProModal.Subtitle");
        ModalFeedbackMessage = string.Empty;
        IsModalFeedbackError = false;
        IsProModalOpen = true;
    }

    [RelayCommand]
    private void CloseProModal()
    {
        IsProModalOpen = false;
    }

    [RelayCommand]
    private void OpenCheckoutUrl()
    {
        var checkoutUrl = string.Equals(_localization.CurrentLanguage, "fr", StringComparison.OrdinalIgnoreCase)
            ? DefaultCheckoutUrl
            : DefaultCheckoutUrlEn;
        _telemetry.TrackEvent("checkout_clicked", new Dictionary<string, object>
        {
            ["surface"] = _modalOpenedVia == "paywall" ? "paywall" : "pro_modal"
        });
        // If the browser can't be opened, the URL is put in the status line so the user can still
        // see it.
        if (!_linkOpener.TryOpenUrl(checkoutUrl))
        {
            _setStatus(checkoutUrl);
        }
    }

    /// <summary>
    /// Avis public — surface `guide_menu`, `pro_modal` ou `whats_new`.
    /// </summary>
    [RelayCommand]
    private void OpenReviewUrl(string? surface)
    {
        // Any other surface, including null, becomes "app", so both the event and the URL carry
        // only a known token.
        var normalized = surface is "guide_menu" or "pro_modal" or "whats_new"
            ? surface
            : "app";
        var url = ReviewLink.BuildReviewUrl(_localization.CurrentLanguage, BuildMetadata.AppVersion, normalized);
        _telemetry.TrackEvent("review_link_clicked", new Dictionary<string, object>
        {
            ["surface"] = normalized
        });
        if (!_linkOpener.TryOpenUrl(url))
        {
            _setStatus(url);
        }
    }

    /// <summary>
    /// Page support — surface menu Guide (`guide_menu`) ou avertissement Pro (`pro_modal`).
    /// </summary>
    [RelayCommand]
    private void OpenSupportUrl(string? surface)
    {
        // Same rule as for reviews, but whats_new is not accepted here and becomes "app".
        var normalized = surface is "guide_menu" or "pro_modal" ? surface : "app";
        var url = ReviewLink.BuildSupportUrl(_localization.CurrentLanguage, BuildMetadata.AppVersion, normalized);
        _telemetry.TrackEvent("support_link_clicked", new Dictionary<string, object>
        {
            ["surface"] = normalized
        });
        if (!_linkOpener.TryOpenUrl(url))
        {
            _setStatus(url);
        }
    }

    /// <summary>
    /// Historique / versions antérieures → page website QuaneVo.
    /// </summary>
    [RelayCommand]
    private void OpenVersionsUrl(string? surface)
    {
        // Accepts session_menu in place of guide_menu; unlike the review and support commands, it
        // records no click event.
        var normalized = surface is "session_menu" or "pro_modal" ? surface : "app";
        var url = ReviewLink.BuildVersionsUrl(_localization.CurrentLanguage, BuildMetadata.AppVersion, normalized);
        if (!_linkOpener.TryOpenUrl(url))
        {
            _setStatus(url);
        }
    }

    /// <summary>
    /// The generated setter calls this after each change, keeping HasModalFeedback in step with the
    /// message.
    /// </summary>
    partial void OnModalFeedbackMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasModalFeedback));
    }
}
