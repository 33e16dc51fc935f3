/*
 * Downloads the revocation feed as UTF-8 text and returns null instead of throwing on any failure:
 * a non-success status, an oversized body, a timeout, cancellation or a network error. One static
 * client with a 4-second timeout serves every call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneVo.Core.Licensing
{
    public sealed class HttpRevocationFeedClient : IRevocationFeedClient
    {
        private const int MaxRevocationFeedBytes = 1024 * 1024; // 1 MB cap

        private static readonly HttpClient SharedClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(4)
        };

        public async Task<string?> FetchRawFeedAsync(Uri feedUri, CancellationToken cancellationToken = default)
        {
            try
            {
                // Reading only the headers first lets the size limits apply before the body is
                // buffered.
                using var resp = await SharedClient.GetAsync(feedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                if (resp.Content.Headers.ContentLength > MaxRevocationFeedBytes) return null;

                await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var ms = new MemoryStream();
                byte[] buf = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buf, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The declared length can be missing or wrong, so the running total is checked
                    // for each chunk.
                    if (ms.Length + read > MaxRevocationFeedBytes) return null;
                    ms.Write(buf, 0, read);
                }
                // GetBuffer exposes the whole backing array, which can be longer than the data, so
                // only ms.Length bytes are decoded.
                return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
            catch
            {
                return null;
            }
        }
    }
}
