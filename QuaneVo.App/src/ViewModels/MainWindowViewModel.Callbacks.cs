/*
 * Sends tour progress to telemetry, opens Pro gating for stem cutting and non-realtime stem
 * engines, and saves an accepted engine choice in preferences. It also routes status and busy
 * state through small accessors. Two timer handlers run undo recording and preview analysis, and
 * each stops its own timer before it acts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Projects;
using QuaneVo.Core.Telemetry;
using QuaneVo.Core.Licensing;
using System.Collections.Generic;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private void TrackTourStepViewed(string tourId, int stepNum)
    {
        // The tour id is sanitized against the fallback "other" with limit 36, and the step is
        // clamped, so step 15 is sent as 12 and step 0 as 1.
        _telemetry.TrackEvent("tour_step_viewed", new Dictionary<string, object>
        {
            ["tour_id"] = TelemetrySanitizer.SanitizeClosedToken(tourId, "other", 36),
            ["step"] = Math.Clamp(stepNum, 1, 12)
        });
    }

    private static bool IsProAccessGranted(ILicenseFeatureGate featureGate)
    {
        // A gate that lets every feature through grants access whatever the unlock state, as the
        // gate's own Evaluate does.
        return featureGate.Mode == LicenseGateMode.BypassForTests || featureGate.IsProUnlocked;
    }

    private void OnStemCutLimitReached()
    {
        var reason = Loc["ProGate.StemCutLimit"];
        StatusMessage = reason;
        Licensing.OpenProModalWithReason(reason, "stem_cut_limit");
    }

    private void OnStemEngineModeChanged(StemEngineMode mode)
    {
        // AnalyticRealtime never needs Pro. Any other mode that fails the check is reverted later
        // on the UI thread, and preferences are left unchanged.
        if (mode != StemEngineMode.AnalyticRealtime && !TryCheckProFeature(ProFeature.NeuralStemPacks))
        {
            Dispatcher.UIThread.Post(() => Stems?.RevertEngineModeToRealtime());
            return;
        }

        // Loading, changing and saving keeps every other stored preference. The mode is stored by
        // its enum name.
        var prefs = _prefsRepo.Load();
        prefs.PreferredStemEngineMode = mode.ToString();
        _prefsRepo.Save(prefs);
        StatusMessage = Loc.Format("Status.StemEngineModeChanged", mode.ToString());
    }

    private void SetStatusMessage(string msg)
    {
        StatusMessage = msg;
    }

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
    }

    private bool GetBusy()
    {
        return IsBusy;
    }

    private async void OnAnalysisDebounceTick(object? sender, EventArgs e)
    {
        // Stopping the timer first means one pause in editing triggers a single analysis run.
        _analysisDebounceTimer.Stop();
        await RunPreviewAnalysisAsync();
    }

    private void OnHistoryDebounceTick(object? sender, EventArgs e)
    {
        _historyDebounceTimer.Stop();
        // Listeners are notified only when RecordState reports true.
        if (_history.RecordState(BuildParams()))
        {
            NotifyHistoryStateChanged();
        }
    }
}
