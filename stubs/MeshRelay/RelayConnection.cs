// MeshRelay stand-in (not MeshCentral): one relayed session, answering the file commands of the agent's file side.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeshRelay;

internal sealed class RelayConnection(RelayServer relay, WebSocket socket)
{
    private const int Block = 64 * 1024;
    private (string Id, FileStream File)? _upload;
    private (string Id, ResumableUpload Upload)? _resumable;
    private readonly Dictionary<string, FileStream> _downloads = new();
    private readonly Dictionary<string, (string Path, long Length, bool LastSent)> _resumableDownloads = new();

    public async Task RunAsync(CancellationToken token)
    {
        try
        {
            await SendAsync("c", token);
            var (_, hello) = await ReceiveAsync(token);
            if (Encoding.UTF8.GetString(hello) != "5") return;
            while (true)
            {
                var (type, data) = await ReceiveAsync(token);
                if (type == WebSocketMessageType.Binary) await BlockAsync(data, token);
                else if (JsonNode.Parse(data) is JsonObject command) await CommandAsync(command, token);
            }
        }
        finally
        {
            _upload?.File.Dispose();
            foreach (var file in _downloads.Values) file.Dispose();
        }
    }

    private async Task CommandAsync(JsonObject command, CancellationToken token)
    {
        string? Text(string name) => command[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        long Number(string name) => command[name] is JsonValue value && value.TryGetValue(out long number) ? number : -1;
        var id = Text("id");
        switch (Text("action"))
        {
            case "ls":
                await SendAsync(new { action = "ls", reqid = Text("reqid"), path = Text("path"), dir = List(Text("path")) }, token);
                break;
            case "upload":
                try
                {
                    var target = relay.Resolve(Text("path"), Text("name")) ?? throw new IOException("outside the folder");
                    _upload = (Text("reqid")!, new FileStream(target, FileMode.Create, FileAccess.Write));
                    await SendAsync(new { action = "uploadstart", reqid = Text("reqid") }, token);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    await SendAsync(new { action = "uploaderror", reqid = Text("reqid") }, token);
                }
                break;
            case "uploaddone" when _upload?.Id == Text("reqid"):
                await _upload!.Value.File.DisposeAsync();
                _upload = null;
                await SendAsync(new { action = "uploaddone", reqid = Text("reqid") }, token);
                break;
            case "download" when Text("sub") == "start":
                var source = relay.Resolve(Text("path"));
                if (source is null || !File.Exists(source)) { await SendAsync(new { action = "download", sub = "cancel", id }, token); break; }
                _downloads[id!] = File.OpenRead(source);
                await SendAsync(new { action = "download", sub = "start", id }, token);
                break;
            case "download" when Text("sub") is "startack" or "ack" && _downloads.TryGetValue(id!, out var file):
                await SendDownloadBlockAsync(id!, file, token);
                break;
            case "pdesk":
                try { await ResumableAsync(Text("op"), id!, Text, Number, token); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
                {
                    await SendAsync(new { action = "pdesk", op = "error", id, error = ex.Message }, token);
                }
                break;
        }
    }

    private JsonArray? List(string? path)
    {
        var folder = relay.Resolve(path);
        if (folder is null || !Directory.Exists(folder)) return null;
        try
        {
            var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Select(entry => entry is FileInfo file
                    ? new JsonObject { ["n"] = file.Name, ["t"] = 3, ["s"] = file.Length }
                    : new JsonObject { ["n"] = entry.Name, ["t"] = 2, ["s"] = 0 });
            return new JsonArray([.. entries]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private async Task SendDownloadBlockAsync(string id, FileStream file, CancellationToken token)
    {
        var block = new byte[Block + 4];
        var count = await file.ReadAsync(block.AsMemory(4, Block), token);
        var last = file.Position >= file.Length;
        BinaryPrimitives.WriteUInt32BigEndian(block, last ? 0x01000001u : 0x01000000u);
        if (last) { await file.DisposeAsync(); _downloads.Remove(id); }
        await socket.SendAsync(block.AsMemory(0, count + 4), WebSocketMessageType.Binary, true, token);
        relay.OnBlock?.Invoke(socket);
    }

    private async Task ResumableAsync(string? op, string id, Func<string, string?> text, Func<string, long> number, CancellationToken token)
    {
        switch (op)
        {
            case "hello":
                if (relay.IgnoreHello) break;
                await SendAsync(new { action = "pdesk", op = "hello", id, version = 1 }, token);
                break;
            case "upload":
                var target = relay.Resolve(text("path"), text("name")) ?? throw new IOException("The path leaves the shared folder.");
                var upload = relay.Uploads.GetOrAdd(id, _ => new ResumableUpload(target, target + "." + id + ".partial", number("size"), text("hash") ?? ""));
                if (upload.Done) { await SendAsync(new { action = "pdesk", op = "complete", id, hash = upload.Hash }, token); break; }
                _resumable = (id, upload);
                await SendAsync(new { action = "pdesk", op = "upload", id, offset = upload.Held }, token);
                break;
            case "finish":
                var finished = relay.Uploads.TryGetValue(id, out var held) && held.Held == held.Size ? held : throw new InvalidDataException("The upload is not whole.");
                var hash = await HashAsync(finished.Partial, token);
                if (hash != finished.Hash) throw new InvalidDataException("The uploaded file does not match its hash.");
                File.Move(finished.Partial, finished.Target, overwrite: true);
                finished.Done = true;
                await SendAsync(new { action = "pdesk", op = "complete", id, hash }, token);
                break;
            case "download":
                var source = relay.Resolve(text("path"));
                if (source is null || !File.Exists(source)) throw new IOException("The file is not there.");
                var length = new FileInfo(source).Length;
                if (length != number("size")) throw new IOException("The file's size has changed.");
                _resumableDownloads[id] = (source, length, false);
                await SendAsync(new { action = "pdesk", op = "download", id, hash = await HashAsync(source, token) }, token);
                break;
            case "ack" when _resumableDownloads.TryGetValue(id, out var download):
                var offset = number("offset");
                if (download.LastSent && offset == download.Length)
                {
                    _resumableDownloads.Remove(id);
                    await SendAsync(new { action = "pdesk", op = "complete", id }, token);
                    break;
                }
                if (offset < 0 || offset > download.Length) throw new InvalidDataException("The acknowledged offset is not valid.");
                var packet = new byte[12 + (int)Math.Min(Block, download.Length - offset)];
                await using (var file = File.OpenRead(download.Path)) { file.Position = offset; await file.ReadExactlyAsync(packet.AsMemory(12), token); }
                var last = offset + packet.Length - 12 == download.Length;
                "PDF"u8.CopyTo(packet);
                packet[3] = last ? (byte)1 : (byte)0;
                BinaryPrimitives.WriteInt64BigEndian(packet.AsSpan(4), offset);
                _resumableDownloads[id] = download with { LastSent = last };
                await socket.SendAsync(packet, WebSocketMessageType.Binary, true, token);
                relay.OnBlock?.Invoke(socket);
                break;
        }
    }

    private async Task BlockAsync(byte[] data, CancellationToken token)
    {
        if (_upload is { } upload)
        {
            // A leading 0 byte marks the block as data and is not part of the file.
            await upload.File.WriteAsync(data.Length > 0 && data[0] == 0 ? data.AsMemory(1) : data, token);
            await SendAsync(new { action = "uploadack", reqid = upload.Id }, token);
        }
        else if (data.Length >= 12 && data.AsSpan(0, 4).SequenceEqual("PDF\0"u8) && _resumable is var (id, resumable))
        {
            var offset = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(4));
            if (offset != resumable.Held || offset + data.Length - 12 > resumable.Size)
            {
                await SendAsync(new { action = "pdesk", op = "error", id, error = "The block does not follow what is held." }, token);
                return;
            }
            await using (var file = new FileStream(resumable.Partial, FileMode.Append, FileAccess.Write))
                await file.WriteAsync(data.AsMemory(12), token);
            await SendAsync(new { action = "pdesk", op = "ack", id, offset = resumable.Held }, token);
        }
        else return;
        relay.OnBlock?.Invoke(socket);
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        return Convert.ToHexString(await SHA384.HashDataAsync(file, token)).ToLowerInvariant();
    }

    private Task SendAsync(object message, CancellationToken token) =>
        SendAsync(JsonSerializer.Serialize(message), token);

    private Task SendAsync(string text, CancellationToken token) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, token);

    private async Task<(WebSocketMessageType, byte[])> ReceiveAsync(CancellationToken token)
    {
        using var message = new MemoryStream();
        var buffer = new byte[Block + 16];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("The session was closed.");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }
}
