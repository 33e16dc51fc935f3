/*
 * Facts fixed at build time: the version shown and reported, the build date that licence update
 * windows are compared against, and an optional compiled-in verification key (none here, so the
 * embedded default of LicenseCrypto applies).
 */
using QuaneVo.Core.ReleaseNotes;

namespace QuaneVo.Core.Licensing;

public static class BuildMetadata
{
    /// <summary>Version in d.d.d form, the newest release-notes entry.</summary>
    public const string AppVersion = ReleaseNotesCatalog.LatestVersion;

    /// <summary>Build date of this release (the date of its release-notes entry).</summary>
    public static DateTimeOffset AppBuildUtc { get; } = new(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Verification key compiled into the build; null uses the embedded default.</summary>
    public static byte[]? CompiledPublicKeySpkiDer => null;
}
