/*
 * Lists, uploads and downloads files over a WebSocket relay, using JSON text messages for control
 * and binary messages for file data. ConnectAsync checks the TLS certificate, waits through the
 * relay's opening messages and returns a session. Every public transfer then runs through
 * RunAsync, which lets one operation use the socket at a time and aborts the socket on most
 * failures. The resumable variants add a handshake and offset-tagged packets. On link failures,
 * TransferRecoverAsync reconnects through Reconnect, adopts the new socket and reruns the transfer
 * from the last confirmed offset, checking the whole file with SHA-384.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ElbeLor.Core;

public sealed class MeshCentralFileSession : IDisposable
{
    /// <summary>
    /// Thrown when a listing reply has no usable directory array. RunAsync rethrows this one type
    /// without aborting the socket, so the session stays open and the caller can keep showing the
    /// previous folder.
    /// </summary>
    private sealed class RemotePathUnavailableException : IOException
    {
        public RemotePathUnavailableException() : base("پوشه پیدا نشد یا اجازهٔ دسترسی به آن وجود ندارد؛ مسیر قبلی باز مانده است.")
        {
        }
    }
    /// <summary>
    /// Not readonly because TransferRecoverAsync replaces it with the socket of a newly connected
    /// session after a link failure.
    /// </summary>
    private WebSocket _socket;
    /// <summary>
    /// Factory for a new connected session, used only by TransferRecoverAsync. When it is null,
    /// transport failures in resumable transfers are not retried and reach the caller.
    /// </summary>
    public Func<CancellationToken, Task<MeshCentralFileSession>>? Reconnect { get; set; }
    /// <summary>
    /// Receives a waiting message while a resumable transfer is reconnecting, and an empty string
    /// once the transfer succeeds.
    /// </summary>
    public Action<string>? RecoveryStatus { get; set; }
    private const int TransferBlock = 64 * 1024;
    /// <summary>
    /// Number of blocks the resumable upload may send before waiting for an acknowledgement, so at
    /// most 8 × 64 KiB = 512 KiB is in flight.
    /// </summary>
    private const int TransferWindow = 8;
    /// <summary>
    /// Cleared on a session whose socket another session has taken over. Its Dispose then cancels
    /// its lifetime without closing the socket now in use elsewhere.
    /// </summary>
    private bool _ownsSocket = true;
    /// <summary>
    /// The gate admits one operation at a time, because replies are matched by reading the shared
    /// socket in order. Dispose cancels the lifetime source, which stops waiting operations and
    /// makes IsConnected false.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1); private readonly CancellationTokenSource _lifetime = new();
    internal MeshCentralFileSession(WebSocket socket) { _socket = socket; }
    public bool IsConnected => !_lifetime.IsCancellationRequested && _socket.State == WebSocketState.Open;
    public static async Task<MeshCentralFileSession> ConnectAsync(Uri relay, string? fingerprint, CancellationToken token)
    {
        var socket=new ClientWebSocket(); socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(15);
        // A certificate passes when the platform finds no policy errors. Failing that, its SHA-256
        // hash as uppercase hex without separators must equal the given fingerprint exactly; with
        // a null fingerprint, only a normally valid certificate passes.
        socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            if (certificate is null) return false;
            using var cert = new X509Certificate2(certificate);
            return errors == SslPolicyErrors.None || (fingerprint is not null && Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)) == fingerprint);
        };
        var session = new MeshCentralFileSession(socket);
        try
        {
            await socket.ConnectAsync(relay, token).ConfigureAwait(false);
            // Skips relay messages until the text "c" or "cr" arrives. JSON messages seen
            // meanwhile go through CheckControl, which can end the connection attempt with an
            // IOException.
            while (true) { var message=await session.ReceiveAsync(token).ConfigureAwait(false); var text=System.Text.Encoding.UTF8.GetString(message); if (text is "c" or "cr") break; if (message.Length>0 && message[0]=='{') session.CheckControl(JsonSerializer.Deserialize<JsonElement>(message)); }
            await session.SendTextAsync("5", token).ConfigureAwait(false);
            return session;
        }
        catch { session.Dispose(); throw; }
    }
    /// <summary>
    /// Matches the listing reply by a fresh request id; replies with other ids or without a "dir"
    /// property are skipped by ReadReplyAsync.
    /// </summary>
    public Task<IReadOnlyList<RemoteFile>> ListAsync(string path, CancellationToken token = default) => RunAsync<IReadOnlyList<RemoteFile>>(async ct =>
    {
        var id = Guid.NewGuid().ToString("N");
        await SendJsonAsync(new { action="ls", reqid=id, path }, ct).ConfigureAwait(false);
        var value = await ReadReplyAsync(root => String(root, "reqid")==id && root.TryGetProperty("dir", out _), ct).ConfigureAwait(false);
        if (value.GetProperty("dir").ValueKind != JsonValueKind.Array) throw new RemotePathUnavailableException();
        // Entries missing "s" or with a non-integer size get 0. Names failing IsSafeName are
        // dropped unless the entry has type 1 and looks like a drive such as "C:". Since false
        // sorts before true, directories come first, then names in current-culture
        // case-insensitive order.
        return value.GetProperty("dir").EnumerateArray().Select(item => new RemoteFile(item.GetProperty("n").GetString() ?? "", item.GetProperty("t").GetInt32(), item.TryGetProperty("s", out var size)&&size.TryGetInt64(out var bytes) ? bytes : 0)).Where(item => IsSafeName(item.Name) || (item.Type==1 && IsDrive(item.Name))).OrderBy(static item=>!item.IsDirectory).ThenBy(static item=>item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }, token, false);
    /// <summary>
    /// Sends the file in 64 KiB binary messages and waits for "uploadack" after each, so only one
    /// block is ever unacknowledged. Any reply action other than the expected one fails the upload.
    /// </summary>
    public Task UploadAsync(string localPath, string remoteDirectory, IProgress<long>? progress = null, CancellationToken token = default) => RunAsync<bool>(async ct =>
    {
        var name = Path.GetFileName(localPath); ValidateName(name);
        if (string.IsNullOrWhiteSpace(remoteDirectory)) throw new ArgumentException("ابتدا پوشهٔ مقصد مشتری را باز کنید.");
        await using var input=new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, TransferBlock, true);
        var id=Guid.NewGuid().ToString("N"); await SendJsonAsync(new { action="upload", reqid=id, path=remoteDirectory, name, size=input.Length }, ct).ConfigureAwait(false);
        await UploadReplyAsync("uploadstart", id, ct).ConfigureAwait(false);
        // Index 0 stays free for an optional marker byte, so a block can be sent with a prefix
        // without copying.
        var buffer=new byte[TransferBlock+1]; long sent=0;
        while (true)
        {
            var count=await input.ReadAsync(buffer.AsMemory(1, TransferBlock), ct).ConfigureAwait(false); if (count==0) break;
            // A block whose first byte is 0 or '{' is sent with a leading 0 byte, so it never
            // begins with the '{' that marks JSON messages. Other blocks are sent from index 1
            // without the prefix; a 100-byte block starting with '{' goes out as 101 bytes.
            var marked=buffer[1]==0 || buffer[1]=='{'; buffer[0]=0; await _socket.SendAsync(buffer.AsMemory(marked ? 0 : 1, count + (marked?1:0)), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            await UploadReplyAsync("uploadack", id, ct).ConfigureAwait(false); sent+=count; progress?.Report(sent);
        }
        await SendJsonAsync(new { action="uploaddone", reqid=id }, ct).ConfigureAwait(false);
        await UploadReplyAsync("uploaddone", id, ct).ConfigureAwait(false);
        return true;
    }, token, false);
    /// <summary>
    /// Uses a start/startack exchange and an ack after each non-final packet. An expectedSize below
    /// zero turns off both size checks.
    /// </summary>
    public Task DownloadAsync(string remotePath, Stream destination, long expectedSize, IProgress<long>? progress = null, CancellationToken token = default) => RunAsync<bool>(async ct =>
    {
        var id=Guid.NewGuid().ToString("N"); await SendJsonAsync(new { action="download", sub="start", id, path=remotePath }, ct).ConfigureAwait(false);
        var first=await ReadReplyAsync(root => String(root, "action")=="download" && String(root, "id")==id, ct).ConfigureAwait(false);
        if (String(first, "sub") != "start") throw new IOException("مشتری اجازهٔ دریافت فایل را نداد یا فایل در دسترس نیست.");
        await SendJsonAsync(new { action="download", sub="startack", id }, ct).ConfigureAwait(false);
        long received=0;
        while (true)
        {
            var data=await ReceiveAsync(ct).ConfigureAwait(false);
            // JSON arriving mid-transfer is checked for blocking control messages and for a cancel
            // of this download; otherwise it is ignored.
            if (data.Length > 0 && data[0] == '{') { var control=JsonSerializer.Deserialize<JsonElement>(data); CheckControl(control); if (String(control,"action")=="download" && String(control,"id")==id && String(control,"sub")=="cancel") throw new IOException("دریافت فایل توسط مشتری متوقف شد."); continue; }
            // Each data packet has a 4-byte header: 0x01, 0x00, 0x00, then a byte whose low bit
            // marks the last packet. Masking that bit lets both 0x01000000 and 0x01000001 pass;
            // anything shorter than 4 bytes fails.
            if (data.Length < 4 || (BinaryPrimitives.ReadUInt32BigEndian(data) & 0xfffffffe) != 0x01000000) throw new InvalidDataException("بستهٔ فایل نامعتبر دریافت شد.");
            received += data.Length - 4;
            // Checked before writing, so a file that grew on the remote side is rejected without
            // writing the excess.
            if (expectedSize >= 0 && received > expectedSize) throw new IOException("اندازهٔ فایل تغییر کرده است؛ فهرست را به‌روز کنید.");
            await destination.WriteAsync(data.AsMemory(4), ct).ConfigureAwait(false); progress?.Report(received);
            // The final packet is not acknowledged; the loop just ends.
            var done=(data[3] & 1)!=0; if (!done) await SendJsonAsync(new { action="download", sub="ack", id }, ct).ConfigureAwait(false);
            if (done) break;
        }
        // Also catches a file that shrank, since the last packet arrived before expectedSize
        // bytes.
        if (expectedSize >= 0 && received != expectedSize) throw new IOException("فایل کامل دریافت نشد یا اندازهٔ آن تغییر کرده است.");
        await destination.FlushAsync(ct).ConfigureAwait(false);
        return true;
    }, token, false);
    /// <summary>
    /// An empty directory with a drive name gives a drive root, e.g. ("", "C:") → "C:/". Otherwise
    /// the name is validated and joined with '/' after trimming trailing separators, e.g.
    /// ("D:/docs/", "a.txt") → "D:/docs/a.txt".
    /// </summary>
    public static string JoinPath(string directory, string name) { if (directory.Length==0 && IsDrive(name)) return name.TrimEnd('/','\\') + '/'; ValidateName(name); return directory.TrimEnd('/','\\')+'/'+name; }
    /// <summary>
    /// Rejects blank names, "." and "..", separators, the colon and the other listed characters,
    /// control characters, and a trailing dot or space. A valid name therefore cannot hold a path
    /// separator or a parent-folder reference.
    /// </summary>
    public static bool IsSafeName(string name) => !string.IsNullOrWhiteSpace(name) && name !="." && name !=".." && name.IndexOfAny(new[] { '/', '\\', ':', '\0', '<', '>', '"', '|', '?', '*' }) < 0 && !name.Any(char.IsControl) && !name.EndsWith('.') && !name.EndsWith(' ');
    /// <summary>
    /// Matches a letter and a colon, optionally followed by one slash or backslash, e.g. "C:",
    /// "C:/" or "D:\".
    /// </summary>
    private static bool IsDrive(string name) => name.Length is >= 2 and <= 3 && char.IsAsciiLetter(name[0]) && name[1]==':' && (name.Length==2 || name[2]=='/' || name[2]=='\\');
    private static void ValidateName(string name) { if (!IsSafeName(name)) throw new ArgumentException("نام فایل معتبر نیست."); }
    /// <summary>
    /// Returns null when the property is absent or not a JSON string, so comparisons against it
    /// fail instead of throwing.
    /// </summary>
    private static string? String(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Only replies with this request id and one of the four upload actions count. An
    /// "uploaderror", or any action other than the expected one, becomes an IOException.
    /// </summary>
    private async Task UploadReplyAsync(string action, string id, CancellationToken token)
    {
        var reply=await ReadReplyAsync(root => String(root,"reqid")==id && String(root,"action") is "uploadstart" or "uploadack" or "uploaddone" or "uploaderror", token).ConfigureAwait(false);
        if (String(reply, "action") != action) throw new IOException("ارسال فایل انجام نشد؛ فضای دیسک و اجازهٔ نوشتن در پوشهٔ مقصد را بررسی کنید.");
    }
    /// <summary>
    /// Every message read here must be JSON; binary data at this point fails the call. Messages
    /// that pass CheckControl but don't match are discarded.
    /// </summary>
    private async Task<JsonElement> ReadReplyAsync(Func<JsonElement, bool> matches, CancellationToken token)
    {
        while (true)
        {
            var data=await ReceiveAsync(token).ConfigureAwait(false);
            if (data.Length == 0 || data[0] != '{') throw new InvalidDataException("پاسخ انتقال فایل معتبر نیست.");
            var root=JsonSerializer.Deserialize<JsonElement>(data); CheckControl(root); if (matches(root)) return root;
        }
    }
    /// <summary>
    /// Acts only on messages whose ctrlChannel equals that exact string. A numeric msgid of 2, 3 or
    /// 4 ends the current operation with an IOException; every other message passes.
    /// </summary>
    private void CheckControl(JsonElement root)
    {
        if (String(root, "ctrlChannel") != "102938") return;
        var blocked = root.TryGetProperty("msgid", out var message) && message.ValueKind == JsonValueKind.Number && message.GetInt32() is 2 or 3 or 4;
        if (blocked) throw new IOException("دسترسی انتقال فایل رد شد یا مهلت تأیید مشتری پایان یافت.");
    }
    private Task SendJsonAsync(object value, CancellationToken token) => SendTextAsync(JsonSerializer.Serialize(value), token);
    private Task SendTextAsync(string value, CancellationToken token) => _socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(value), WebSocketMessageType.Text, true, token);
    /// <summary>
    /// Joins fragments into one message. Each call gets its own 90-second limit linked to the
    /// caller's token. A Close frame raises IOException, and messages over 16 MiB (16 × 1024 × 1024
    /// bytes) raise InvalidDataException.
    /// </summary>
    private async Task<byte[]> ReceiveAsync(CancellationToken token)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var result=new MemoryStream(); var buffer=new byte[TransferBlock];
        WebSocketReceiveResult receive;
        do { receive=await _socket.ReceiveAsync(buffer, timeout.Token).ConfigureAwait(false); if (receive.MessageType == WebSocketMessageType.Close) throw new IOException("اتصال انتقال فایل بسته شد؛ اتصال مجدد را بزنید."); if (result.Length+receive.Count > 16777216) throw new InvalidDataException("پاسخ انتقال فایل بیش از اندازه بزرگ است."); result.Write(buffer,0,receive.Count); } while (!receive.EndOfMessage);
        return result.ToArray();
    }
    /// <summary>
    /// Waits on the gate with a token cancelled by either the caller or Dispose. Unless
    /// allowDisconnected is set, a closed session fails before the operation runs. Any failure
    /// other than a missing remote folder, cancellation included, aborts the socket, so later
    /// non-resumable calls fail until a new session is made.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken token, bool allowDisconnected=false)
    {
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token); await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try { if (!IsConnected && !allowDisconnected) throw new IOException("اتصال انتقال فایل بسته است؛ اتصال مجدد را بزنید."); return await operation(linked.Token).ConfigureAwait(false); }
        catch(RemotePathUnavailableException){throw;} catch { _socket.Abort(); throw; } finally { _gate.Release(); }
    }
    /// <summary>
    /// Marks a broken link; TransferRecoverAsync catches only this type to reconnect and retry.
    /// </summary>
    private sealed class TransferTransportException : IOException { public TransferTransportException(Exception inner) : base("ارتباط فایل قطع شد؛ در حال اتصال دوباره…", inner) { } }
    /// <summary>
    /// Cancels the lifetime first, so operations waiting on the gate or the socket stop. The socket
    /// is closed only if this session still owns it.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); if (_ownsSocket) { _socket.Abort(); _socket.Dispose(); } }
    /// <summary>
    /// Marks a refusal or an invalid reply from the remote side; it is not retried and ends the
    /// transfer.
    /// </summary>
    private sealed class RemoteTransferException : IOException { public RemoteTransferException(string message) : base(message) { } }
    /// <summary>
    /// Runs before each attempt and must get a reply within 15 seconds.
    /// </summary>
    private async Task TransferHandshakeAsync(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(15));
        var id = Guid.NewGuid().ToString("N");
        JsonElement response;
        try
        {
            await TransferSendAsync(new { action="pdesk", op="hello", id }, deadline.Token).ConfigureAwait(false);
            // The reply reader starts once and keeps running while hello is resent every 500 ms,
            // so a lost hello does not stall the attempt; all copies share one id.
            var reply = TransferReplyAsync(id, deadline.Token);
            while (await Task.WhenAny(reply, Task.Delay(500, deadline.Token)).ConfigureAwait(false) != reply)
            { deadline.Token.ThrowIfCancellationRequested(); await TransferSendAsync(new{action="pdesk",op="hello",id},deadline.Token).ConfigureAwait(false); }
            response = await reply.ConfigureAwait(false);
        }
        // A passed deadline, not the caller's token, counts as a broken link, so it leads to a reconnect.
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { throw new TransferTransportException(ex); }
        // Requires op "hello" and version 1.
        if (String(response, "op")!="hello" || response.GetProperty("version").GetInt32()!=1)
            throw new RemoteTransferException("قابلیت ادامهٔ فایل در مشتری آماده نیست؛ جلسه را دوباره باز کنید.");
    }
    private async Task TransferSendAsync(object message, CancellationToken ct)
    { try { await SendJsonAsync(message, ct).ConfigureAwait(false); } catch(Exception ex) when(ex is WebSocketException or IOException or InvalidOperationException) { throw new TransferTransportException(ex); } }
    /// <summary>
    /// A cancellation not caused by the caller's token is the 90-second receive limit firing. Like
    /// socket and IO errors, it is treated as a broken link.
    /// </summary>
    private async Task<byte[]> TransferReadAsync(CancellationToken ct)
    { try { return await ReceiveAsync(ct).ConfigureAwait(false); } catch(OperationCanceledException ex) when(!ct.IsCancellationRequested) { throw new TransferTransportException(ex); } catch(Exception ex) when(ex is WebSocketException or IOException) { throw new TransferTransportException(ex); } }
    /// <summary>
    /// Skips messages for other actions or ids. An "error" op becomes a RemoteTransferException
    /// carrying the remote text when there is one.
    /// </summary>
    private async Task<JsonElement> TransferReplyAsync(string id, CancellationToken ct)
    {
        while (true)
        {
            var data=await TransferReadAsync(ct).ConfigureAwait(false);
            if (data.Length == 0 || data[0] != '{') throw new RemoteTransferException("پاسخ کنترل انتقال معتبر نیست.");
            var root=JsonSerializer.Deserialize<JsonElement>(data); CheckControl(root);
            if (String(root,"action")!="pdesk" || String(root,"id")!=id) continue;
            var operation=String(root,"op");
            if (operation=="error") throw new RemoteTransferException(String(root,"error") ?? "انتقال فایل تأیید نشد.");
            return root;
        }
    }
    /// <summary>
    /// Each pass runs the handshake and then the whole operation. The operation closure keeps its
    /// own progress state, such as the committed download offset, so a rerun resumes rather than
    /// restarts. Only transport failures with Reconnect set lead to recovery; everything else
    /// propagates.
    /// </summary>
    private async Task TransferRecoverAsync(Func<CancellationToken,Task> operation, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { await TransferHandshakeAsync(ct).ConfigureAwait(false); await operation(ct).ConfigureAwait(false); RecoveryStatus?.Invoke(""); break; }
            catch (TransferTransportException) when (Reconnect is not null) { /* recover below */ }
            // Aborting first keeps the broken socket out of use while waiting to reconnect.
            _socket.Abort();
            while (true)
            {
                ct.ThrowIfCancellationRequested(); RecoveryStatus?.Invoke("ارتباط فایل قطع است؛ پس از اتصال، انتقال از بخش ذخیره‌شده ادامه می‌یابد…");
                // Delays run 500, 1000, 2000, 4000 and 8000 ms, then stay at 15000 ms because 500
                // × 32 = 16000 is capped. The counter is never reset, so later outages start at
                // the longer delays.
                await Task.Delay(Math.Min(15000, 500 * (1 << Math.Min(attempt++, 5))), ct).ConfigureAwait(false);
                try
                {
                    var replacement = await Reconnect!(ct).ConfigureAwait(false);
                    // Adopts only the replacement's socket; marking it not owned lets the
                    // replacement be disposed without closing that socket.
                    _socket.Dispose(); _socket = replacement._socket;
                    replacement._ownsSocket = false; replacement.Dispose();
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (ex is IOException or WebSocketException or TimeoutException or OperationCanceledException or InvalidOperationException) { /* retry */ }
            }
        }
    }
    /// <summary>
    /// Hashes the whole file with SHA-384, then lets the remote side choose where to resume, under
    /// a request id kept across reconnects. allowDisconnected lets it start on a dropped link so
    /// recovery can reconnect.
    /// </summary>
    public Task UploadResumableAsync(string localPath, string remoteDirectory, IProgress<long>? progress=null, CancellationToken token=default) => RunAsync<bool>(async ct =>
    {
        var name=Path.GetFileName(localPath); ValidateName(name);
        if (string.IsNullOrWhiteSpace(remoteDirectory)) throw new ArgumentException("پوشهٔ مقصد را انتخاب کنید.");
        await using var input=new FileStream(localPath,FileMode.Open,FileAccess.Read,FileShare.Read,TransferBlock,true);
        // Hashing reads the stream to its end; the position is set again from the remote offset
        // before any data is sent.
        var size=input.Length; var hash=Convert.ToHexString(await SHA384.HashDataAsync(input,ct).ConfigureAwait(false)).ToLowerInvariant();
        var id=Guid.NewGuid().ToString("N");
        await TransferRecoverAsync(async current =>
        {
            await TransferSendAsync(new{action="pdesk",op="upload",id,path=remoteDirectory,name,size,hash},current).ConfigureAwait(false);
            var reply=await TransferReplyAsync(id,current).ConfigureAwait(false);
            // A "complete" reply means the remote side already has the full file, accepted only if
            // its hash matches.
            if (String(reply,"op")=="complete")
            {
                if(String(reply,"hash")!=hash)throw new RemoteTransferException("صحت فایل مقصد تأیید نشد."); progress?.Report(size); return;
            }
            if (String(reply,"op")!="upload")throw new RemoteTransferException("شروع ارسال تأیید نشد؛ نسخهٔ کارشناس را به‌روز کنید.");
            var offset=reply.GetProperty("offset").GetInt64();
            // An offset outside 0..size is rejected; a valid one sets where reading restarts.
            if(offset<0||offset>size)throw new RemoteTransferException("موقعیت ادامهٔ ارسال معتبر نیست.");
            input.Position=offset;progress?.Report(offset);
            // pending holds the end offset of each unacknowledged block in send order. The buffer
            // leaves 12 bytes for the packet header.
            var pending=new Queue<long>(); long sent=offset,acknowledged=offset; var buffer=new byte[TransferBlock+12];
            while(acknowledged<size)
            {
                while(pending.Count<TransferWindow && sent<size)
                {
                    // Reads at most the remaining bytes, so the last block is short. A read of 0
                    // before size is reached means the local file shrank.
                    var count=await input.ReadAsync(buffer.AsMemory(12,(int)Math.Min(TransferBlock,size-sent)),current).ConfigureAwait(false);
                    if(count==0)throw new IOException("فایل مبدأ تغییر کرده است.");
                    "PDF\0"u8.CopyTo(buffer); BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4),sent);
                    // Each packet is a 4-byte tag, then the block's start offset as an 8-byte
                    // big-endian number, then the data. Send failures become transport errors, so
                    // recovery can resume.
                    try { await _socket.SendAsync(buffer.AsMemory(0,count+12),WebSocketMessageType.Binary,true,current).ConfigureAwait(false); } catch(Exception ex) when(ex is WebSocketException or IOException or InvalidOperationException){throw new TransferTransportException(ex);}
                    sent+=count; pending.Enqueue(sent);
                }
                // An ack must advance, not exceed what was sent, and equal the end of some sent
                // block. With offset 0 and 200 KiB, the ends are 65536, 131072, 196608 and 204800;
                // an ack of 131072 removes the first two and the window refills.
                reply=await TransferReplyAsync(id,current).ConfigureAwait(false); var accepted=reply.GetProperty("offset").GetInt64();
                if(String(reply,"op")!="ack"||accepted<=acknowledged||accepted>sent||!pending.Contains(accepted))throw new RemoteTransferException("تأیید بخش ارسال معتبر نیست.");
                while(pending.Count>0&&pending.Peek()<=accepted)pending.Dequeue(); acknowledged=accepted; progress?.Report(accepted);
            }
            // Once every byte is acknowledged, finish must be answered with "complete" and the
            // same hash.
            await TransferSendAsync(new{action="pdesk",op="finish",id},current).ConfigureAwait(false);
            reply=await TransferReplyAsync(id,current).ConfigureAwait(false); if(String(reply,"op")!="complete"||String(reply,"hash")!=hash)throw new RemoteTransferException("صحت فایل ارسال‌شده تأیید نشد."); progress?.Report(size);
        },ct).ConfigureAwait(false);
        return true;
    },token,true);

    /// <summary>
    /// Needs a seekable read/write stream, because data is written at the committed offset after
    /// each reconnect and then read back for the hash check.
    /// </summary>
    public Task DownloadResumableAsync(string remotePath,Stream destination,long expectedSize,IProgress<long>? progress=null,CancellationToken token=default) => RunAsync<bool>(async ct =>
    {
        if(!destination.CanSeek||!destination.CanRead||!destination.CanWrite)throw new ArgumentException("فایل موقت باید قابل خواندن، نوشتن و ادامه باشد.");
        var id=Guid.NewGuid().ToString("N");
        // Both live outside the attempt closure, so they survive reconnects. hash pins the remote
        // file seen first, and committed counts bytes written and acknowledged.
        string? hash=null; long committed=0;
        // Clears earlier content once; later attempts only cut back to committed.
        destination.SetLength(0);
        await TransferRecoverAsync(async current =>
        {
            // Drops anything past committed left by an interrupted attempt and continues writing
            // there.
            destination.SetLength(committed);destination.Position=committed;
            await TransferSendAsync(new{action="pdesk",op="download",id,path=remotePath,size=expectedSize,offset=committed,hash},current).ConfigureAwait(false);
            var reply=await TransferReplyAsync(id,current).ConfigureAwait(false); var gotHash=String(reply,"hash");
            // The reply must carry a 96-character hash, the hex length of SHA-384. On a resume it
            // must equal the first hash, so bytes of a changed remote file are not joined to
            // earlier ones.
            if(String(reply,"op")!="download"||gotHash==null||gotHash.Length!=96||(hash!=null&&hash!=gotHash))throw new RemoteTransferException("فایل مبدأ برای ادامه تغییر کرده است.");
            hash=gotHash;
            // Acknowledging the current offset starts the data flow from that point.
            await TransferSendAsync(new{action="pdesk",op="ack",id,offset=committed},current).ConfigureAwait(false);
            while(true)
            {
                var packet=await TransferReadAsync(current).ConfigureAwait(false);
                // JSON mid-stream passes CheckControl first. An "error" op ends the transfer; any
                // other message is ignored.
                if(packet.Length>0&&packet[0]=='{'){var control=JsonSerializer.Deserialize<JsonElement>(packet);CheckControl(control);if(String(control,"op")=="error")throw new RemoteTransferException(String(control,"error") ?? "دریافت متوقف شد.");continue;}
                // A packet needs the 12-byte header with tag bytes 'P','D','F', a fourth byte of 0
                // or 1, and a start offset equal to committed. Its data must be at most 64 KiB and
                // must not run past expectedSize.
                if(packet.Length<12||packet.Length>TransferBlock+12||packet[0]!='P'||packet[1]!='D'||packet[2]!='F'||packet[3]>1||BinaryPrimitives.ReadInt64BigEndian(packet.AsSpan(4))!=committed||committed+packet.Length-12>expectedSize)throw new RemoteTransferException("بخش دریافتی فایل معتبر نیست.");
                await destination.WriteAsync(packet.AsMemory(12),current).ConfigureAwait(false);committed+=packet.Length-12;progress?.Report(committed);
                await TransferSendAsync(new{action="pdesk",op="ack",id,offset=committed},current).ConfigureAwait(false);
                // A fourth header byte of 1 marks the last packet.
                if(packet[3]==1)break;
            }
            // A stream that ended short is a remote error, not a transport one, so it is not
            // retried.
            if(committed!=expectedSize)throw new RemoteTransferException("دریافت فایل کامل نشد.");
            var done=await TransferReplyAsync(id,current).ConfigureAwait(false);
            if(String(done,"op")!="complete")throw new RemoteTransferException("پایان دریافت تأیید نشد.");
        },ct).ConfigureAwait(false);
        // Hashes the whole destination from the start, then returns the position to the end of the
        // written data. The lowercase hex result is compared exactly with the remote hash.
        await destination.FlushAsync(ct).ConfigureAwait(false);destination.Position=0;
        var actual=Convert.ToHexString(await SHA384.HashDataAsync(destination,ct).ConfigureAwait(false)).ToLowerInvariant();destination.Position=committed;
        if(actual!=hash)throw new RemoteTransferException("صحت فایل دریافتی تأیید نشد؛ فایل مقصد جایگزین نشد.");
        return true;
    },token,true);
}
