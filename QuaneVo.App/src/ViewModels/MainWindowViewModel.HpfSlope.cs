/*
 * Keeps the high-pass filter slope of the shared processing chain for the UI to bind to. The
 * [ObservableProperty] field gets a generated public property that raises change notifications
 * when it is set. It has no initializer, so it starts at the zero value of its enum (12 dB/oct).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.Core.Models;

namespace QuaneVo.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private FilterSlope _hpfSlope;
}
