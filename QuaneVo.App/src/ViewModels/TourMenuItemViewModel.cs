/*
 * One entry of the guided-tour menu: the tour's id and title, and whether the user has already
 * finished it. GuidedTourViewModel builds these from the catalog and flips IsCompleted when a tour
 * ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaneVo.App.GuidedTours;

namespace QuaneVo.App.ViewModels;

/// <summary>A tour as listed in the guide menu.</summary>
public sealed partial class TourMenuItemViewModel : ObservableObject
{
    public TourMenuItemViewModel(GuidedTourDefinition tour, bool isCompleted)
    {
        Id = tour.Id;
        Title = tour.Title;
        _isCompleted = isCompleted;
    }

    /// <summary>Catalog id, passed to GuidedTourViewModel.StartCommand.</summary>
    public string Id { get; }

    /// <summary>Tour title in the language the menu was built in.</summary>
    public string Title { get; }

    [ObservableProperty] private bool _isCompleted;
}
