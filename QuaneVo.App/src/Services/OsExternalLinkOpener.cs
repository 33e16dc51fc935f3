/*
 * Launches a URL through the operating-system shell, but only when it parses as an absolute URI
 * with the https scheme; it reports false instead of throwing.
 */
using System.Diagnostics;
using QuaneVo.Core.Abstractions;

namespace QuaneVo.App.Services;

/// <summary>
/// Opens an allow-listed external link in the user's default browser. Only <c>https://</c> URLs are
/// opened so a release-note link can never execute a local file path or other handler.
/// </summary>
public sealed class OsExternalLinkOpener : IExternalLinkOpener
{
    public bool TryOpenUrl(string url)
    {
        // Examples that return false here, before any process is started: an "http" or "file" URI,
        // a relative path, or text that does not parse.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            return true;
        }
        catch
        {
            // Any failure to start the shell handler is reported as false.
            return false;
        }
    }
}
