// MeshRelay stand-in (not MeshCentral): a WebSocket relay on 127.0.0.1 whose far end does the agent's file work on one folder.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace MeshRelay;

public sealed class RelayServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public RelayServer(string folder, int port = 0)
    {
        Root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    internal string Root { get; }
    public Uri Uri => new($"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/meshrelay.ashx");

    /// <summary>Called with the connection's socket after each file block it took or sent.</summary>
    public Action<WebSocket>? OnBlock { get; set; }

    /// <summary>While set, the agent's file side stays silent to a hello, as one that is not listening yet.</summary>
    public bool IgnoreHello { get; set; }

    /// <summary>What a resumable upload holds for its id; it outlives the connection that began it.</summary>
    internal ConcurrentDictionary<string, ResumableUpload> Uploads { get; } = new();

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    /// <summary>The full path of a remote path under the folder, or null when it would leave it.</summary>
    internal string? Resolve(string? path, string? name = null)
    {
        var relative = (path ?? "").Replace('\\', '/').Trim('/');
        var full = Path.GetFullPath(Path.Combine(Root, relative, name ?? "")).TrimEnd(Path.DirectorySeparatorChar);
        return full == Root || full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            if (!await HandshakeAsync(stream)) return;
            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            await new RelayConnection(this, socket).RunAsync(_stop.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>Answers the HTTP upgrade request of a WebSocket on any path.</summary>
    private static async Task<bool> HandshakeAsync(NetworkStream stream)
    {
        var request = new StringBuilder();
        var one = new byte[1];
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (request.Length > 16384 || await stream.ReadAsync(one) == 0) return false;
            request.Append((char)one[0]);
        }
        var key = request.ToString().Split("\r\n")
            .Select(line => line.Split(':', 2))
            .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
        if (key is null) return false;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        return true;
    }
}

internal sealed class ResumableUpload(string target, string partial, long size, string hash)
{
    public string Target { get; } = target;
    public string Partial { get; } = partial;
    public long Size { get; } = size;
    public string Hash { get; } = hash;
    public long Held => File.Exists(Partial) ? new FileInfo(Partial).Length : 0;
    public bool Done { get; set; }
}
