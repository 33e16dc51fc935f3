/*
 * Runs an offline trial: a 14-day period counted from the first time the state was seen, a
 * lifetime count of stem cuts, and a count of exports that are allowed only while that period
 * lasts. Every public call takes the lock and runs LoadOrInitLocked, which reads both the primary
 * file and the mirror, merges them, and writes them back when anything changed. The result is then
 * turned into a snapshot that is stored in Current. Each write stamps a truncated SHA-256 seal
 * over the counters and timestamps. A copy whose fields or seal don't check out is read as
 * Tampered, and both files are then rewritten with a fully spent state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Licensing;

/// <summary>离线 14 天试用与 Stem 额度。</summary>
public sealed class OfflineTrialStateService : ITrialStateService
{
    /// <summary>
    /// ToSnapshot turns this into 14 × 86400 = 1,209,600 seconds.
    /// </summary>
    public const int TrialCleanDays = 14;
    /// <summary>
    /// This is a lifetime count: stem cuts stay available after the 14 days end, until ten have
    /// been used.
    /// </summary>
    public const int StemCutFreeLimit = 10;
    /// <summary>干净试用期内可用的导出次数（Pro 不受限）。</summary>
    public const int ExportTrialFreeLimit = 3;

    private const string FileName = "trial_state.json";
    /// <summary>与 trial_state.json 并行写入，主文件未落盘时仍可恢复。</summary>
    private const string MirrorFileName = ".trial_mirror";

    /// <summary>
    /// Used only for writing; reading relies on the JsonPropertyName attributes with default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Writes without a BOM, and ReadTrialFile strips a leading BOM anyway.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _storageDir;
    private readonly string _filePath;
    private readonly string _mirrorPath;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serializes calls within this instance only; other instances or processes reach the same
    /// files without it.
    /// </summary>
    private readonly object _gate = new();

    public OfflineTrialStateService(string? storageDirectory = null, Func<DateTimeOffset>? clock = null)
    {
        // With no directory given, the default app-data directory is used, which also moves the
        // mirror to a per-OS cache folder.
        _storageDir = storageDirectory ?? UserPresetStore.GetDefaultAppDataDirectory();
        _filePath = Path.Combine(_storageDir, FileName);
        _mirrorPath = ResolveMirrorPath(_storageDir);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The constructor does file I/O: it reads both copies and may write them before Current is
        // first set.
        Current = Refresh();
    }

    /// <summary>
    /// Used only to verify version-1 files. It hashes the pipe-joined invariant-culture text and
    /// keeps the first 16 of 32 bytes, giving 32 lowercase hex characters.
    /// </summary>
    public static string ComputeSeal(int version, long firstSeenUtc, long lastSeenUtc, int stemCutUses)
    {
        var material = string.Create(
            CultureInfo.InvariantCulture,
            $"lf-trial-seal-v1|{version}|{firstSeenUtc}|{lastSeenUtc}|{stemCutUses}");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>
    /// The version is part of the hashed text, so the same counters seal differently under v1 and
    /// v2.
    /// </summary>
    public static string ComputeSealV2(
        int version,
        long firstSeenUtc,
        long lastSeenUtc,
        int stemCutUses,
        int exportTrialUses)
    {
        var material = string.Create(
            CultureInfo.InvariantCulture,
            $"lf-trial-seal-v2|{version}|{firstSeenUtc}|{lastSeenUtc}|{stemCutUses}|{exportTrialUses}");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>
    /// The last snapshot computed; every public method replaces it.
    /// </summary>
    public TrialStateSnapshot Current { get; private set; }

    public TrialStateSnapshot Refresh()
    {
        lock (_gate)
        {
            var now = _clock().ToUnixTimeSeconds();
            var dto = LoadOrInitLocked(now);
            Current = ToSnapshot(dto, now);
            return Current;
        }
    }

    /// <summary>
    /// Pro skips counting and only refreshes. Otherwise the call fails once ten cuts are used,
    /// regardless of trial days.
    /// </summary>
    public bool TryConsumeStemCutTrial(bool isProUnlocked, out TrialStateSnapshot updated)
    {
        if (isProUnlocked)
        {
            updated = Refresh();
            return true;
        }

        lock (_gate)
        {
            var now = _clock().ToUnixTimeSeconds();
            var dto = LoadOrInitLocked(now);
            // At 9 uses the count becomes 10, is saved, and the call returns true; at 10 it
            // returns false with no write.
            if (dto.StemCutUses >= StemCutFreeLimit)
            {
                Current = ToSnapshot(dto, now);
                updated = Current;
                return false;
            }

            dto.StemCutUses++;
            // LastSeenUtc only moves forward, so setting the clock back never adds days in
            // ToSnapshot.
            if (now > dto.LastSeenUtc)
                dto.LastSeenUtc = now;
            // Both copies are re-sealed and written before Current is updated.
            SaveLocked(dto);
            Current = ToSnapshot(dto, now);
            updated = Current;
            return true;
        }
    }

    /// <summary>
    /// Needs both days remaining and fewer than three exports; Pro bypasses both and counts
    /// nothing.
    /// </summary>
    public bool TryConsumeExportTrial(bool isProUnlocked, out TrialStateSnapshot updated)
    {
        if (isProUnlocked)
        {
            updated = Refresh();
            return true;
        }

        lock (_gate)
        {
            var now = _clock().ToUnixTimeSeconds();
            var dto = LoadOrInitLocked(now);
            var snap = ToSnapshot(dto, now);
            // The snapshot is taken before incrementing. For example, on day 15 with one export
            // used, TrialDaysRemaining is 0, so the call returns false.
            if (snap.TrialDaysRemaining <= 0 || dto.ExportTrialUses >= ExportTrialFreeLimit)
            {
                Current = snap;
                updated = Current;
                return false;
            }

            dto.ExportTrialUses++;
            if (now > dto.LastSeenUtc)
                dto.LastSeenUtc = now;
            SaveLocked(dto);
            Current = ToSnapshot(dto, now);
            updated = Current;
            return true;
        }
    }

    /// <summary>
    /// The mirror goes to a per-OS cache folder only when storageDir equals the default app-data
    /// directory. The check compares full paths with trailing separators trimmed and ignores case.
    /// Otherwise, or when the OS folder lookup is blank, the mirror sits beside the main file.
    /// </summary>
    private static string ResolveMirrorPath(string storageDir)
    {
        var defaultDir = UserPresetStore.GetDefaultAppDataDirectory();
        if (string.Equals(
                Path.GetFullPath(storageDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(defaultDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            if (OperatingSystem.IsMacOS())
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(home))
                    return Path.Combine(home, "Library", "Caches", "QuaneVo", MirrorFileName);
            }
            else if (OperatingSystem.IsLinux())
            {
                // On Linux, XDG_CACHE_HOME wins when it is set, then ~/.cache.
                var xdgCache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
                if (!string.IsNullOrWhiteSpace(xdgCache))
                    return Path.Combine(xdgCache.Trim(), "QuaneVo", MirrorFileName);
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(home))
                    return Path.Combine(home, ".cache", "QuaneVo", MirrorFileName);
            }
            else
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(local))
                    return Path.Combine(local, "QuaneVo", MirrorFileName);
            }
        }

        return Path.Combine(storageDir, MirrorFileName);
    }

    /// <summary>
    /// Missing covers files that are absent, unreadable or still empty after retries. Tampered
    /// covers bad ranges, bad JSON or a seal mismatch.
    /// </summary>
    private enum ParseOutcome
    {
        Missing,
        Valid,
        /// <summary>
        /// A version-1 file is accepted with a blank sig or a matching v1 seal.
        /// </summary>
        ValidLegacyUnsigned,
        Tampered,
    }

    private static (ParseOutcome Outcome, TrialStateDto? Dto) ReadTrialFile(string path)
    {
        if (!File.Exists(path))
            return (ParseOutcome.Missing, null);
        // Up to three attempts, with 15 ms pauses, to ride out transient read failures, empty
        // content or malformed JSON.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            string raw;
            try
            {
                raw = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (IOException)
            {
                if (attempt < 2)
                {
                    Thread.Sleep(15);
                    continue;
                }

                // A third IOException, or denied access, counts as Missing, not Tampered, so the
                // other copy can still carry the state.
                return (ParseOutcome.Missing, null);
            }
            catch (UnauthorizedAccessException)
            {
                return (ParseOutcome.Missing, null);
            }

            var cleaned = raw.TrimStart('\uFEFF').Trim();
            if (string.IsNullOrEmpty(cleaned))
            {
                if (attempt < 2)
                    Thread.Sleep(15);
                else
                    return (ParseOutcome.Missing, null);

                continue;
            }

            try
            {
                var dto = JsonSerializer.Deserialize<TrialStateDto>(cleaned);
                // Valid ranges are: version 1 or 2, FirstSeenUtc above zero, and non-negative
                // counts. LastSeenUtc is not range-checked here.
                if (dto == null || dto.Version <= 0 || dto.Version > 2 ||
                    dto.FirstSeenUtc <= 0 || dto.StemCutUses < 0 || dto.ExportTrialUses < 0)
                    return (ParseOutcome.Tampered, null);

                if (dto.Version == 1)
                {
                    // Version 1 has no export counter, so a non-zero value is rejected.
                    if (dto.ExportTrialUses > 0)
                        return (ParseOutcome.Tampered, null);
                    var legacySig = ComputeSeal(1, dto.FirstSeenUtc, dto.LastSeenUtc, dto.StemCutUses);
                    if (!string.IsNullOrWhiteSpace(dto.Sig) &&
                        !string.Equals(dto.Sig.Trim(), legacySig, StringComparison.OrdinalIgnoreCase))
                        return (ParseOutcome.Tampered, null);
                    // The file is upgraded in memory only; LoadOrInitLocked saves it, which
                    // re-seals it as v2.
                    dto.Version = 2;
                    return (ParseOutcome.ValidLegacyUnsigned, dto);
                }

                // Version 2 requires a non-blank sig that matches after trimming, ignoring case.
                var v2Sig = ComputeSealV2(2, dto.FirstSeenUtc, dto.LastSeenUtc, dto.StemCutUses, dto.ExportTrialUses);
                if (!string.IsNullOrWhiteSpace(dto.Sig) &&
                    string.Equals(dto.Sig.Trim(), v2Sig, StringComparison.OrdinalIgnoreCase))
                    return (ParseOutcome.Valid, dto);
                return (ParseOutcome.Tampered, null);
            }
            catch (JsonException)
            {
                // JSON errors are retried and become Tampered on the third attempt; any other
                // exception is Tampered at once.
                if (attempt < 2)
                {
                    Thread.Sleep(15);
                    continue;
                }
                return (ParseOutcome.Tampered, null);
            }
            catch
            {
                return (ParseOutcome.Tampered, null);
            }
        }

        return (ParseOutcome.Missing, null);
    }

    /// <summary>
    /// The caller must hold _gate. The method returns the merged state and persists it when it
    /// changed.
    /// </summary>
    private TrialStateDto LoadOrInitLocked(long now)
    {
        var (primaryOut, prim) = ReadTrialFile(_filePath);
        var (mirrorOut, mir) = ReadTrialFile(_mirrorPath);

        // The spent state has FirstSeenUtc 1, so elapsed time is far past 14 days, and both
        // counters sit at their limits. It is saved with a fresh seal, so later loads read it as
        // Valid and it stays spent.
        if (primaryOut == ParseOutcome.Tampered || mirrorOut == ParseOutcome.Tampered)
        {
            var locked = new TrialStateDto
            {
                Version = 2,
                FirstSeenUtc = 1,
                LastSeenUtc = Math.Max(1, now),
                StemCutUses = StemCutFreeLimit,
                ExportTrialUses = ExportTrialFreeLimit,
            };
            SaveLocked(locked);
            return locked;
        }

        TrialStateDto merged;
        bool needsSave;
        if (prim != null && mir != null)
        {
            // The merge keeps whichever side is further along. For example, primary {first 1000,
            // stems 4} and mirror {first 1200, stems 6} merge to {first 1000, stems 6}, so losing
            // or rolling back one copy doesn't reset anything.
            merged = new TrialStateDto
            {
                Version = 2,
                FirstSeenUtc = Math.Min(prim.FirstSeenUtc, mir.FirstSeenUtc),
                LastSeenUtc = Math.Max(prim.LastSeenUtc, mir.LastSeenUtc),
                StemCutUses = Math.Max(prim.StemCutUses, mir.StemCutUses),
                ExportTrialUses = Math.Max(prim.ExportTrialUses, mir.ExportTrialUses),
            };
            // The state is saved whenever a legacy copy was read or the copies differ, so both end
            // up identical.
            needsSave = primaryOut == ParseOutcome.ValidLegacyUnsigned
                        || mirrorOut == ParseOutcome.ValidLegacyUnsigned
                        || merged.FirstSeenUtc != prim.FirstSeenUtc
                        || merged.FirstSeenUtc != mir.FirstSeenUtc
                        || merged.LastSeenUtc != prim.LastSeenUtc
                        || merged.LastSeenUtc != mir.LastSeenUtc
                        || merged.StemCutUses != prim.StemCutUses
                        || merged.StemCutUses != mir.StemCutUses
                        || merged.ExportTrialUses != prim.ExportTrialUses
                        || merged.ExportTrialUses != mir.ExportTrialUses;
        }
        else if (prim != null)
        {
            // With only one readable copy, the save recreates the other.
            merged = prim;
            needsSave = true;
        }
        else if (mir != null)
        {
            merged = mir;
            needsSave = true;
        }
        else
        {
            // When neither copy exists, a new trial starts now.
            merged = new TrialStateDto
            {
                Version = 2,
                FirstSeenUtc = now,
                LastSeenUtc = now,
                StemCutUses = 0,
                ExportTrialUses = 0,
            };
            needsSave = true;
        }

        if (merged.FirstSeenUtc <= 0)
        {
            merged.FirstSeenUtc = now;
            needsSave = true;
        }

        // The visit time moves forward, and the move is persisted.
        if (now > merged.LastSeenUtc)
        {
            merged.LastSeenUtc = now;
            needsSave = true;
        }

        if (needsSave)
            SaveLocked(merged);

        return merged;
    }

    /// <summary>临时文件带随机后缀，避免争用同名 .tmp。</summary>
    private static void WriteAtomic(string path, string json)
    {
        // The process id and GUID keep concurrent writers off each other's temp file.
        var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(tmp, json, Utf8NoBom);
            const int maxMoveAttempts = 5;
            // The move is retried up to five times, 12 ms apart. The last IOException escapes the
            // filter and is swallowed below.
            for (var attempt = 0; attempt < maxMoveAttempts; attempt++)
            {
                try
                {
                    File.Move(tmp, path, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < maxMoveAttempts - 1)
                {
                    Thread.Sleep(12);
                }
            }
        }
        catch
        {
            // 试用文件写失败不影响主流程。
        }
        finally
        {
            // Removes the temp file whenever the move never happened.
            if (File.Exists(tmp))
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>
    /// Always writes version 2 with a fresh seal, and the same JSON to both paths. A failed write
    /// leaves that copy stale, and the next merge reconciles it.
    /// </summary>
    private void SaveLocked(TrialStateDto dto)
    {
        dto.Version = 2;
        dto.Sig = ComputeSealV2(2, dto.FirstSeenUtc, dto.LastSeenUtc, dto.StemCutUses, dto.ExportTrialUses);
        var json = JsonSerializer.Serialize(dto, JsonOpts);
        WriteAtomic(_filePath, json);
        WriteAtomic(_mirrorPath, json);
    }

    private static TrialStateSnapshot ToSnapshot(TrialStateDto dto, long now)
    {
        // Taking the later of now and LastSeenUtc means a clock moved backwards can't restore
        // days.
        long effective = Math.Max(now, dto.LastSeenUtc);
        var elapsed = Math.Max(0L, effective - dto.FirstSeenUtc);
        const long total = TrialCleanDays * 86400L;
        var remainingSec = Math.Max(0L, total - elapsed);
        // Days are rounded up. With 13 days and 1 hour elapsed, 82,800 s remain, and (82800 +
        // 86399) / 86400 = 1 day. On a fresh trial the result is capped at 14.
        var trialDays = remainingSec <= 0 ? 0 : (int)Math.Min((long)TrialCleanDays, (remainingSec + 86399L) / 86400L);
        var stemRemaining = Math.Max(0, StemCutFreeLimit - Math.Max(0, dto.StemCutUses));
        // Exports drop to zero once the days run out, even if the count is below three.
        var exportRemaining = trialDays <= 0
            ? 0
            : Math.Max(0, ExportTrialFreeLimit - Math.Max(0, dto.ExportTrialUses));
        return new TrialStateSnapshot(trialDays, stemRemaining, StemCutFreeLimit, exportRemaining, ExportTrialFreeLimit);
    }

    /// <summary>
    /// A JSON document without "v" reads as version 1 through the default, and goes down the legacy
    /// path. Sig is omitted when null, but SaveLocked always sets it.
    /// </summary>
    private sealed class TrialStateDto
    {
        [JsonPropertyName("v")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("first_seen_utc")]
        public long FirstSeenUtc { get; set; }

        [JsonPropertyName("last_seen_utc")]
        public long LastSeenUtc { get; set; }

        [JsonPropertyName("stem_cut_uses")]
        public int StemCutUses { get; set; }

        [JsonPropertyName("export_trial_uses")]
        public int ExportTrialUses { get; set; }

        [JsonPropertyName("sig")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Sig { get; set; }
    }
}
