/*
 * Manages the user's saved rack presets, the recent-files list and the last-opened folder for the
 * UI, and passes session documents straight through to the session repository. Presets and
 * preferences live in repositories, and the observable collections are rebuilt from repository
 * data after each change. Selection changes raise HasSelectedUserPreset, and rebuilding the recent
 * list raises HasRecentFiles, so bound controls refresh.
 */
using System.Collections.ObjectModel;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Models;
using QuaneVo.Core.Projects;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaneVo.App.ViewModels;

/// <summary>セッション保存・最近使ったファイル・ユーザープリセットを司る ViewModel。</summary>
public sealed partial class SessionPresetsViewModel : ObservableObject
{
    private readonly ISessionProjectRepository _sessionRepo;
    private readonly IUserPresetRepository _presetRepo;
    private readonly IUserPreferencesRepository _prefsRepo;

    [ObservableProperty] private UserRackPreset? _selectedUserPreset;
    public ObservableCollection<UserRackPreset> UserPresets { get; } = [];

    public ObservableCollection<RecentFileItem> RecentFiles { get; } = [];

    [ObservableProperty] private string _newUserPresetName = string.Empty;

    public SessionPresetsViewModel(
        ISessionProjectRepository sessionRepo,
        IUserPresetRepository presetRepo,
        IUserPreferencesRepository prefsRepo)
    {
        _sessionRepo = sessionRepo;
        _presetRepo = presetRepo;
        _prefsRepo = prefsRepo;

        // Presets are loaded once at construction, and the first becomes selected, which is null
        // when none are stored.
        foreach (var p in _presetRepo.LoadAll())
            UserPresets.Add(p);
        SelectedUserPreset = UserPresets.FirstOrDefault();

        RefreshRecentFiles(_prefsRepo.Load());
    }

    public bool HasRecentFiles => RecentFiles.Count > 0;
    /// <summary>
    /// Reloads preferences on every read and never raises change notification, so bindings see
    /// updates only when they re-read it.
    /// </summary>
    public string LastOpenedFolder => _prefsRepo.Load().LastOpenedFolder;

    public bool HasSelectedUserPreset => SelectedUserPreset is not null;

    partial void OnSelectedUserPresetChanged(UserRackPreset? value)
    {
        OnPropertyChanged(nameof(HasSelectedUserPreset));
    }

    // ---- 公開メソッド ----

    public void RememberFolder(string fileOrFolderPath)
    {
        if (string.IsNullOrWhiteSpace(fileOrFolderPath)) return;
        // An existing directory is kept as is, and anything else is reduced to its parent. A root
        // path has no parent, and the check below then returns without saving.
        var folder = Directory.Exists(fileOrFolderPath)
            ? fileOrFolderPath
            : Path.GetDirectoryName(fileOrFolderPath);
        if (string.IsNullOrWhiteSpace(folder)) return;
        var prefs = _prefsRepo.Load();
        // The case-insensitive comparison skips a write when only the casing differs.
        if (!string.Equals(prefs.LastOpenedFolder, folder, StringComparison.OrdinalIgnoreCase))
        {
            prefs.LastOpenedFolder = folder;
            _prefsRepo.Save(prefs);
        }
    }

    public void RecordRecentFile(string path)
    {
        var prefs = _prefsRepo.Load();
        prefs.AddRecentFile(path, 6);
        _prefsRepo.Save(prefs);
        // The collection is rebuilt from the same object that was just saved, so it mirrors stored
        // order.
        RefreshRecentFiles(prefs);
    }

    /// <summary>保存済みユーザープリセットを登録。ステータスメッセージが必要なら保存済みプリセットを返す。</summary>
    public UserRackPreset SavePreset(string fallbackTag, string presetId, string genreId, string characterId, MasteringParams currentParams)
    {
        // With a blank name box and a fallbackTag of "Rock" at 14:05, the name becomes "Rock
        // (14:05)".
        var name = string.IsNullOrWhiteSpace(NewUserPresetName)
            ? $"{fallbackTag} ({DateTime.Now:HH:mm})"
            : NewUserPresetName.Trim();
        var saved = _presetRepo.SavePreset(name, presetId, genreId, characterId, currentParams);
        // The list is reloaded rather than appended to, so its order is the repository's. The new
        // preset is then found by Id, and selection becomes null if it is absent.
        UserPresets.Clear();
        foreach (var p in _presetRepo.LoadAll())
            UserPresets.Add(p);
        SelectedUserPreset = UserPresets.FirstOrDefault(p => p.Id == saved.Id);
        NewUserPresetName = string.Empty;
        return saved;
    }

    public string? DeleteSelectedPreset()
    {
        if (SelectedUserPreset is null) return null;
        var name = SelectedUserPreset.Name;
        // When the repository reports failure, the list and selection stay unchanged.
        if (!_presetRepo.DeletePreset(SelectedUserPreset.Id)) return null;
        UserPresets.Remove(SelectedUserPreset);
        SelectedUserPreset = UserPresets.FirstOrDefault();
        return name;
    }

    public void SaveSessionDocument(string filePath, SessionProjectDocument doc)
    {
        _sessionRepo.Save(filePath, doc);
    }

    public SessionProjectDocument LoadSessionDocument(string filePath)
    {
        return _sessionRepo.Load(filePath);
    }

    // ---- プライベート ----

    private void RefreshRecentFiles(UserPreferences prefs)
    {
        RecentFiles.Clear();
        foreach (var path in prefs.RecentFiles)
        {
            // Blank stored paths are skipped, so HasRecentFiles counts only displayable entries.
            if (!string.IsNullOrWhiteSpace(path))
                RecentFiles.Add(new(Path.GetFileName(path), path));
        }
        OnPropertyChanged(nameof(HasRecentFiles));
    }
}

/// <summary>最近使ったファイルの表示用レコード。</summary>
public sealed record RecentFileItem(string FileName, string FullPath);
