using System.Security.Cryptography;
using ElbeLor.Core;
using MeshRelay;

namespace ElbeLor.Core.Tests;

public sealed class FileTransferTests : IDisposable
{
    private readonly string _local = Directory.CreateTempSubdirectory("elbelor-local-").FullName;
    private readonly string _remote = Directory.CreateTempSubdirectory("elbelor-remote-").FullName;
    private readonly RelayServer _relay;

    public FileTransferTests() => _relay = new RelayServer(_remote);

    public void Dispose()
    {
        _relay.Dispose();
        Directory.Delete(_local, recursive: true);
        Directory.Delete(_remote, recursive: true);
    }

    private Task<MeshCentralFileSession> ConnectAsync(CancellationToken token = default) =>
        MeshCentralFileSession.ConnectAsync(_relay.Uri, null, token);

    private string LocalFile(int size, byte first)
    {
        var bytes = RandomNumberGenerator.GetBytes(size);
        bytes[0] = first;
        var path = Path.Combine(_local, "report.bin");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task ListShowsFoldersBeforeFilesAndRefusesMissingPaths()
    {
        Directory.CreateDirectory(Path.Combine(_remote, "docs", "zeta"));
        File.WriteAllText(Path.Combine(_remote, "docs", "alpha.txt"), "abc");
        using var session = await ConnectAsync();
        var listed = await session.ListAsync("docs");
        Assert.Equal([("zeta", true, 0L), ("alpha.txt", false, 3L)], listed.Select(f => (f.Name, f.IsDirectory, f.Size)));
        await Assert.ThrowsAnyAsync<IOException>(() => session.ListAsync("missing"));
        Assert.True(session.IsConnected);
    }

    [Fact]
    public async Task UploadThenDownloadGiveBackTheSameBytes()
    {
        var local = LocalFile(200_000, (byte)'{');
        using var session = await ConnectAsync();
        await session.UploadAsync(local, "/");
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_remote, "report.bin")));
        using var copy = new MemoryStream();
        await session.DownloadAsync("report.bin", copy, 200_000);
        Assert.Equal(File.ReadAllBytes(local), copy.ToArray());
    }

    [Fact]
    public async Task DownloadWithTheWrongSizeFails()
    {
        File.WriteAllBytes(Path.Combine(_remote, "report.bin"), new byte[100_000]);
        using var session = await ConnectAsync();
        var failure = await Assert.ThrowsAsync<IOException>(() => session.DownloadAsync("report.bin", new MemoryStream(), 50_000));
        Assert.Equal("اندازهٔ فایل تغییر کرده است؛ فهرست را به‌روز کنید.", failure.Message);
        Assert.False(session.IsConnected);
    }

    private async Task<MeshCentralFileSession> ConnectWithOneDropAsync()
    {
        var blocks = 0;
        _relay.OnBlock = socket => { if (Interlocked.Increment(ref blocks) == 3) socket.Abort(); };
        var session = await ConnectAsync();
        session.Reconnect = token => ConnectAsync(token);
        return session;
    }

    [Fact]
    public async Task ResumableUploadSurvivesADroppedLink()
    {
        var local = LocalFile(1_000_000, 0);
        using var session = await ConnectWithOneDropAsync();
        var statuses = new List<string>();
        session.RecoveryStatus = statuses.Add;
        await session.UploadResumableAsync(local, "/");
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_remote, "report.bin")));
        Assert.Contains(statuses, status => status.Length > 0);

        // A far end that never answers the hello is reconnected to, not taken for a cancel.
        File.Delete(Path.Combine(_remote, "report.bin"));
        _relay.IgnoreHello = true;
        session.Reconnect = token => { _relay.IgnoreHello = false; return ConnectAsync(token); };
        await session.UploadResumableAsync(local, "/");
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_remote, "report.bin")));
    }

    [Fact]
    public async Task ResumableDownloadSurvivesADroppedLink()
    {
        var bytes = RandomNumberGenerator.GetBytes(1_000_000);
        File.WriteAllBytes(Path.Combine(_remote, "report.bin"), bytes);
        using var session = await ConnectWithOneDropAsync();
        var statuses = new List<string>();
        session.RecoveryStatus = statuses.Add;
        using var copy = new MemoryStream();
        await session.DownloadResumableAsync("report.bin", copy, bytes.Length);
        Assert.Equal(bytes, copy.ToArray());
        Assert.Contains(statuses, status => status.Length > 0);
    }
}
