using System.Windows;
using System.Windows.Threading;
using ElbeLor.Core;

namespace ElbeLor.Theme;

/// <summary>
/// A file drop on the clipboard whose files are made only when a program pastes: the data object
/// then runs materialize once and hands the paths over as the drop.
/// </summary>
public sealed class DeferredClipboard
{
    private readonly Task<ScreenClipboardData> _metadata;
    private readonly Func<CancellationToken, Task<string[]>> _materialize;
    private DataObject? _data;
    private Task<string[]>? _work;

    public DeferredClipboard(Task<ScreenClipboardData> metadata, Func<CancellationToken, Task<string[]>> materialize)
    {
        _metadata = metadata;
        _materialize = materialize;
    }

    /// <summary>The last published offer.</summary>
    public static DeferredClipboard? Current { get; private set; }

    public bool OwnsClipboard => _data is not null && Clipboard.IsCurrent(_data);

    /// <summary>The paths materialize returned; empty before.</summary>
    public string[] CachedPaths => Pasted ? _work!.Result : [];

    internal bool Pasted => _work is { IsCompletedSuccessfully: true };

    internal ClipboardFile[]? MetadataFiles => _metadata.IsCompletedSuccessfully ? _metadata.Result.Files : null;

    /// <summary>Puts the offer on the clipboard, not flushed, so that a paste comes back to it.</summary>
    public void Publish()
    {
        _data = new DataObject(new DeferredData(this));
        Clipboard.SetDataObject(_data, copy: false);
        Current = this;
    }

    private string[]? Materialize()
    {
        var work = _work ??= _materialize(CancellationToken.None);
        if (!work.IsCompleted)
        {
            // The offer is completed through dispatcher calls, so the UI dispatcher keeps pumping
            // while the paste waits.
            var frame = new DispatcherFrame();
            work.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        // A failed or cancelled materialize gives the paste nothing.
        return work.IsCompletedSuccessfully ? work.Result : null;
    }

    private sealed class DeferredData(DeferredClipboard owner) : IDataObject
    {
        public object? GetData(string format) => GetData(format, true);
        public object? GetData(Type format) => GetData(format.FullName!, true);
        public object? GetData(string format, bool autoConvert) => format == DataFormats.FileDrop ? owner.Materialize() : null;
        public bool GetDataPresent(string format) => format == DataFormats.FileDrop;
        public bool GetDataPresent(Type format) => GetDataPresent(format.FullName!);
        public bool GetDataPresent(string format, bool autoConvert) => GetDataPresent(format);
        public string[] GetFormats() => [DataFormats.FileDrop];
        public string[] GetFormats(bool autoConvert) => GetFormats();
        // A pasting program may report what it did (drop effect, paste succeeded); nothing here needs it.
        public void SetData(object data) { }
        public void SetData(string format, object data) { }
        public void SetData(Type format, object data) { }
        public void SetData(string format, object data, bool autoConvert) { }
    }
}
