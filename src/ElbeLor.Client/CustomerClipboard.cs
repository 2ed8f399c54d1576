/*
 * Lets a remote support side reach this machine's clipboard through a file mailbox, under the
 * customer's permission flags in Support. The mailbox passes each request to HandleAsync, which
 * runs permission checks and all changes to the pending paste offer on the WPF dispatcher, so
 * those steps happen one at a time. File pastes can be deferred: an "offer" request publishes only
 * file names and sizes, and WaitForPasteAsync holds the paste until an "offer-ready" request
 * supplies matching staged files. Permissions are written out to policy.json, and NativeStatus
 * reads a status file from the same folder, trusting it only while its timestamp is at most 4000
 * ms old.
 */
using System.IO;
using System.Text.Json;
using ElbeLor.Core;
using ElbeLor.Theme;

namespace ElbeLor.Client;

internal sealed class CustomerClipboard : IDisposable
{
    private readonly ScreenClipboardMailbox _mailbox;
    private readonly string _root;
    /// <summary>
    /// Holds the staging area; "prepare" creates one subfolder per batch inside it, and
    /// ReadStagedFiles reads only from those subfolders.
    /// </summary>
    private readonly CacheLease _incoming;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly IClipboardSurface _clipboard;
    /// <summary>
    /// The single pending deferred paste; every replacement or clearing cancels the previous offer
    /// first.
    /// </summary>
    private PendingClipboardOffer? _offer;
    /// <summary>
    /// The last accepted native status, which FreshNative returns when the status file can't be
    /// read or parsed.
    /// </summary>
    private (bool Enforced, string[] Peers) _lastNative = (false, Array.Empty<string>());
    /// <summary>
    /// The timestamp, in Unix milliseconds, written inside the last accepted status file. This is
    /// not the time it was read.
    /// </summary>
    private long _nativeAt;
    private readonly CancellationTokenSource _stop = new();
    public SupportSessionState Support { get; } = new();

    public CustomerClipboard(string directory,
        System.Windows.Threading.Dispatcher dispatcher, IClipboardSurface? clipboard = null)
    {
        _root = Path.Combine(directory, ScreenClipboardMailbox.FolderName);
        _dispatcher = dispatcher;
        _clipboard = clipboard ?? new SystemClipboard();
        
        // An injected clipboard gets an "Incoming" folder under the given directory; the system
        // clipboard passes null and leaves the location to ClipboardCache.
        _incoming = ClipboardCache.CreateBatch(
            clipboard is null ? null : Path.Combine(directory, "Incoming"));
        Directory.CreateDirectory(_root);
        // Publishes the policy before the mailbox exists, so policy.json is in place before any
        // request arrives.
        SavePolicy();
        _mailbox = new(directory, HandleAsync);
    }
    /// <summary>
    /// Call after changing Support flags. Revoking control, clipboard or file access also drops the
    /// pending offer, because completing it needs all three.
    /// </summary>
    public void SavePolicy()
    {
        if (!Support.AllowControl || !Support.AllowClipboard || !Support.AllowFiles)
        {
            _offer?.Cancel();
            _offer = null;
        }
        var path = Path.Combine(_root, "policy.json");
        // Writes to a side file and then moves it over the target, so a reader never sees a
        // half-written policy.
        var partial = path + ".partial";
        File.WriteAllText(partial, JsonSerializer.Serialize(new
        {
            Support.AllowControl,
            Support.AllowFiles,
            Support.AllowClipboard
        }));
        File.Move(partial, path, true);
    }

