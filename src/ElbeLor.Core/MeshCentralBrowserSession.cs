/*
 * Bundles a server address, a context identifier and a list of name/value cookie pairs; each value
 * is set once and never checked.
 */
namespace ElbeLor.Core;

/// <summary>کوکی‌های لازم برای ساخت Context اجرایی Browser داخل WebView2.</summary>
public sealed class MeshCentralBrowserSession
{
    /// <summary>
    /// Internal, so only code in this assembly can create a session.
    /// </summary>
    internal MeshCentralBrowserSession(Uri serverUri, string contextId, IReadOnlyList<MeshCentralBrowserCookie> cookies)
    {
        ServerUri = serverUri;
        ContextId = contextId;
        Cookies = cookies;
    }

    public Uri ServerUri { get; }
    public string ContextId { get; }
    public IReadOnlyList<MeshCentralBrowserCookie> Cookies { get; }
}

public sealed record MeshCentralBrowserCookie(string Name, string Value);
