/*
 * Builds the main window's view model and every service it needs, in an order that matters. Stored
 * preferences are loaded first because they supply the language, instance id, first-launch flag
 * and telemetry opt-out. Cached revocations are applied to the license service before the feature
 * gate and telemetry read its status. The integrity guard and native verifier are created once and
 * shared by licensing, revocation sync and the gate. After the view model exists, a background
 * revocation sync may update licensing and then has the view model refresh on the UI thread.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using QuaneVo.App.Services;
using QuaneVo.App.ViewModels;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Localization;
using QuaneVo.Core.Projects;
using QuaneVo.Core.Telemetry;
using QuaneVo.NativeInterop;

namespace QuaneVo.App.Composition;

public static class AppCompositionRoot
{
    /// <summary>
    /// Stays 0 until the exception hooks are attached, then becomes 1; it is swapped atomically so
    /// repeated or concurrent builds attach them only once.
    /// </summary>
    private static int _globalHandlersWired;

    private static readonly Uri DefaultRevocationFeedUri = new("https://updates.example/revocations.smrev");

    public static MainWindowViewModel CreateMainWindowViewModel()
    {
        // A failing engine constructor yields null plus the error message, which the view model
        // receives instead of an exception.
        var engine = CreateNativeEngine(out var initError);
        var repository = new FileSessionProjectRepository();
        var presetRepo = new UserPresetStore();
        var prefsRepo = new UserPreferencesStore();
        var prefs = prefsRepo.Load();

        var appDataLocales = System.IO.Path.Combine(UserPresetStore.GetDefaultAppDataDirectory(), "locales");
        var localization = new JsonLocalizationService(prefs.Language, appDataLocales, allowFallbackToEnglish: true);

        var integrity = new WindowsAuthenticodeGuard();
        var verifier = new NativeLicenseVerifier(integrity);

        var licenseService = new OfflineLicenseService(
            nativeVerifier: verifier);
        // Augmenter le registre embarqué par les fingerprints connues-révoquées en cache (SMRSA-1 signé, sync opportuniste antérieure)
        var revSync = new RevocationSyncService(nativeVerifier: verifier);
        var cachedRev = revSync.LoadCached();
        // Applied before any status read below, so a fingerprint revoked in an earlier sync
        // already shapes the gate and the reported tier.
        if (cachedRev.RevokedFingerprints.Count > 0)
            licenseService.ApplyRevokedFingerprints(cachedRev.RevokedFingerprints);

        var enforceOnStartup = true;
        var enforceFromArgs = Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--enforce-license", StringComparison.OrdinalIgnoreCase));

        // EvaluationOpen is chosen only when both flags are false; either flag selects Enforced.
        var gateMode = enforceOnStartup || enforceFromArgs
            ? LicenseGateMode.Enforced : LicenseGateMode.EvaluationOpen;

        // Essai local hors-ligne sur cette machine (chemin 0 a 60s avant que le serveur gere l'essai)
        var trialState = new OfflineTrialStateService();
        var external = new OsExternalLinkOpener();

        // Provision the anonymous instance id + first-launch detection before the telemetry service starts
        var needsPrefsSave = false;
        if (string.IsNullOrWhiteSpace(prefs.AnonymousInstanceId))
        {
            // The "N" format gives 32 hex digits without hyphens.
            prefs.AnonymousInstanceId = Guid.NewGuid().ToString("N");
            needsPrefsSave = true;
        }

        // Read before the flag is set. If the save below fails, the flag is not persisted and the
        // next start is again treated as a first launch.
        var isFirstLaunch = !prefs.HasTrackedFirstLaunch;

        if (isFirstLaunch)
        {
            prefs.HasTrackedFirstLaunch = true;
            needsPrefsSave = true;
        }

        if (needsPrefsSave)
        {
            try { prefsRepo.Save(prefs); } catch { /* best-effort */ }
        }

        // With --ui-audit, telemetry is a null service, and both Start and the exception hooks are
        // skipped.
        var isUiAudit = Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--ui-audit", StringComparison.OrdinalIgnoreCase));
        var telemetry = isUiAudit
            ? (IAppTelemetryService)new NullAppTelemetryService()
            : new PostHogAppTelemetryService(
                prefs.AnonymousInstanceId,
                prefs.TelemetryOptOut,
                persistOptOut: optOut =>
                {
                    // Persist whatever the user just switched
                    var storedPrefs = prefsRepo.Load();
                    storedPrefs.TelemetryOptOut = optOut;
                    prefsRepo.Save(storedPrefs);
                });
        var featureGate = new LicenseFeatureGate(
            licenseService, gateMode, integrity,
            onIntegrityDegraded: r => telemetry.TrackLicenseIntegrityDegraded(r));

        if (!isUiAudit)
        {
            // Tier and edition come from the license status after cached revocations were applied.
            var tier = TelemetrySanitizer.TierOf(licenseService.CurrentStatus);
            var edition = TelemetrySanitizer.EditionOf(licenseService.CurrentStatus);
            telemetry.Start(BuildMetadata.AppVersion, tier, edition, isFirstLaunch);

            // Global exception hooks — wire once per process (no-op if a previous CreateMainWindowViewModel wired them already, e.g. on dispose+rebuild)
            WireGlobalExceptionHandlers(telemetry);
        }

        var viewModel = new MainWindowViewModel(
            engine,
            repository,
            presetRepo,
            prefsRepo,
            localization,
            licenseService,
            featureGate,
            external,
            initError,
            telemetry,
            trialState);

        if (enforceOnStartup)
        {
            // The task is discarded and its exceptions are caught inside, so construction returns
            // without waiting for the network.
            _ = SyncRevocationsAsync(revSync, licenseService, viewModel);
        }

        return viewModel;
    }

    private static void WireGlobalExceptionHandlers(IAppTelemetryService telemetry)
    {
        if (Interlocked.Exchange(ref _globalHandlersWired, 1) == 1)
            return;

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object; anything that is not an Exception is not
            // reported.
            if (args.ExceptionObject is Exception ex)
                telemetry.TrackException(ex, boundary: "appdomain_unhandled", handled: false);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            telemetry.TrackException(args.Exception, boundary: "task_unobserved", handled: true);
        };
    }

    private static async Task SyncRevocationsAsync(
        RevocationSyncService revSync,
        OfflineLicenseService licenseService,
        MainWindowViewModel vm)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // view-model refresh is posted to the dispatcher.
            var result = await revSync.SyncOpportunisticAsync(DefaultRevocationFeedUri).ConfigureAwait(false);
            // An unchanged or empty result leaves licensing untouched.
            if (result.Updated && result.RevokedFingerprints.Count > 0)
            {
                licenseService.ApplyRevokedFingerprints(result.RevokedFingerprints);
                Dispatcher.UIThread.Post(vm.SyncSharedExternalState);
            }
        }
        catch
        {
            // best-effort
        }
    }

    private static QuaneVoEngine? CreateNativeEngine(out string? initError)
    {
        try
        {
            initError = null;
            return new QuaneVoEngine();
        }
        catch (Exception ex)
        {
            initError = ex.Message;
            return null;
        }
    }
}
