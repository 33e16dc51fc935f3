/*
 * One band of the parametric EQ as the rack and the spectrum control see it. It is built from an
 * EqBandConfig, edited through observable properties, and read back with ToConfig. Every edit calls
 * the change callback the main view model passes in, except while LoadFrom copies a config in.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels;

/// <summary>Editable view of one <see cref="EqBandConfig"/>, with a 1-based index and a label.</summary>
public sealed partial class EqBandViewModel : ObservableObject
{
    private readonly Action _onChanged;
    /// <summary>Set while LoadFrom copies values, so a bulk load reports no change.</summary>
    private bool _suppress;

    [ObservableProperty] private int _index;
    [ObservableProperty] private string _label;
    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private EqFilterType _filterType = EqFilterType.Bell;
    [ObservableProperty] private ChannelMode _channelMode = ChannelMode.Stereo;
    [ObservableProperty] private FilterSlope _slope = FilterSlope.Db12;
    [ObservableProperty] private double _freqHz = 1000.0;
    [ObservableProperty] private double _gainDb;
    [ObservableProperty] private double _q = 0.7;
    [ObservableProperty] private bool _dynamicEnabled;
    [ObservableProperty] private double _dynamicThresholdDb = -18.0;
    [ObservableProperty] private double _dynamicRangeDb;

    /// <param name="index">1-based position in the rack.</param>
    /// <param name="label">Display name, such as "Mud" or "B9 Custom".</param>
    /// <param name="config">Initial values; copied, not kept.</param>
    /// <param name="onChanged">Called after each user edit.</param>
    public EqBandViewModel(int index, string label, EqBandConfig config, Action onChanged)
    {
        _index = index;
        _label = label;
        _onChanged = onChanged;
        LoadFrom(config);
    }

    /// <summary>Frequency, gain and Q as one line, in the current culture's number format.</summary>
    public string ValueSummary => string.Format(CultureInfo.CurrentCulture,
        "{0:0} Hz · {1:+0.0;-0.0;0.0} dB · Q {2:0.00}", FreqHz, GainDb, Q);

    /// <summary>Copies every config value in without calling the change callback.</summary>
    public void LoadFrom(EqBandConfig config)
    {
        _suppress = true;
        try
        {
            Enabled = config.Enabled;
            FilterType = config.FilterType;
            ChannelMode = config.ChannelMode;
            Slope = config.Slope;
            FreqHz = config.FreqHz;
            GainDb = config.GainDb;
            Q = config.Q;
            DynamicEnabled = config.DynamicEnabled;
            DynamicThresholdDb = config.DynamicThresholdDb;
            DynamicRangeDb = config.DynamicRangeDb;
        }
        finally
        {
            _suppress = false;
        }
    }

    /// <summary>A new config holding the band's current values.</summary>
    public EqBandConfig ToConfig() => new()
    {
        Enabled = Enabled,
        FilterType = FilterType,
        ChannelMode = ChannelMode,
        Slope = Slope,
        FreqHz = FreqHz,
        GainDb = GainDb,
        Q = Q,
        DynamicEnabled = DynamicEnabled,
        DynamicThresholdDb = DynamicThresholdDb,
        DynamicRangeDb = DynamicRangeDb,
    };

    /// <summary>Re-announces the formatted text, for example after a language switch.</summary>
    public void RefreshDisplayFormatting() => OnPropertyChanged(nameof(ValueSummary));

    private void Changed()
    {
        if (!_suppress) _onChanged();
    }

    partial void OnEnabledChanged(bool value) => Changed();
    partial void OnFilterTypeChanged(EqFilterType value) => Changed();
    partial void OnChannelModeChanged(ChannelMode value) => Changed();
    partial void OnSlopeChanged(FilterSlope value) => Changed();
    partial void OnFreqHzChanged(double value) { OnPropertyChanged(nameof(ValueSummary)); Changed(); }
    partial void OnGainDbChanged(double value) { OnPropertyChanged(nameof(ValueSummary)); Changed(); }
    partial void OnQChanged(double value) { OnPropertyChanged(nameof(ValueSummary)); Changed(); }
    partial void OnDynamicEnabledChanged(bool value) => Changed();
    partial void OnDynamicThresholdDbChanged(double value) => Changed();
    partial void OnDynamicRangeDbChanged(double value) => Changed();
}
