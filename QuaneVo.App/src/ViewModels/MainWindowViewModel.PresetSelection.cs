/*
 * Holds the main screen's bindable state as private fields that the CommunityToolkit.Mvvm source
 * generator turns into public properties that raise change notifications, so the Avalonia view
 * refreshes whenever one is assigned. The class is partial, so the generated properties join it as
 * one type. Fields marked null! start as null despite their non-nullable type, so reading one
 * before it is assigned returns null.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaneVo.App.Services;
using QuaneVo.Core.Models;
using QuaneVo.Core.Presets;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    // ── Platform preset selection ─────────────────────────
    [ObservableProperty]
    private PlatformPreset _selectedPreset = null!;

    [ObservableProperty]
    private GenreProfile _selectedGenre = null!;

    [ObservableProperty]
    private CharacterProfile _selectedCharacter = null!;

    [ObservableProperty]
    private double _autoMasterIntensity = 1.0;

    [ObservableProperty]
    private double _referenceMatchAmount = 0.5;

    /// <summary>
    /// With the start ratio at 0.0 and the end ratio at 1.0, the loop first covers the whole ratio
    /// range.
    /// </summary>
    [ObservableProperty]
    private double _loopEndRatio = 1.0;
}
