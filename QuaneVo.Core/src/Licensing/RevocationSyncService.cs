/*
 * Keeps a verified revocation list on disk and refreshes it from a remote feed when it can. Every
 * read, whether cached or fetched, goes through VerifyRaw. VerifyRaw uses the injected native
 * verifier when one is present, and otherwise the managed check with the given or default key.
 * LoadCached raises _highestAcceptedVersionMs from the disk copy, and SyncOpportunisticAsync
 * passes that value to the verifier as minVersionMs for the fetched list. Fetch and verification
 * failures fall back to the cached result, while file write errors propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaneVo.Core.Projects;

namespace QuaneVo.Core.Licensing
{
    public sealed record RevocationSyncResult(
        bool Updated,
        long VersionMs,
        IReadOnlyList<string> RevokedFingerprints);

    public sealed class RevocationSyncService
    {
        private readonly byte[]? _publicKeySpkiDer;
        private readonly INativeLicenseVerifier? _nativeVerifier;
        private readonly IRevocationFeedClient _feedClient;
        private readonly string _cacheFilePath;
        /// <summary>
        /// Persists across calls on the same instance, so a version seen once is still passed on
        /// after the cache file disappears.
        /// </summary>
        private long _highestAcceptedVersionMs;

        public RevocationSyncService(
            byte[]? publicKeySpkiDer = null,
            string? storageDirectory = null,
            INativeLicenseVerifier? nativeVerifier = null,
            IRevocationFeedClient? feedClient = null)
        {
            _publicKeySpkiDer = publicKeySpkiDer;
            _nativeVerifier = nativeVerifier;
            _feedClient = feedClient ?? new HttpRevocationFeedClient();
            var directory = storageDirectory ?? UserPresetStore.GetDefaultAppDataDirectory();
            // The file name is fixed, so instances given the same directory share one cache file.
            _cacheFilePath = Path.Combine(directory, "revocations.smrev");
        }

        public RevocationSyncResult LoadCached(DateTimeOffset? nowUtc = null)
        {
            if (!File.Exists(_cacheFilePath))
                return new RevocationSyncResult(false, 0, Array.Empty<string>());

            try
            {
                var raw = File.ReadAllText(_cacheFilePath, Encoding.UTF8);
                // The stored copy is verified again on every read, so a corrupted or altered file
                // yields an empty result instead of its contents.
                var verified = VerifyRaw(raw, nowUtc, minVersionMs: 0);
                if (!verified.IsValid || verified.Payload is null)
                    return new RevocationSyncResult(false, 0, Array.Empty<string>());
                _highestAcceptedVersionMs = Math.Max(_highestAcceptedVersionMs, verified.Payload.Version);
                return new RevocationSyncResult(false, verified.Payload.Version, verified.Payload.Ids);
            }
            catch
            {
                return new RevocationSyncResult(false, 0, Array.Empty<string>());
            }
        }

        public async Task<RevocationSyncResult> SyncOpportunisticAsync(
            Uri? feedUri,
            DateTimeOffset? nowUtc = null,
            CancellationToken cancellationToken = default)
        {
            var cached = LoadCached(nowUtc);
            if (feedUri is null) return cached;

            var raw = await _feedClient.FetchRawFeedAsync(feedUri, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw)) return cached;

            var verified = VerifyRaw(raw, nowUtc, minVersionMs: _highestAcceptedVersionMs);
            if (!verified.IsValid || verified.Payload is null) return cached;
            // Example: with a cache at version 500, a feed at 500 returns Updated false with the
            // feed's ids and writes nothing, while a feed at 501 replaces the file. With no cache
            // (version 0), any verified feed is written.
            if (cached.VersionMs > 0 && verified.Payload.Version <= cached.VersionMs)
                return new RevocationSyncResult(false, verified.Payload.Version, verified.Payload.Ids);

            _highestAcceptedVersionMs = verified.Payload.Version;
            var directory = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The process id and a random GUID keep concurrent writers from sharing a temporary
            // file, and the move replaces the cache instead of writing it in place.
            var tmpPath = _cacheFilePath + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The stored text differs from what was verified only by a dropped leading BOM and
                // surrounding whitespace, and it is written without a BOM.
                await File.WriteAllTextAsync(tmpPath, raw.TrimStart('\uFEFF').Trim(), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
                File.Move(tmpPath, _cacheFilePath, overwrite: true);
            }
            finally
            {
                // The temporary file remains only if the write or the move failed; the exception
                // still propagates after this cleanup.
                if (File.Exists(tmpPath))
                {
                    try { File.Delete(tmpPath); } catch { }
                }
            }

            return new RevocationSyncResult(true, verified.Payload.Version, verified.Payload.Ids);
        }

        private RevocationVerificationResult VerifyRaw(string raw, DateTimeOffset? nowUtc, long minVersionMs)
        {
            if (_nativeVerifier is null)
                return LicenseRevocation.Verify(raw, _publicKeySpkiDer ?? LicenseCrypto.DefaultPublicKeySpki, nowUtc, minVersionMs);
            // The native verifier receives the key as given, possibly null, whereas the managed
            // path substitutes the default key.
            return _nativeVerifier.VerifyRevocationList(raw, _publicKeySpkiDer, nowUtc, minVersionMs);
        }
    }
}
