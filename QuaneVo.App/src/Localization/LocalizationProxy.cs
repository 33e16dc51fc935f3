/*
 * Exposes localized strings to XAML bindings through an indexer. It re-notifies the indexer
 * whenever the service reports a language change, so every bound text refreshes at once.
 */
using System.ComponentModel;
using QuaneVo.Core.Localization;

namespace QuaneVo.App.Localization;

/// <summary>
/// Thin view-model friendly wrapper around ILocalizationService.
/// Exposes Item[key] so XAML can bind {Binding ['scanNow']} directly.
/// Raises PropertyChanged (Item + Item[]) when the language changes.
/// </summary>
public sealed class LocalizationProxy : INotifyPropertyChanged
{
    private readonly ILocalizationService _service;

    public LocalizationProxy(ILocalizationService service)
    {
        _service = service;
        // Current always points at the most recently constructed proxy.
        Current = this;
        _service.LanguageChanged += OnLanguageChanged;
    }

    public static LocalizationProxy? Current { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ILocalizationService Service => _service;

    public string this[string key] => _service.GetString(key);

    public string Format(string key, params object[] args) => _service.Format(key, args);

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Both property names are raised, so bindings to the indexer re-read every key.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