    /// <summary>
    /// Example: a file stamped at T and read at T+3000 is accepted and cached; at T+5000 the result
    /// is (false, empty) and the cache is kept. Peer names that are missing or not strings are
    /// dropped, longer names are cut to 80 characters, and repeats are removed.
    /// </summary>
    public (bool Enforced, string[] Peers) NativeStatus()
    {
        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(_root, "native-status.json")));
            var root = document.RootElement;
            var utc = root.GetProperty("utc").GetInt64();
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - utc > 4000)
                return (false, Array.Empty<string>());
            _nativeAt = utc;
            _lastNative = (root.GetProperty("enforced").GetBoolean(), root.GetProperty("peers").EnumerateArray()
                .Select(p => p.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "")
                .Where(n => n.Length > 0)
                .Select(n => n[..Math.Min(n.Length, 80)])
                .Distinct().ToArray());
            return _lastNative;
        }
        catch (IOException) { return FreshNative(); }
        catch (JsonException) { return FreshNative(); }
    }

    /// <summary>
    /// Example: a read fails 2500 ms after the cached stamp, so the cached status is returned; at
    /// 4500 ms the result is (false, empty).
    /// </summary>
    private (bool Enforced, string[] Peers) FreshNative()
    => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _nativeAt <= 4000
        ? _lastNative : (false, Array.Empty<string>());

    /// <summary>
    /// Every dispatcher step checks both the request token and _stop, so a disposed instance or a
    /// cancelled request fails before any state changes.
    /// </summary>
    private async Task<ScreenClipboardData> HandleAsync(
        ScreenClipboardRequest request, CancellationToken token)
    {
        if (request.Operation == "read")
        {
            await _dispatcher.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                _stop.Token.ThrowIfCancellationRequested();
                if (!Support.AllowClipboard)
                    throw new InvalidOperationException(
                        "مشتری دسترسی کلیپ‌بورد را بسته است.");
            });
            // The read may await off the dispatcher, so the permissions are checked again
            // afterwards; the customer may have revoked them meanwhile. Content that contains
            // files also needs AllowFiles.
            var copied = _clipboard is IAsyncClipboardSurface asyncClipboard
                ? await asyncClipboard.ReadAsync(token)
                : await _dispatcher.InvokeAsync(() => _clipboard.Read());
            return await _dispatcher.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                _stop.Token.ThrowIfCancellationRequested();
                if (!Support.AllowClipboard || (copied.Files?.Length is > 0
                    && !Support.AllowFiles))
                    throw new InvalidOperationException(
                        "مشتری اجازهٔ انتقال کلیپ‌بورد را نداده است.");
                return copied;
            });
        }
        return await _dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            _stop.Token.ThrowIfCancellationRequested();
            switch (request.Operation)
            {
                case "offer-cancel":
                    if (_offer is not null && _offer.Id == request.Batch)
                    {
                        _offer.Cancel();
                        _offer = null;
                    }
                    // This answers with the current sequence even when the batch id does not
                    // match, so a stale cancel has no effect.
                    return new ScreenClipboardData(_clipboard.Sequence, null, null);
                case "session-open" or "session-close" or "chat-open"
                    or "session-status" or "chat-send":
                    if (request.Operation == "session-close")
                    {
                        _offer?.Cancel();
                        _offer = null;
                    }
                    // These session operations go to Support.Handle. The reply is tagged with the
                    // native enforcement state, the assembly version to three parts, and clipboard
                    // protocol 2.
                    return new ScreenClipboardData(0, null, null, null, null, null, false,
                        Support.Handle(request.Operation,
                            request.Session ?? throw new InvalidDataException())
                            with { NativeReady = NativeStatus().Enforced,
                                   ClientVersion = typeof(CustomerClipboard).Assembly
                                       .GetName().Version?.ToString(3),
                                   ClipboardProtocol = 2 });
                case "sequence":
                    // If another program has taken the clipboard, or a permission was revoked, the
                    // offer can no longer be pasted and is dropped.
                    if (_offer is not null
                        && (_clipboard is not IDeferredClipboardSurface surface
                            || !surface.OwnsDeferredClipboard
                            || !Support.AllowControl || !Support.AllowFiles
                            || !Support.AllowClipboard))
                    {
                        _offer.Cancel();
                        _offer = null;
                    }
                    return new ScreenClipboardData(
                        _clipboard.Sequence, null, null, _root, null,
                        System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)) with
                    { SupportsDeferredFiles = _clipboard is IDeferredClipboardSurface,
                      PasteOffer = _offer?.Requested == true ? _offer.Id : null };
                case "offer":
                    if (!Support.AllowControl || !Support.AllowClipboard || !Support.AllowFiles)
                        throw new InvalidOperationException(
                            "مشتری انتقال فایل کلیپ‌بورد را بسته است.");
                    if (_clipboard is not IDeferredClipboardSurface deferred)
                        throw new InvalidOperationException(
                            "نسخهٔ جدید مشتری برای انتقال هنگام Paste لازم است.");
                    // The last positional true marks the reply as a sequence mismatch. Example:
                    // the request expects 41, the clipboard is at 42, so nothing is changed.
                    if (request.ExpectedSequence is { } expected
                        && _clipboard.Sequence != expected)
                        return new ScreenClipboardData(_clipboard.Sequence, null, null, null, null, null, true);
                    var offered = JsonSerializer.Deserialize<ClipboardFile[]>(
                        request.Text ?? "", new JsonSerializerOptions(JsonSerializerDefaults.Web))
                        ?? throw new InvalidDataException();
                    var pending = new PendingClipboardOffer(
                        request.Batch ?? "",
                        offered.Select(f => f with { Path = f.Name }).ToArray());
                    _offer?.Cancel();
                    _offer = pending;
                    deferred.SetDeferred(new ScreenClipboardData(0, null,
                        pending.Files),
                        () => WaitForPasteAsync(pending));
                    // Recorded after publishing, because publishing changes the clipboard
                    // sequence. "offer-ready" compares against this value to detect later
                    // clipboard changes.
                    pending.Sequence = _clipboard.Sequence;
                    return new ScreenClipboardData(_clipboard.Sequence);
                case "offer-ready":
                    if (!Support.AllowControl || !Support.AllowClipboard || !Support.AllowFiles)
                        throw new InvalidOperationException(
                            "مشتری انتقال فایل کلیپ‌بورد را بسته است.");
                    if (_offer is null || request.Batch != _offer.Id
                        || _clipboard.Sequence != _offer.Sequence
                        || _clipboard is not IDeferredClipboardSurface ready
                        || !ready.OwnsDeferredClipboard)
                        return new ScreenClipboardData(_clipboard.Sequence, null, null, null, null, null, true);
                    var files = ReadStagedFiles(request);
                    // The staged files must match the offer one for one, by name and size, in the
                    // same order.
                    if (!files.Select(f => (f.Name, f.Size)).SequenceEqual(
                        _offer.Files.Select(f => (f.Name, f.Size))))
                        throw new InvalidDataException();
                    _offer.Complete(files.Select(f => f.Path).ToArray());
                    return new ScreenClipboardData(_clipboard.Sequence);
                case "prepare":
                    if (!Support.AllowClipboard || !Support.AllowFiles)
                        throw new InvalidOperationException(
                            "مشتری انتقال فایل کلیپ‌بورد را بسته است.");
                    // Batch ids are checked before they are used as a folder name, so a request
                    // can't aim the staging folder outside the cache.
                    if (!ScreenClipboardRules.IsId(request.Batch))
                        throw new InvalidDataException();
                    var staging = Path.Combine(_incoming.Directory, request.Batch);
                    Directory.CreateDirectory(staging);
                    return new ScreenClipboardData(0, null, null, staging);
                case "set":
                    if (!Support.AllowControl || !Support.AllowClipboard
                        || (request.Files is { Length: > 0 } && !Support.AllowFiles))
                        throw new InvalidOperationException(
                            "مشتری اجازهٔ تغییر کلیپ‌بورد را نداده است.");
                    if (request.ExpectedSequence is { } expectedSequence
                        && _clipboard.Sequence != expectedSequence)
                        return new ScreenClipboardData(_clipboard.Sequence, null, null, null, null, null, true);
                    if (request.Files is { Length: > 0 })
                    {
                        var staged = ReadStagedFiles(request);
                        _offer?.Cancel();
                        _offer = null;
                        _clipboard.Set(new ScreenClipboardData(0, null, staged));
                    }
                    else if (request.Text is { Length: <= 65536 } text)
                    {
                        _offer?.Cancel();
                        _offer = null;
                        _clipboard.Set(new ScreenClipboardData(0, text, null));
                    }
                    else throw new InvalidDataException();
                    return new ScreenClipboardData(_clipboard.Sequence);
                default: throw new InvalidDataException();
            }
        }, System.Windows.Threading.DispatcherPriority.Normal, token);
    }

    /// <summary>
    /// Supplies the file paths when a paste materializes the deferred clipboard. Every 200 ms it
    /// checks that this offer is still current, that the clipboard is still owned, and that all
    /// three permissions are still granted; otherwise it cancels the offer. It returns only once
    /// the request task has completed.
    /// </summary>
    private async Task<string[]> WaitForPasteAsync(PendingClipboardOffer offer)
    {
        var wait = offer.RequestAsync(_stop.Token);
        while (!wait.IsCompleted)
        {
            await Task.WhenAny(wait, Task.Delay(200, _stop.Token));
            if (ReferenceEquals(_offer, offer)
                && _clipboard is IDeferredClipboardSurface surface
                && surface.OwnsDeferredClipboard && Support.AllowControl
                && Support.AllowClipboard && Support.AllowFiles)
                continue;
            offer.Cancel();
        }
        return await wait;
    }
    private ClipboardFile[] ReadStagedFiles(ScreenClipboardRequest request)
    {
        if (!ScreenClipboardRules.IsId(request.Batch) || request.Files is not { Length: > 0 })
            throw new InvalidDataException();
        // Reparse points on the staging folder or the cache root are rejected, so a link can't
        // redirect reads elsewhere.
        var staging = Path.GetFullPath(Path.Combine(_incoming.Directory, request.Batch));
        if (!Directory.Exists(staging)
            || (File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0
            || (File.GetAttributes(_incoming.Directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException();
        var files = request.Files.Select(name =>
        {
            if (!MeshCentralFileSession.IsSafeName(name)) throw new InvalidDataException();
            var info = new FileInfo(Path.Combine(staging, name));
            // Requiring the parent folder to be exactly the staging folder keeps each name from
            // pointing into a subfolder.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0
                || !string.Equals(info.DirectoryName, staging,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            return new ClipboardFile(name, info.FullName, info.Length);
        }).ToArray();
        ScreenClipboardRules.ValidateFiles(files);
        return files;
    }

    /// <summary>
    /// Cancels the offer and _stop before disposing the mailbox, so handlers still running fail
    /// their checks instead of acting on disposed parts.
    /// </summary>
    public void Dispose()
    {
        _offer?.Cancel();
        _stop.Cancel();
        _mailbox.Dispose();
        _incoming.Dispose();
    }

    private sealed class SystemClipboard : IAsyncClipboardSurface, IDeferredClipboardSurface
    {
        private DeferredClipboard? _deferred;
        /// <summary>
        /// This is false when no deferred content has ever been published.
        /// </summary>
        public bool OwnsDeferredClipboard => _deferred?.OwnsClipboard ?? false;
        public void SetDeferred(ScreenClipboardData metadata,
            Func<Task<string[]>> materialize)
        {
            // Each call replaces the previous deferred clipboard. The argument passed to the
            // materialize callback is ignored.
            _deferred = new(Task.FromResult(metadata), _ => materialize());
            _deferred.Publish();
        }
        public uint Sequence
            => WindowsClipboard.GetClipboardSequenceNumber();
        public ScreenClipboardData Read() => WindowsClipboard.Read();
        public Task<ScreenClipboardData> ReadAsync(CancellationToken token)
            => WindowsClipboard.ReadAsync(token);
        public void Set(ScreenClipboardData data) => WindowsClipboard.Set(data);
    }
}
