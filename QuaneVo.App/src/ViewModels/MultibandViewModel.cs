/*
 * Keeps the multiband compressor editor in sync with MultibandConfig and turns quality-check items
 * into display rows. MultibandViewModel owns four band view-models built from default settings. It
 * loads them from a config, reads them back into a new one, and passes every edit to one change
 * callback. Each band routes its edits through the parent's NotifyChanged, so the parent's
 * suppress flag also silences band edits during a parent LoadFrom. Frequency labels for the bands
 * are rebuilt from clamped crossover values whenever a crossover moves. QcCheckViewModel fixes
 * badge text and colour from an item's status once, at construction.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.Core.Models;
using QuaneVo.Core.QualityControl;

namespace QuaneVo.App.ViewModels;

/// <summary>
/// One row of the multiband editor — labelled band view-model with its own threshold,
/// ratio, attack/release, makeup, knee and bypass/solo switches.
/// </summary>
public sealed partial class MultibandBandViewModel : ObservableObject
{
    /// <summary>
    /// Raised only while LoadFrom copies values, so a bulk load doesn't call the callback once per
    /// property.
    /// </summary>
    private bool _suppress;
    private readonly Action _onChanged;

    public MultibandBandViewModel(string label, string accentColorHex, MultibandBandConfig cfg, Action onChanged)
    {
        Label = label;
        AccentColorHex = accentColorHex;
        _onChanged = onChanged;
        // Runs with the callback silenced, so building a band never reports a change.
        LoadFrom(cfg);
    }

    public string Label { get; }
    public string AccentColorHex { get; }

    [ObservableProperty]
    private string _rangeHint = string.Empty;

    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private bool _solo;
    [ObservableProperty] private double _thresholdDb = -18;
    [ObservableProperty] private double _ratio = 1.8;
    [ObservableProperty] private double _attackMs = 18;
    [ObservableProperty] private double _releaseMs = 110;
    [ObservableProperty] private double _makeupDb;
    [ObservableProperty] private double _kneeDb = 6;

    /// <summary>
    /// The generated setters call these handlers only when the value really changes, so setting a
    /// value to itself triggers no callback.
    /// </summary>
    partial void OnEnabledChanged(bool value) { if (!_suppress) _onChanged(); }
    partial void OnSoloChanged(bool value) { if (!_suppress) _onChanged(); }
    partial void OnThresholdDbChanged(double value) { if (!_suppress) _onChanged(); }
    partial void OnRatioChanged(double value) { if (!_suppress) _onChanged(); }
    partial void OnAttackMsChanged(double value) { if (!_suppress) _onChanged(); }
    partial void OnReleaseMsChanged(double value) { if (!_suppress) _onChanged(); }
    partial void OnMakeupDbChanged(double value) { if (!_suppress) _onChanged(); }
    partial void OnKneeDbChanged(double value) { if (!_suppress) _onChanged(); }

    /// <summary>
    /// Leaves the callback silent for the whole copy; a caller that wants a single change report
    /// must raise it afterwards, as ResetDefaults does.
    /// </summary>
    public void LoadFrom(MultibandBandConfig cfg)
    {
        _suppress = true;
        Enabled = cfg.Enabled;
        Solo = cfg.Solo;
        ThresholdDb = cfg.ThresholdDb;
        Ratio = cfg.Ratio;
        AttackMs = cfg.AttackMs;
        ReleaseMs = cfg.ReleaseMs;
        MakeupDb = cfg.MakeupDb;
        KneeDb = cfg.KneeDb;
        _suppress = false;
    }

    /// <summary>
    /// Label, accent colour and RangeHint are display-only and are not written to the config.
    /// </summary>
    public MultibandBandConfig ToConfig() => new()
    {
        Enabled = Enabled,
        Solo = Solo,
        ThresholdDb = ThresholdDb,
        Ratio = Ratio,
        AttackMs = AttackMs,
        ReleaseMs = ReleaseMs,
        MakeupDb = MakeupDb,
        KneeDb = KneeDb,
    };
}

/// <summary>
/// View-model for <see cref="MultibandConfig"/> — the multiband compressor section.
/// Holds crossover frequencies, mix amount, and four band strips.
/// </summary>
public sealed partial class MultibandViewModel : ObservableObject
{
    private bool _suppress;
    private readonly Action _onChanged;

    public ObservableCollection<MultibandBandViewModel> Bands { get; }

    [ObservableProperty] private bool _enabled;

    [ObservableProperty] private double _crossover1Hz = 120;
    [ObservableProperty] private double _crossover2Hz = 900;
    [ObservableProperty] private double _crossover3Hz = 4800;

    [ObservableProperty] private double _mix = 1.0;

    public MultibandViewModel(Action onChanged)
    {
        _onChanged = onChanged;
        var defaults = new MultibandConfig();
        // Band order is fixed: UpdateRangeHints and LoadFrom address bands by index 0 to 3.
        Bands = new ObservableCollection<MultibandBandViewModel>
        {
            new("SUB / BASS", "#F59E0B", defaults.Bands[0], NotifyChanged),
            new("LOW-MID",    "#38BDF8", defaults.Bands[1], NotifyChanged),
            new("HIGH-MID",   "#A78BFA", defaults.Bands[2], NotifyChanged),
            new("AIR",        "#10B981", defaults.Bands[3], NotifyChanged),
        };
        // Needed here because field initializers set the crossover fields directly, so their
        // change handlers never ran.
        UpdateRangeHints();
    }

    private void NotifyChanged()
    {
        if (_suppress) return;
        _onChanged();
    }

    private void UpdateRangeHints()
    {
        // Each bound stays above the previous one, for display only; the stored crossovers are not
        // changed. For example, 500/900/4800 gives lo 450, hi1 900 (floor 550) and hi2 4800 (floor
        // 1600). The lower limits never exceed the upper ones (at most 550 against 3000, and 3400
        // against 12000), so Math.Clamp never throws.
        var lo = Math.Clamp(Crossover1Hz, 40, 450);
        var hi1 = Math.Clamp(Crossover2Hz, Math.Max(lo + 100, 250), 3000);
        var hi2 = Math.Clamp(Crossover3Hz, Math.Max(hi1 + 400, 1600), 12000);

        Bands[0].RangeHint = $"< {lo:0} Hz";
        Bands[1].RangeHint = $"{lo:0} - {hi1:0} Hz";
        // The upper edge is shown in kHz with one decimal, so 4800 prints as "4.8k".
        Bands[2].RangeHint = $"{hi1:0} - {hi2 / 1000.0:0.0}k";
        Bands[3].RangeHint = $"> {hi2 / 1000.0:0.0} kHz";
    }

    partial void OnEnabledChanged(bool value) => NotifyChanged();
    /// <summary>
    /// Hints are refreshed even while loading; only the change callback respects suppression.
    /// </summary>
    partial void OnCrossover1HzChanged(double value) { UpdateRangeHints(); NotifyChanged(); }
    partial void OnCrossover2HzChanged(double value) { UpdateRangeHints(); NotifyChanged(); }
    partial void OnCrossover3HzChanged(double value) { UpdateRangeHints(); NotifyChanged(); }
    partial void OnMixChanged(double value) => NotifyChanged();

    [RelayCommand]
    private void ResetDefaults()
    {
        // Carries over the current Enabled value, so a reset doesn't switch the section on or off.
        var defaults = new MultibandConfig { Enabled = Enabled };
        LoadFrom(defaults);
        NotifyChanged();
    }

    public void LoadFrom(MultibandConfig cfg)
    {
        _suppress = true;
        Enabled = cfg.Enabled;
        // If the config holds fewer than three crossovers, the missing ones take the default
        // frequencies.
        Crossover1Hz = cfg.CrossoverHz.Count > 0 ? cfg.CrossoverHz[0] : 120;
        Crossover2Hz = cfg.CrossoverHz.Count > 1 ? cfg.CrossoverHz[1] : 900;
        Crossover3Hz = cfg.CrossoverHz.Count > 2 ? cfg.CrossoverHz[2] : 4800;
        Mix = cfg.Mix;
        // Reads at most four bands. Extra config bands are ignored, and bands the config lacks
        // keep their current values.
        for (var i = 0; i < 4 && i < cfg.Bands.Count; i++) Bands[i].LoadFrom(cfg.Bands[i]);
        UpdateRangeHints();
        _suppress = false;
    }

    public MultibandConfig ToConfig()
    {
        var cfg = new MultibandConfig { Enabled = Enabled };
        cfg.CrossoverHz = [Crossover1Hz, Crossover2Hz, Crossover3Hz];
        cfg.Mix = Mix;
        // Always writes exactly four bands, whatever count was loaded.
        cfg.Bands = Bands.Select(b => b.ToConfig()).ToList();
        return cfg;
    }
}

public sealed class QcCheckViewModel
{
    public QcCheckViewModel(QcCheckItem item)
    {
        Platform = item.Platform;
        Summary = item.Summary;
        Detail = item.Detail;
        // Any status other than Pass or Warning shows as FAIL.
        BadgeText = item.Status switch
        {
            QcStatus.Pass => "OK",
            QcStatus.Warning => "WARN",
            _ => "FAIL",
        };
        BadgeBrush = new SolidColorBrush(item.Status switch
        {
            QcStatus.Pass => Avalonia.Media.Color.Parse("#10B981"),
            QcStatus.Warning => Avalonia.Media.Color.Parse("#F59E0B"),
            _ => Avalonia.Media.Color.Parse("#F43F5E"),
        });
    }

    public string Platform { get; }
    public string Summary { get; }
    public string Detail { get; }
    public string BadgeText { get; }
    public IBrush BadgeBrush { get; }
}
