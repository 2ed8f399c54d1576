namespace ElbeLor.Core;

/// <summary>Rewrites a MeshAgent .msh configuration (key=value lines) for one support session.</summary>
internal static class AgentConfiguration
{
    public static string ForSession(string configuration, string code, string serviceName)
    {
        var agentName = SessionCode.ToAgentName(code);
        // Every line that already sets agentName or meshServiceName is replaced; blank lines are
        // dropped and all other settings stay in their order.
        var lines = configuration.ReplaceLineEndings("\n").Split('\n')
            .Where(line => line.Trim().Length > 0 && !SetsKey(line, "agentName") && !SetsKey(line, "meshServiceName"))
            .Append("agentName=" + agentName)
            .Append("meshServiceName=" + serviceName);
        return string.Join("\r\n", lines) + "\r\n";
    }

    private static bool SetsKey(string line, string key)
    {
        var separator = line.IndexOf('=');
        return separator >= 0 && line[..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
    }
}
