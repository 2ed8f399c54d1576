using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using ElbeLor.Core;

namespace ElbeLor.Theme;

/// <summary>The Windows clipboard as ScreenClipboardData; Read and Set run on the UI thread.</summary>
public static class WindowsClipboard
{
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    public static ScreenClipboardData Read()
    {
        var sequence = GetClipboardSequenceNumber();
        // Asking an offer that was not pasted yet for its files would start the paste wait, so its
        // metadata answers instead.
        if (DeferredClipboard.Current is { OwnsClipboard: true, Pasted: false } deferred)
            return new ScreenClipboardData(sequence, null, deferred.MetadataFiles);
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
        var files = Clipboard.ContainsFileDropList()
            ? Clipboard.GetFileDropList().Cast<string>().Where(File.Exists)
                .Select(path => new ClipboardFile(Path.GetFileName(path), Path.GetFullPath(path), new FileInfo(path).Length)).ToArray()
            : null;
        return new ScreenClipboardData(sequence, text, files);
    }

    /// <summary>Read, run on the application's dispatcher, for callers on other threads.</summary>
    public static Task<ScreenClipboardData> ReadAsync(CancellationToken token) =>
        Application.Current.Dispatcher.InvokeAsync(Read, DispatcherPriority.Normal, token).Task;

    public static void Set(ScreenClipboardData data)
    {
        if (data.Files is { Length: > 0 } files)
        {
            var paths = new StringCollection();
            paths.AddRange(files.Select(file => file.Path).ToArray());
            Clipboard.SetFileDropList(paths);
        }
        else Clipboard.SetText(data.Text ?? "");
    }
}
