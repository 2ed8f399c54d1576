using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace ElbeLor.Core;

/// <summary>
/// The MeshAgent desktop IPC of the "&lt;nodeid&gt;-DAIPC" pipe: each message, either way, is a 4-byte
/// little-endian length that counts those 4 bytes too, followed by one UTF-8 JSON object.
/// </summary>
internal static class AgentIpc
{
    public static async Task WatchConnectionAsync(Stream pipe, Action<bool> connectionChanged, CancellationToken token,
        string? userName = null, SupportRequestDetails? request = null)
    {
        await WriteAsync(pipe, new { cmd = "register", value = userName ?? Environment.UserDomainName + "\\" + Environment.UserName }, token).ConfigureAwait(false);
        // The help request reaches the operator's side as one of the node's help requests.
        if (request is not null)
            await WriteAsync(pipe, new { cmd = "requesthelp", value = request.ToHelpMessage() }, token).ConfigureAwait(false);
        var header = new byte[4];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // ReadExactlyAsync throws EndOfStreamException, an IOException, once the agent closes the pipe.
            await pipe.ReadExactlyAsync(header, token).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 4 || length > 16 << 20) throw new InvalidDataException("Invalid Agent IPC message length.");
            var body = new byte[length - 4];
            await pipe.ReadExactlyAsync(body, token).ConfigureAwait(false);
            using var message = JsonDocument.Parse(body);
            var root = message.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("cmd", out var cmd) && cmd.ValueKind == JsonValueKind.String && cmd.GetString() == "serverstate"
                && root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number)
                connectionChanged(value.GetInt32() == 1);
        }
    }

    private static async Task WriteAsync(Stream pipe, object message, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        var frame = new byte[body.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length);
        body.CopyTo(frame, 4);
        await pipe.WriteAsync(frame, token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }
}
