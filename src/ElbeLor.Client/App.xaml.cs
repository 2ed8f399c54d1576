/*
 * Wires application lifetime and loads client settings. Startup applies the "customer" theme and
 * then begins clipboard cache maintenance. Exit stops that maintenance before telling the main
 * window to shut down. `ClientSettings` supplies the agent file names and the server URL, taking
 * them from embedded JSON when the agent is bundled and from `appsettings.json` beside the
 * executable otherwise.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using ElbeLor.Theme;

namespace ElbeLor.Client;

public partial class App : Application
{
    private CacheMaintenance? _cache;
    /// <summary>
    /// The theme is initialized before `base.OnStartup` raises the Startup event, so its resources
    /// exist before any window loads.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e) { ThemeManager.Initialize("customer"); base.OnStartup(e); _cache = new CacheMaintenance(); }
    protected override void OnExit(ExitEventArgs e) { _cache?.Dispose(); if (MainWindow is MainWindow window) window.StopForApplicationExit(); base.OnExit(e); }
}

internal sealed class ClientSettings
{
    public string AgentExecutable { get; init; } = "MeshAgent.exe";
    public string AgentConfiguration { get; init; } = "MeshAgent.msh";
    public string ServerUrl { get; init; } = "https://help.example/";
    public static ClientSettings Load()
    {
        if (AgentRuntime.IsBundled)
        {
            using var stream = AgentRuntime.OpenResource("Settings.json");
            // Web defaults match camelCase JSON names case-insensitively; a bundled file that
            // deserializes to null is treated as invalid.
            return JsonSerializer.Deserialize<ClientSettings>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("تنظیمات داخلی برنامه معتبر نیست.");
        }
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // A missing file or a JSON null falls back to the defaults above, but malformed JSON still
        // throws.
        return File.Exists(path) ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new() : new();
    }
}
