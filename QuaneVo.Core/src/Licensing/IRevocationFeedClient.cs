/*
 * Fetches the raw text of a revocation feed from a URI asynchronously, and the fetch can be
 * cancelled.
 */
namespace QuaneVo.Core.Licensing;

public interface IRevocationFeedClient
{
    /// <summary>Null when the feed could not be fetched.</summary>
    Task<string?> FetchRawFeedAsync(Uri feedUri, CancellationToken cancellationToken = default);
}
