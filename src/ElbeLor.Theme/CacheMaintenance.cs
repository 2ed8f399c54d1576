using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using ElbeLor.Core;

namespace ElbeLor.Theme;

/// <summary>Keeps the bounded temporary clipboard file cache within its size limit.</summary>
public sealed class CacheMaintenance : IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Guards both the timer and the immediate start run from pruning concurrently; only read and
    /// set on the dispatcher thread.
    /// </summary>
    private bool _busy;

    /// <summary>Creates the hourly maintenance loop and optionally checks the cache immediately.</summary>
    /// <param name="runImmediately">True to run cache cleanup when the application starts; otherwise false to wait for the timer.</param>
    public CacheMaintenance(bool runImmediately = true)
    {
        _timer.Tick += async (_, _) => await RunAsync();
        _timer.Start();
        if (runImmediately) _ = RunAsync();
    }

    /// <summary>Prunes cached clipboard files without touching the files currently on the clipboard.</summary>
    /// <returns>Removed and preserved counts, or null when another pass is running, the clipboard changed or the cleanup failed.</returns>
    public async Task<CacheCleanupResult?> RunAsync()
    {
        if (_busy) return null;
        _busy = true;
        try
        {
            // The sequence number is read before and after collecting the paths so a clipboard
            // change in between invalidates the list.
            var sequence = WindowsClipboard.GetClipboardSequenceNumber();
            var deferred = DeferredClipboard.Current;
            var paths = deferred is not { OwnsClipboard: true } && System.Windows.Clipboard.ContainsFileDropList() ? System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray() : [];
            // Files still owned by deferred clipboard content are protected too, even though they
            // are not yet a drop list.
            if (deferred is { OwnsClipboard: true }) paths = [.. paths, .. deferred.CachedPaths];
            if (WindowsClipboard.GetClipboardSequenceNumber() != sequence) return null;
            // Pruning runs off the UI thread; the callback stops removals if the clipboard changes
            // mid-pass, since new contents may reference cached files. Limit: 512 MiB.
            return await Task.Run(() => ClipboardCache.Prune(paths, limit: ClipboardCache.DefaultLimit, canDelete: () => WindowsClipboard.GetClipboardSequenceNumber() == sequence));
        }
        catch (Exception ex) when (ex is ExternalException or IOException or UnauthorizedAccessException) { return null; }
        finally { _busy = false; }
    }

    /// <summary>Stops the maintenance timer.</summary>
    public void Dispose() => _timer.Stop();
}
