/*
 * Turns a user-entered MeshCentral address into validated URIs for the control WebSocket endpoint
 * and a device page. Both builders go through NormalizeServerUri first, which defaults the scheme
 * to https and rejects anything that is not HTTP or HTTPS. UriBuilder then replaces individual
 * parts, so the only user text placed in a query is a node ID checked against a fixed character
 * set.
 */
namespace ElbeLor.Core;

/// <summary>Normalizes only via URI APIs; never concatenates user input into a command string.</summary>
public static class MeshCentralUrl
{
    public static Uri BuildControlWebSocketUri(string serverUrl)
    {
        var source = NormalizeServerUri(serverUrl);
        // For example, an https address with path /base becomes a wss address with path
        // /base/control.ashx, with query and fragment dropped; http maps to ws.
        var scheme = source.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
        return new UriBuilder(source)
        {
            Scheme = scheme,
            Path = CombinePath(source.AbsolutePath, "control.ashx"),
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
    }

    public static Uri BuildDevicePageUri(string serverUrl, string nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId)) throw new ArgumentException("Node ID is required.", nameof(nodeId));
        var source = NormalizeServerUri(serverUrl);
        // Only the segment after the last slash is used, so node//abc yields abc. An ID ending in
        // a slash leaves an empty segment, which is rejected below.
        var id = nodeId.Split('/').Last();
        if (id.Length == 0 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('@' or '$' or '_' or '-')))
            throw new ArgumentException("MeshCentral node ID contains unsupported characters.", nameof(nodeId));
        return new UriBuilder(source)
        {
            Query = $"viewmode=11&gotonode={id}&hide=31",
            Fragment = string.Empty
        }.Uri;
    }

    public static Uri NormalizeServerUri(string? serverUrl)
    {
        var value = serverUrl?.Trim() ?? string.Empty;
        // A bare host with no scheme is treated as https before parsing.
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("MeshCentral address must be a valid HTTP or HTTPS URL.", nameof(serverUrl));
        return uri;
    }

    private static string CombinePath(string basePath, string leaf)
    {
        var normalized = string.IsNullOrWhiteSpace(basePath) ? "/" : basePath;
        if (!normalized.EndsWith('/')) normalized += "/";
        return normalized + leaf;
    }
}
