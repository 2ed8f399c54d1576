using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ElbeLor.Core;

namespace ElbeLor.Core.Tests;

public class AgentTests
{
    [Fact]
    public void ConfigurationTakesTheSessionNames()
    {
        var result = AgentConfiguration.ForSession("MeshName=Help\r\nagentName=Old\nMeshServer=wss://help.example:443/agent.ashx\nmeshServiceName = Mesh Agent\n", "123-456-789", "ElbeLor-1");
        Assert.Equal("MeshName=Help\r\nMeshServer=wss://help.example:443/agent.ashx\r\nagentName=TALRODEX-123456789\r\nmeshServiceName=ElbeLor-1\r\n", result);
    }

    [Fact]
    public async Task IpcRegistersAsksForHelpAndReportsServerState()
    {
        var name = "elbelor-" + Guid.NewGuid().ToString("N");
        using var agent = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(agent.WaitForConnectionAsync(), client.ConnectAsync());
        var request = new SupportRequestDetails("123456789", "021", "help");
        var states = new List<bool>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var watch = AgentIpc.WatchConnectionAsync(client, state => { lock (states) states.Add(state); }, timeout.Token, @"OFFICE\sara", request);

        Assert.Equal(("register", @"OFFICE\sara"), await ReadAsync(agent));
        Assert.Equal(("requesthelp", request.ToHelpMessage()), await ReadAsync(agent));
        await WriteAsync(agent, "{\"cmd\":\"other\",\"value\":1}");
        await WriteAsync(agent, "{\"cmd\":\"serverstate\",\"value\":1}");
        await WriteAsync(agent, "{\"cmd\":\"serverstate\",\"value\":0}");
        while (true)
        {
            lock (states) if (states.Count == 2) break;
            await Task.Delay(20, timeout.Token);
        }
        Assert.Equal([true, false], states);
        agent.Disconnect();
        await Assert.ThrowsAnyAsync<IOException>(() => watch);
    }

    private static async Task<(string?, string?)> ReadAsync(Stream pipe)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 4];
        await pipe.ReadExactlyAsync(body);
        var root = JsonDocument.Parse(body).RootElement;
        return (root.GetProperty("cmd").GetString(), root.GetProperty("value").GetString());
    }

    private static async Task WriteAsync(Stream pipe, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length + 4);
        await pipe.WriteAsync(header.Concat(body).ToArray());
        await pipe.FlushAsync();
    }
}
