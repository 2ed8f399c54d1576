/*
 * Starts the native support agent from one of two sources. If an `Agent.exe` resource is embedded
 * in this assembly, the agent program stream and the `Agent.msh` configuration text are read from
 * resources. Otherwise the file paths named in the client settings are used.
 */
using System.IO;
using System.Reflection;
using ElbeLor.Core;

namespace ElbeLor.Client;

internal static class AgentRuntime
{
    private static readonly Assembly Assembly = typeof(AgentRuntime).Assembly;
    /// <summary>
    /// The same check decides whether `ClientSettings.Load` reads the embedded `Settings.json` or
    /// `appsettings.json` from disk.
    /// </summary>
    public static bool IsBundled => Assembly.GetManifestResourceInfo("ElbeLor.Client.Agent.exe") is not null;
    /// <summary>
    /// Resource names are prefixed with the assembly's namespace, so "Agent.exe" resolves to
    /// "ElbeLor.Client.Agent.exe".
    /// </summary>
    internal static Stream OpenResource(string name) => Assembly.GetManifestResourceStream("ElbeLor.Client." + name) ?? throw new InvalidDataException("فایل داخلی موردنیاز برنامه موجود نیست. نسخهٔ کامل را دوباره دریافت کنید.");
    public static void Start(NativeAgentSession session, ClientSettings settings)
    {
        // Relative paths such as the default "MeshAgent.exe" resolve against the application
        // directory, not the current working directory.
        if (!IsBundled) { session.Start(ResolvePath(settings.AgentExecutable), ResolvePath(settings.AgentConfiguration)); return; }
        using var program = OpenResource("Agent.exe");
        using var configuration = new StreamReader(OpenResource("Agent.msh"));
        // Both resource streams are disposed as soon as `session.Start` returns.
        session.Start(program, configuration.ReadToEnd());
    }
    /// <summary>
    /// Rooted paths are returned unchanged.
    /// </summary>
    private static string ResolvePath(string path) => Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
}
