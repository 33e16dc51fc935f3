/*
 * Reduces telemetry content to non-identifying forms: a blocklist check for property keys, fixed
 * labels for license state and audio format, a closed-token cleaner, regex masking of free text,
 * and exception property dictionaries. BuildExceptionProperties walks a short exception chain,
 * passing each message through SanitizeExceptionText and each stack through ExtractSafeFrames, and
 * uses the first in-app frame found to build a grouping fingerprint. The source-generated regexes
 * are shared statics with a 150 ms match timeout. They run in a fixed order in which the broad
 * path patterns fire before the file-name, credential and address patterns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using QuaneVo.Core.Licensing;

namespace QuaneVo.Core.Telemetry;

public static partial class TelemetrySanitizer
{
    /// <summary>
    /// Cap on frames read per exception; frames skipped for having no method still count toward it.
    /// </summary>
    private const int MaxExceptionFrames = 16;
    /// <summary>
    /// Length cap applied after masking and newline flattening.
    /// </summary>
    private const int MaxExceptionMsgLen = 240;

    public static bool IsForbiddenKey(string key)
    {
        // Matching is a case-insensitive substring test, so it is broad: "direction" is blocked by
        // "dir" and "filename" by "file". "ip" is matched only exactly or with an underscore, so
        // "description" passes. Null, blank and '$'-prefixed keys are always forbidden.
        return string.IsNullOrWhiteSpace(key)
            || key.StartsWith('$')
            || key.Contains("email", StringComparison.OrdinalIgnoreCase)
            || key.Contains("license", StringComparison.OrdinalIgnoreCase)
            || key.Contains("key", StringComparison.OrdinalIgnoreCase)
            || key.Contains("holder", StringComparison.OrdinalIgnoreCase)
            || key.Contains("path", StringComparison.OrdinalIgnoreCase)
            || key.Contains("file", StringComparison.OrdinalIgnoreCase)
            || key.Contains("dir", StringComparison.OrdinalIgnoreCase)
            || key.Contains("folder", StringComparison.OrdinalIgnoreCase)
            || key.Contains("track", StringComparison.OrdinalIgnoreCase)
            || key.Contains("song", StringComparison.OrdinalIgnoreCase)
            || key.Contains("artist", StringComparison.OrdinalIgnoreCase)
            || key.Contains("album", StringComparison.OrdinalIgnoreCase)
            || key.Contains("title", StringComparison.OrdinalIgnoreCase)
            || key.Contains("isrc", StringComparison.OrdinalIgnoreCase)
            || key.Contains("user", StringComparison.OrdinalIgnoreCase)
            || key.Contains("name", StringComparison.OrdinalIgnoreCase)
            || key.Contains("token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || key.Contains("machine", StringComparison.OrdinalIgnoreCase)
            || key.Contains("host", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "ip", StringComparison.OrdinalIgnoreCase)
            || key.Contains("_ip", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ip_", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ipv4", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ipv6", StringComparison.OrdinalIgnoreCase);
    }

    public static string TierOf(LicenseStatus status)
    {
        // The property pattern also fails on null, so null and non-activated statuses both give
        // "free".
        return status is { IsActivated: true } ? "pro" : "free";
    }

    public static string EditionOf(LicenseStatus status)
    {
        if (status is null)
        {
            return "free";
        }

        // Order decides the label: an activated Studio edition is "studio" even with an updates
        // date in 2099 or later. An activated status with no date, or an earlier year, is "pro".
        if (status.IsActivated)
        {
            if (status.Edition == LicenseEdition.Studio)
            {
                return "studio";
            }

            if (status.UpdatesUntilUtc is { } updatesUntil && updatesUntil.Year >= 2099)
            {
                return "lifetime";
            }

            return "pro";
        }

        // A non-activated status is labelled only by this one validation status; every other value
        // is "free".
        return status.ValidationStatus == LicenseValidationStatus.UpdatesExpiredPerpetual
            ? "perpetual_expired"
            : "free";
    }

    public static string BucketAudioFormat(string formatOrExt)
    {
        // Null becomes empty, so the result is "other"; ".WAV " normalizes to "wav".
        var normalized = (formatOrExt ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();

        // First substring hit wins: "audio/x-aiff" reaches the "aif" check and gives "aiff", while
        // anything containing "wav" stops here.
        if (normalized.Contains("wav", StringComparison.Ordinal))
        {
            return "wav";
        }

        if (normalized.Contains("flac", StringComparison.Ordinal))
        {
            return "flac";
        }

        if (normalized.Contains("mp3", StringComparison.Ordinal))
        {
            return "mp3";
        }

        if (normalized.Contains("aif", StringComparison.Ordinal))
        {
            return "aiff";
        }

        if (normalized.Contains("ogg", StringComparison.Ordinal) || normalized.Contains("vorbis", StringComparison.Ordinal))
        {
            return "ogg";
        }

        if (normalized.Contains("m4a", StringComparison.Ordinal)
            || normalized.Contains("aac", StringComparison.Ordinal)
            || normalized.Contains("alac", StringComparison.Ordinal))
        {
            return "m4a";
        }

        return "other";
    }

    public static string SanitizeClosedToken(string raw, string fallback = "other", int maxLen = 36)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // The filter runs before Take, so maxLen counts kept characters only; "  Main Window!"
        // becomes "mainwindow".
        var token = new string(raw.Trim()
            .ToLowerInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-')
            .Take(maxLen)
            .ToArray());

        // Input made only of dropped characters, such as "!!", falls back as well.
        return token.Length > 0 ? token : fallback;
    }

    public static string SanitizeExceptionText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var result = text;
        // Quoted paths go first so a path containing spaces is replaced whole, quotes included,
        // before the unquoted patterns cut it at the first space.
        result = QuotedPathRx().Replace(result, "<path>");
        // This pattern is lazy up to a known extension and may span spaces, so "C:\My Music\a
        // b.wav" is caught before WindowsPathRx, whose last segment stops at whitespace.
        result = WindowsFullExtPathRx().Replace(result, "<path>");
        result = WindowsPathRx().Replace(result, "<path>");
        result = WindowsSimplePathRx().Replace(result, "<path>");
        result = UncPathRx().Replace(result, "<path>");
        result = UnixPathRx().Replace(result, "<path>");
        // Bare file names are handled after paths, so a name inside a path already became "<path>"
        // and is not matched twice.
        result = MediaOrBinaryFileRx().Replace(result, "<file>");
        result = EmailRx().Replace(result, "<email>");
        result = LicenseKeyRx().Replace(result, "<license_key>");
        result = KeyIdRx().Replace(result, "<key_id>");
        result = SecretTokenRx().Replace(result, "<secret>");
        result = BearerRx().Replace(result, "Bearer <redacted>");
        result = QueryStringRx().Replace(result, "?<redacted>");
        result = Ipv4Rx().Replace(result, "<ip>");
        // Flattening keeps the message on one line before it is cut to MaxExceptionMsgLen.
        result = result.Replace('\r', ' ').Replace('\n', ' ').Trim();

        return result.Length <= MaxExceptionMsgLen ? result : result.Substring(0, MaxExceptionMsgLen);
    }

    public static Dictionary<string, object> BuildExceptionProperties(Exception ex, string boundary, bool handled = true)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // Only an aggregate with exactly one inner exception is unwrapped; one with several stays
        // as the root.
        var root = ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1
            ? aggregate.InnerExceptions[0]
            : ex;
        // The boundary feeds the fingerprint, the mechanism type and its own property, so it is
        // reduced to a closed token first, with "unknown" for blank input.
        var safeBoundary = SanitizeClosedToken(boundary, "unknown", 36);
        var exceptionList = new List<object>();
        var firstAppFrame = "none";

        var current = root;
        // Depth limit 4 covers the root plus at most three inner exceptions; every entry shares
        // the same handled flag and boundary.
        for (var depth = 0; current != null && depth < 4; current = current.InnerException, depth++)
        {
            var typeName = current.GetType().FullName ?? current.GetType().Name;
            var message = SanitizeExceptionText(current.Message);
            var frames = ExtractSafeFrames(current, out var appFrame);

            // The fingerprint frame comes from the outermost exception in the chain that has any
            // in-app frame; if none has one it stays "none".
            if (firstAppFrame == "none" && !string.IsNullOrEmpty(appFrame))
            {
                firstAppFrame = appFrame;
            }

            exceptionList.Add(new Dictionary<string, object>
            {
                ["type"] = typeName,
                ["value"] = message,
                ["mechanism"] = new Dictionary<string, object>
                {
                    ["handled"] = handled,
                    ["synthetic"] = false,
                    ["type"] = safeBoundary
                },
                ["stacktrace"] = new Dictionary<string, object>
                {
                    ["type"] = "raw",
                    ["frames"] = frames
                }
            });
        }

        var rootType = root.GetType().FullName ?? root.GetType().Name;
        var rootMessage = SanitizeExceptionText(root.Message);
        // The message is left out of the hash, so the same failure with different text groups
        // together. The hash covers "type|boundary|frame" as UTF-8. The uppercase hex of SHA-256
        // is cut to 16 characters (8 bytes) and lowercased, giving e.g.
        // "System.IO.IOException:ui:" plus 16 hex digits.
        var fingerprintHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{rootType}|{safeBoundary}|{firstAppFrame}")))
            .Substring(0, 16)
            .ToLowerInvariant();

        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["$exception_list"] = exceptionList,
            ["$exception_type"] = rootType,
            ["$exception_message"] = rootMessage,
            ["$exception_level"] = handled ? "error" : "fatal",
            ["$exception_fingerprint"] = $"{rootType}:{safeBoundary}:{fingerprintHash}",
            ["boundary"] = safeBoundary,
            ["handled"] = handled
        };
    }

    private static List<Dictionary<string, object>> ExtractSafeFrames(Exception ex, out string firstAppFrame)
    {
        firstAppFrame = string.Empty;
        var result = new List<Dictionary<string, object>>();

        // Passing false means no file names or line numbers are read, so frames carry only type,
        // method and assembly names.
        var frames = new StackTrace(ex, false).GetFrames();
        if (frames == null || frames.Length == 0)
        {
            return result;
        }

        foreach (var frame in frames.Take(MaxExceptionFrames))
        {
            var method = frame.GetMethod();
            if (method is null)
            {
                continue;
            }

            var declaringTypeName = method.DeclaringType?.FullName ?? "<global>";
            var function = declaringTypeName + "." + method.Name;
            // A frame counts as in-app only when its declaring type's full name starts with
            // "QuaneVo." under ordinal comparison; methods with no declaring type are "<global>"
            // and never in-app.
            var inApp = declaringTypeName.StartsWith("QuaneVo.", StringComparison.Ordinal);

            if (inApp && string.IsNullOrEmpty(firstAppFrame))
            {
                firstAppFrame = function;
            }

            result.Add(new Dictionary<string, object>
            {
                ["function"] = function,
                ["module"] = method.DeclaringType?.Assembly.GetName().Name ?? "unknown",
                ["in_app"] = inApp,
                ["resolved"] = true
            });
        }

        return result;
    }

    /// <summary>
    /// Requires an opening quote followed by a drive, a UNC prefix or one of the listed Unix roots,
    /// then consumes everything up to the next quote.
    /// </summary>
    [GeneratedRegex("['\"](?:[A-Za-z]:[/\\\\]|\\\\\\\\|/(?:Users|home|var|tmp|mnt|opt|root|etc|Volumes)/)[^'\"\\r\\n]+['\"]", RegexOptions.None, 150)]
    private static partial Regex QuotedPathRx();

    [GeneratedRegex("(?<![A-Za-z])[A-Za-z]:[/\\\\]+[^\\r\\n\"'<>|,;\\]]+?\\.(?:wav|flac|mp3|aif|aiff|ogg|m4a|lfproj|smproj|onnx|exe|dll|json|smlic|smrev|log)\\b", RegexOptions.IgnoreCase, 150)]
    private static partial Regex WindowsFullExtPathRx();

    /// <summary>
    /// Needs at least one separator-terminated directory before a final segment, so "C:\a\b"
    /// matches here while "C:\a" is left to WindowsSimplePathRx.
    /// </summary>
    [GeneratedRegex("(?<![A-Za-z])[A-Za-z]:[/\\\\]+(?:[^\\r\\n\"'<>|,;\\]/\\\\]+[/\\\\]+)+[^\\s\"'<>|,;)\\]/\\\\]+", RegexOptions.None, 150)]
    private static partial Regex WindowsPathRx();

    [GeneratedRegex("(?<![A-Za-z])[A-Za-z]:[/\\\\][^\\s\"'<>|,;)\\]]+", RegexOptions.None, 150)]
    private static partial Regex WindowsSimplePathRx();

    [GeneratedRegex("\\\\\\\\[^\\s\"'<>|,;)\\]/\\\\]+(?:\\\\[^\\r\\n\"'<>|,;\\]/\\\\]+)+", RegexOptions.None, 150)]
    private static partial Regex UncPathRx();

    [GeneratedRegex("/(?:Users|home|var|tmp|mnt|opt|root|etc|Volumes)/[^\\s\"'<>|,;)\\]]+", RegexOptions.None, 150)]
    private static partial Regex UnixPathRx();

    /// <summary>
    /// Omits exe, dll, json and log, so bare names such as "app.dll" stay readable; only full paths
    /// with those extensions are masked.
    /// </summary>
    [GeneratedRegex("\\b[A-Za-z0-9._\\-]+\\.(?:wav|flac|mp3|aif|aiff|ogg|m4a|lfproj|smproj|onnx|smlic|smrev)\\b", RegexOptions.IgnoreCase, 150)]
    private static partial Regex MediaOrBinaryFileRx();

    /// <summary>
    /// Also matches a percent-encoded at sign, as found in URLs.
    /// </summary>
    [GeneratedRegex("\\b[A-Za-z0-9._%+\\-]+(?:@|%40)[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}\\b", RegexOptions.IgnoreCase, 150)]
    private static partial Regex EmailRx();

    [GeneratedRegex("\\b(?:LF1|SM1)-[A-Za-z0-9._\\-]+\\b", RegexOptions.None, 150)]
    private static partial Regex LicenseKeyRx();

    [GeneratedRegex("\\b(?:LF|SM)-[A-Za-z0-9_\\-]{5,}\\b", RegexOptions.None, 150)]
    private static partial Regex KeyIdRx();

    /// <summary>
    /// Matches fixed credential prefixes followed by any run of token characters.
    /// </summary>
    [GeneratedRegex("\\b(?:ph[csx]_|[sr]k_(?:live|test)_|cs_(?:live|test)_|pi_|cus_|whsec_|eyJ)[A-Za-z0-9._\\-]+\\b", RegexOptions.None, 150)]
    private static partial Regex SecretTokenRx();

    [GeneratedRegex("\\b(?:Bearer|Basic)\\s+\\S+", RegexOptions.IgnoreCase, 150)]
    private static partial Regex BearerRx();

    /// <summary>
    /// Any question mark not preceded by a backslash, together with the non-space run after it, is
    /// replaced, not only those in URLs.
    /// </summary>
    [GeneratedRegex("(?<!\\\\)\\?[^\\s\"'<>]+", RegexOptions.None, 150)]
    private static partial Regex QueryStringRx();

    [GeneratedRegex("\\b(?:\\d{1,3}\\.){3}\\d{1,3}\\b", RegexOptions.None, 150)]
    private static partial Regex Ipv4Rx();
}
