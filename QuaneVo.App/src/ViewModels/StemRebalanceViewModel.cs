/*
 * Holds the UI state for rebalancing four stems (vocals, drums, bass, other): a dB gain, mute and
 * solo per stem, a master Enabled switch, the chosen engine mode, and a count of installed ONNX
 * model packs. Every user-visible change ends in a single call to the onChanged callback. The
 * shared _suppress flag stops the generated change hooks from firing while a method sets several
 * properties or flips Enabled on the user's behalf. Muting or soloing a stem passes through
 * TryAuthorizeStemCut, which may spend a free trial cut or open the paywall. LoadFrom and ToConfig
 * move this state to and from a StemRebalanceConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Ai;
using QuaneVo.Core.Licensing;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels
{
    /// <summary>
    /// ViewModel for the Stem Rebalance dock panel. Exposes additive gain
    /// (in dB) for the four catalogue stems, plus per-stem mute / solo state,
    /// plus a master engage toggle.
    ///
    /// Design notes:
    /// - <see cref="Enabled"/> is auto-enabled the first time the user moves a
    ///   custom slider off zero, so a typical user only sees one toggle + four
    ///   sliders and never has to flip the master switch first.
    /// - Mute and solo are mutually exclusive: hitting M on a stem clears its
    ///   S, and vice-versa. Either toggle auto-engages the master engine.
    /// </summary>
    public sealed partial class StemRebalanceViewModel : ObservableObject
    {
        /// <summary>
        /// Invoked once at the end of every user-driven change; while _suppress is set, the change
        /// hooks skip it.
        /// </summary>
        private readonly Action _onChanged;
        private readonly StemModelManager _modelManager;
        /// <summary>
        /// Both trial fields may be null: with no trial service, every cut and solo is allowed and
        /// the badge reads "CUT PRO".
        /// </summary>
        private readonly ITrialStateService? _trialService;
        /// <summary>
        /// Defaults to a function that always returns true, so a caller that passes nothing gets no
        /// stem-cut gate at all.
        /// </summary>
        private readonly Func<bool> _isProUnlocked;
        private readonly Action? _onStemTrialExhausted;
        private readonly Action<StemEngineMode>? _onEngineModeChanged;
        /// <summary>
        /// Re-entrancy guard shared by every batch update; set it before setting several properties
        /// and clear it afterwards, or each setter fires its own callback.
        /// </summary>
        private bool _suppress;

        // ── Hardware-Aware Stem Engine ──
        public IReadOnlyList<StemEngineMode> AvailableEngineModes { get; } = new[]
        {
            StemEngineMode.AnalyticRealtime,
            StemEngineMode.NeuralFast,
            StemEngineMode.NeuralStudioHd
        };

        public MachineHardwareProfile HardwareProfile { get; }

        /// <summary>
        /// Sets the mode with _suppress raised, so OnSelectedEngineModeChanged does not pass the
        /// revert on to _onEngineModeChanged.
        /// </summary>
        public void RevertEngineModeToRealtime()
        {
            _suppress = true;
            SelectedEngineMode = StemEngineMode.AnalyticRealtime;
            _suppress = false;
        }

        [ObservableProperty]
        private StemEngineMode _selectedEngineMode;

        [ObservableProperty]
        private string _hardwareSummaryText = string.Empty;

        [ObservableProperty]
        private string _hardwareRecommendationText = string.Empty;

        /// <summary>
        /// Call again when the UI language changes; both texts come from HardwareProfile for the
        /// given language code.
        /// </summary>
        public void RefreshHardwareLocalization(string lang)
        {
            HardwareSummaryText = HardwareProfile.GetShortHardwareSummary(lang);
            HardwareRecommendationText = HardwareProfile.GetRecommendationReason(lang);
        }

        /// <summary>
        /// Unlike RevertEngineModeToRealtime, this goes through the normal setter, so
        /// _onEngineModeChanged is notified of the recommended mode.
        /// </summary>
        [RelayCommand]
        private void ApplyRecommendedEngineMode()
        {
            SelectedEngineMode = HardwareProfile.RecommendedMode;
        }

        // ── Trial/paywall hooks ──
        [ObservableProperty]
        private string _stemCutBadgeText = "CUT PRO";
        /// <summary>
        /// Master engage switch; slider moves and active mute or solo turn it on automatically, but
        /// nothing here turns it off except Reset and LoadFrom.
        /// </summary>
        [ObservableProperty]
        private bool _enabled;
        [ObservableProperty]
        private double _vocalsDb;
        [ObservableProperty]
        private double _drumsDb;
        [ObservableProperty]
        private double _bassDb;
        [ObservableProperty]
        private double _otherDb;

        [ObservableProperty]
        private bool _vocalsMute;
        [ObservableProperty]
        private bool _drumsMute;
        [ObservableProperty]
        private bool _bassMute;
        [ObservableProperty]
        private bool _otherMute;

        [ObservableProperty]
        private bool _vocalsSolo;
        [ObservableProperty]
        private bool _drumsSolo;
        [ObservableProperty]
        private bool _bassSolo;
        [ObservableProperty]
        private bool _otherSolo;

        /// <summary>
        /// Catalogue packs with Verified status plus non-empty custom .onnx files, recomputed by
        /// RefreshOnnxStatus.
        /// </summary>
        [ObservableProperty]
        private int _installedOnnxPackCount;

        public StemRebalanceViewModel(
            Action onChanged,
            StemModelManager? modelManager = null,
            ITrialStateService? trialService = null,
            Func<bool>? isProUnlocked = null,
            Action? onStemTrialExhausted = null,
            MachineHardwareProfile? hardwareProfile = null,
            StemEngineMode initialEngineMode = StemEngineMode.AnalyticRealtime,
            string initialLanguage = "fr",
            Action<StemEngineMode>? onEngineModeChanged = null)
        {
            _onChanged = onChanged;
            _modelManager = modelManager ?? new StemModelManager();
            _trialService = trialService;
            // Unlocked by default, so omitting the callback leaves every cut ungated.
            _isProUnlocked = isProUnlocked ?? (() => true);
            _onStemTrialExhausted = onStemTrialExhausted;
            _onEngineModeChanged = onEngineModeChanged;
            // HardwareProfile must be set before RefreshHardwareLocalization runs below, since
            // that method reads it.
            HardwareProfile = hardwareProfile ?? QuaneVo.Core.Ai.HardwareCapabilityAdvisor.DetectCurrentMachine();
            // Written to the backing field rather than the property, so no engine-mode change
            // callback fires during construction.
            _selectedEngineMode = initialEngineMode;
            RefreshHardwareLocalization(initialLanguage);
            RefreshOnnxStatus();
            RefreshTrialBadge();
        }

        /// <summary>
        /// Relays user mode changes to the host unless a suppressed revert is under way.
        /// </summary>
        partial void OnSelectedEngineModeChanged(StemEngineMode value)
        {
            if (!_suppress)
            {
                _onEngineModeChanged?.Invoke(value);
            }
        }

        /// <summary>True if any stem has a cut (mute) or solo toggled on.</summary>
        public bool HasActiveCutOrSolo =>
            VocalsMute || DrumsMute || BassMute || OtherMute ||
            VocalsSolo || DrumsSolo || BassSolo || OtherSolo;

        /// <summary>
        /// Under _suppress (auto-enable, toggles, Reset, LoadFrom), the caller issues its own
        /// single _onChanged or none at all.
        /// </summary>
        partial void OnEnabledChanged(bool value)
        {
            if (!_suppress) _onChanged();
        }
        /// <summary>
        /// Auto-enable runs first, so when a slider engages the master switch, the one _onChanged
        /// below already sees Enabled as true.
        /// </summary>
        partial void OnVocalsDbChanged(double value) { AutoEnableOnNonZero(value); if (!_suppress) _onChanged(); }
        partial void OnDrumsDbChanged(double value)  { AutoEnableOnNonZero(value); if (!_suppress) _onChanged(); }
        partial void OnBassDbChanged(double value)   { AutoEnableOnNonZero(value); if (!_suppress) _onChanged(); }
        partial void OnOtherDbChanged(double value)  { AutoEnableOnNonZero(value); if (!_suppress) _onChanged(); }

        // If the user drags a slider off zero without engaging the master
        // toggle, flip it on for them — feels natural, avoids "I changed it
        // but nothing happened" reports.
        private void AutoEnableOnNonZero(double value)
        {
            // Batch setters such as Reset and LoadFrom must not engage the switch; LoadFrom keeps
            // a saved Enabled=false even with VocalsDb=3.
            if (_suppress) return;
            // A 0.05 dB dead zone: 0.04 leaves the switch alone, while 0.1 or -0.3 engage it,
            // since the absolute value is compared.
            if (!Enabled && Math.Abs(value) > 0.05)
            {
                // Suppressed so that OnEnabledChanged does not fire a second _onChanged on top of
                // the slider's own call.
                _suppress = true;
                Enabled = true;
                _suppress = false;
            }
        }

        /// <summary>Re-pulls the cached trial state (call when the user opens the panel).</summary>
        public void RefreshTrialBadge()
        {
            // With Pro unlocked or no trial service, the badge shows no count and the trial state
            // is never read.
            if (_isProUnlocked() || _trialService == null)
            {
                StemCutBadgeText = "CUT PRO";
                return;
            }
            // Refresh returns a snapshot whose remaining count and limit fill the badge, e.g. 2
            // and 5 give "CUT 2/5".
            var snap = _trialService.Refresh();
            StemCutBadgeText = $"CUT {snap.StemCutTrialsRemaining}/{snap.StemCutFreeLimit}";
        }

        /// <summary>
        /// Counts ONNX stem packs (catalog ones the user has installed + any
        /// custom .onnx files they've dropped into the models directory).
        /// </summary>
        public void RefreshOnnxStatus()
        {
            // Catalogue packs are counted by their reported status, not by scanning the directory.
            var states = _modelManager.InspectCatalog();
            var installedFromCatalog = states.Count(s => s.Status == StemModelPackStatus.Verified);

            // Custom drops = any *.onnx in the dir that does NOT match an
            // official catalog filename (those are already counted above).
            var customs = 0;
            // A missing models directory just means zero custom files; EnumerateFiles is only
            // reached when the directory exists.
            if (Directory.Exists(_modelManager.ModelsDirectory))
            {
                // Filenames are matched case-insensitively, so "Vocals.ONNX" counts as the
                // official pack and is not counted twice.
                var catalogFiles = new HashSet<string>(
                    StemModelManager.OfficialCatalog.Select(p => p.FileName),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.EnumerateFiles(_modelManager.ModelsDirectory, "*.onnx"))
                {
                    var name = Path.GetFileName(f);
                    if (catalogFiles.Contains(name)) continue;
                    // Zero-length files and files whose size cannot be read are skipped. Example:
                    // 2 installed catalogue packs, one non-empty custom file and one empty file
                    // give 3.
                    try { if (new FileInfo(f).Length > 0) customs++; } catch { /* ignore */ }
                }
            }

            InstalledOnnxPackCount = installedFromCatalog + customs;
        }

        public InstalledStemModelState ImportCustomOnnxPack(string sourceFilePath)
        {
            // Only the filename is used for catalogue matching; the source directory plays no
            // part.
            var fileName = Path.GetFileName(sourceFilePath);
            // Try to fit the picked file into an existing catalog slot first
            // (so an official filename imports as the official pack);
            // otherwise install it under the raw filename.
            var matchingCatalog = StemModelManager.OfficialCatalog
                .FirstOrDefault(p => string.Equals(p.FileName, fileName, StringComparison.OrdinalIgnoreCase));

            // For a non-catalogue file, the size is whole mebibytes rounded down with a floor of
            // 1, so a 500 KB file gives 1 and a 37.9 MB file gives 37.
            var pack = matchingCatalog ?? new StemModelPack(
                Path.GetFileNameWithoutExtension(fileName),
                fileName,
                fileName,
                Math.Max(1L, new FileInfo(sourceFilePath).Length / (1024 * 1024)),
                string.Empty,
                string.Empty,
                "User-imported ONNX model",
                StemEngineMode.NeuralFast,
                8,
                0);

            // The count is refreshed after installing so the panel reflects the new pack before
            // the state is returned.
            var state = _modelManager.InstallFromLocalFile(pack, sourceFilePath);
            RefreshOnnxStatus();
            return state;
        }

        // ── Mute / Solo co-mutex ──

        /// <summary>
        /// Toggles mute on a stem and, when muting, force-clears that stem's
        /// solo. The master engage toggle is also switched on when a cut is active.
        /// </summary>
        [RelayCommand]
        private void ToggleMute(string? stemKey)
        {
            // Keys are trimmed and lower-cased, so " Vocals " and "VOCALS" both select the vocals
            // stem.
            var key = (stemKey ?? string.Empty).Trim().ToLowerInvariant();

            // Per-stem Pro gate (free tier: limited stem cuts). Only muting a stem
            // consumes a cut; clearing one that is already muted is always free.
            bool currentlyMuted = key switch
            {
                "vocals" => VocalsMute,
                "drums" => DrumsMute,
                "bass" => BassMute,
                "other" => OtherMute,
                _ => false
            };
            // Only the off→on transition asks for authorisation; unmuting a stem never touches the
            // trial count.
            if (!currentlyMuted && !TryAuthorizeStemCut())
            {
                return; // out of free stem cuts — paywall already requested
            }

            // All flag changes plus the possible Enabled flip run under suppression so that
            // exactly one _onChanged fires at the end.
            _suppress = true;

            // Flip the mute and, when it turns on, force-clear that stem's solo.
            switch (key)
            {
                case "vocals":
                    VocalsMute = !VocalsMute;
                    if (VocalsMute) VocalsSolo = false;
                    break;
                case "drums":
                    DrumsMute = !DrumsMute;
                    if (DrumsMute) DrumsSolo = false;
                    break;
                case "bass":
                    BassMute = !BassMute;
                    if (BassMute) BassSolo = false;
                    break;
                case "other":
                    OtherMute = !OtherMute;
                    if (OtherMute) OtherSolo = false;
                    break;
            }

            // Checked after the flip: unmuting the last active stem leaves Enabled as it was
            // instead of clearing it.
            if (HasActiveCutOrSolo) Enabled = true;
            _suppress = false;
            _onChanged();
        }

        /// <summary>
        /// Toggles solo on a stem and, when soloing, force-clears its mute (mutex).
        /// </summary>
        [RelayCommand]
        private void ToggleSolo(string? stemKey)
        {
            var key = (stemKey ?? string.Empty).Trim().ToLowerInvariant();

            // Per-stem Pro gate: see ToggleMute. Solo is also a cut, so
            // engaging one consumes a free stem-cut.
            bool currentlySoloed = key switch
            {
                "vocals" => VocalsSolo,
                "drums" => DrumsSolo,
                "bass" => BassSolo,
                "other" => OtherSolo,
                _ => false
            };
            // Same gate as ToggleMute: only switching a solo on spends a cut, and clearing one is
            // free.
            if (!currentlySoloed && !TryAuthorizeStemCut())
            {
                return; // out of free stem cuts — paywall already requested
            }

            _suppress = true;
            switch (key)
            {
                case "vocals":
                    VocalsSolo = !VocalsSolo;
                    // The mutex runs in one direction per toggle: soloing clears this stem's mute,
                    // and ToggleMute clears the solo in turn.
                    if (VocalsSolo) VocalsMute = false;
                    break;
                case "drums":
                    DrumsSolo = !DrumsSolo;
                    if (DrumsSolo) DrumsMute = false;
                    break;
                case "bass":
                    BassSolo = !BassSolo;
                    if (BassSolo) BassMute = false;
                    break;
                case "other":
                    OtherSolo = !OtherSolo;
                    if (OtherSolo) OtherMute = false;
                    break;
            }
            // Master engage follows the same rule as in ToggleMute, and _onChanged always fires
            // even when the key matched no stem.
            if (HasActiveCutOrSolo) Enabled = true;
            _suppress = false;
            _onChanged();
        }

        /// <summary>
        /// Stem-cut Pro gate. Returns true if a stem cut/solo may proceed:
        /// always when Pro is unlocked or there is no trial service, or
        /// when a free cut remains (authorizing one and persisting the spend).
        /// Returns false when out of free cuts — also raises
        /// <see cref="_onStemTrialExhausted"/> to open the paywall.
        /// </summary>
        private bool TryAuthorizeStemCut()
        {
            // The badge is refreshed even on the ungated path so it keeps showing "CUT PRO".
            if (_isProUnlocked() || _trialService == null)
            {
                RefreshTrialBadge();
                return true;
            }

            // The badge is refreshed after consuming, so it shows the spent cut right away, e.g.
            // 3/5 becomes 2/5.
            bool authorized = _trialService.TryConsumeStemCutTrial(false, out _);
            RefreshTrialBadge();
            if (!authorized)
            {
                // The refusal is reported through the callback; the calling toggle returns without
                // changing any state.
                _onStemTrialExhausted?.Invoke();
            }
            return authorized;
        }

        [RelayCommand]
        private void Reset()
        {
            // Zeroing the sliders under suppression avoids four separate _onChanged calls; one
            // fires at the end.
            _suppress = true;
            Enabled = false;
            VocalsDb = 0; DrumsDb = 0; BassDb = 0; OtherDb = 0;
            VocalsMute = false; DrumsMute = false; BassMute = false; OtherMute = false;
            VocalsSolo = false; DrumsSolo = false; BassSolo = false; OtherSolo = false;
            _suppress = false;
            _onChanged();
        }

        public void LoadFrom(StemRebalanceConfig cfg)
        {
            // A null config loads as the defaults of a new StemRebalanceConfig.
            if (cfg == null) cfg = new StemRebalanceConfig();
            // A saved project may carry stem cuts, but without Pro a restored cut
            // would be audible for free — so only honor the cut/solo state while
            // Pro is unlocked or there is no trial service. Otherwise load it clean.
            bool authorizedRestore = _isProUnlocked() || _trialService == null;
            // No _onChanged fires here, and the Db setters cannot auto-engage, so Enabled comes
            // only from the config.
            _suppress = true;
            Enabled = cfg.Enabled;
            VocalsDb = cfg.VocalsDb;
            DrumsDb = cfg.DrumsDb;
            BassDb = cfg.BassDb;
            OtherDb = cfg.OtherDb;
            // When gated, each mute and solo loads false whatever the saved value, while gains and
            // Enabled are restored as saved.
            VocalsMute = authorizedRestore && cfg.VocalsMute;
            DrumsMute = authorizedRestore && cfg.DrumsMute;
            BassMute = authorizedRestore && cfg.BassMute;
            OtherMute = authorizedRestore && cfg.OtherMute;
            VocalsSolo = authorizedRestore && cfg.VocalsSolo;
            DrumsSolo = authorizedRestore && cfg.DrumsSolo;
            BassSolo = authorizedRestore && cfg.BassSolo;
            OtherSolo = authorizedRestore && cfg.OtherSolo;
            _suppress = false;
        }

        /// <summary>
        /// A snapshot of the current state in the shape LoadFrom reads back; cuts are written as
        /// they stand, whatever the Pro state.
        /// </summary>
        public StemRebalanceConfig ToConfig() => new StemRebalanceConfig
        {
            Enabled = Enabled,
            VocalsDb = VocalsDb,
            DrumsDb = DrumsDb,
            BassDb = BassDb,
            OtherDb = OtherDb,
            VocalsMute = VocalsMute,
            DrumsMute = DrumsMute,
            BassMute = BassMute,
            OtherMute = OtherMute,
            VocalsSolo = VocalsSolo,
            DrumsSolo = DrumsSolo,
            BassSolo = BassSolo,
            OtherSolo = OtherSolo
        };
    }
}
