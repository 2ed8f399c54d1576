/*
 * Wraps one node from a MeshCentral nodes event and derives support codes from it. Codes come
 * first from the node's name and reported name. Only when neither yields a code are the
 * help-request messages scanned: structured requests are parsed through SupportRequestDetails and
 * other text through SessionCode. GetRequestDetails returns the full request that matches a
 * normalized code.
 */
namespace ElbeLor.Core;

/// <summary>A compact device-group/node representation from MeshCentral's nodes event.</summary>
public sealed record MeshCentralNode(
    string Id,
    string Name,
    string MeshId,
    long ConnectionState,
    string? OperatingSystem,
    IReadOnlyList<string> HelpRequests,
    string? ReportedName = null,
    long AgentCapabilities = 0)
{
    /// <summary>
    /// Only bit 0 of ConnectionState is tested, so a state of 5 counts as online and 4 does not.
    /// </summary>
    public bool IsOnline => (ConnectionState & 1L) != 0L;
    public bool IsElbeLorAgent => SessionCode.FromAgentName(ReportedName) is not null ||
        SessionCode.FromAgentName(Name) is not null;

    public IReadOnlyList<string> GetSupportCodes(string? prefix = null) =>
        new[] { SessionCode.FromAgentName(Name, prefix), SessionCode.FromAgentName(ReportedName, prefix) }
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray() is { Length: > 0 } codes
                ? codes
                : HelpRequests
                    .SelectMany(message => SupportRequestDetails.IsPDeskMessage(message)
                        ? SupportRequestDetails.TryParse(message, out var details) ? new[] { details.Code } : Array.Empty<string>()
                        : SessionCode.ExtractFrom(message))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

    public SupportRequestDetails? GetRequestDetails(string code)
    {
        var normalized = SessionCode.Normalize(code);
        foreach (var message in HelpRequests)
            if (SupportRequestDetails.TryParse(message, out var details) && details.Code == normalized)
                return details;
        return null;
    }
}
