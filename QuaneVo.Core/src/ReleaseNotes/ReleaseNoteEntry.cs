namespace QuaneVo.Core.ReleaseNotes;

/// <summary>
/// One release note entry for in-app viewing.
/// </summary>
public sealed record ReleaseNoteEntry(string Version, string DateIso, IReadOnlyList<string> Highlights, IReadOnlyList<string> Fixes);
