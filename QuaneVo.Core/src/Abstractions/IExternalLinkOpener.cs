using System.Diagnostics.CodeAnalysis;

namespace QuaneVo.Core.Abstractions;

/// <summary>
/// Opens an external URL.
/// </summary>
public interface IExternalLinkOpener
{
    bool TryOpenUrl([NotNullWhen(true)] string? url);
}
