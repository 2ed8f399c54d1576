using System.Text.Json;
using ElbeLor.Core;

namespace ElbeLor.Core.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("elbelor-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void SessionHistoryRecordsStartEndAndNote()
    {
        var history = new SessionHistory(Path.Combine(_root, "history.json"));
        history.Start("s1", "Customer", "123456789", "help.example/mesh/", "Operator");
        history.End("s1");
        history.SaveNote("s1", "printer fixed");
        var entry = Assert.Single(history.Read());
        Assert.Equal(("s1", "123456789", "https://help.example/mesh/", "printer fixed"), (entry.Id, entry.Code, entry.Server, entry.Note));
        Assert.NotNull(entry.EndedUtc);
        Assert.Throws<ArgumentException>(() => history.Start("s2", "C", "123456789", "https://user:secret@help.example/", "O"));
        Assert.Single(history.Read());
        using (new FileStream(Path.Combine(_root, "history.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => history.SaveNote("s1", "while locked"));
        Assert.Equal("printer fixed", Assert.Single(history.Read()).Note);
    }

    [Fact]
    public void PruneRemovesOnlyOldUnprotectedBatches()
    {
        var old = DateTime.UtcNow.AddHours(-1);
        string Batch(DateTime seen)
        {
            var directory = Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(directory, "data.bin"), new byte[100]);
            Age(directory, seen);
            return directory;
        }
        var stale = Batch(old);
        var onClipboard = Batch(old);
        var young = Batch(DateTime.UtcNow);
        using var lease = ClipboardCache.CreateBatch(_root);
        File.WriteAllBytes(Path.Combine(lease.Directory, "data.bin"), new byte[100]);
        Age(lease.Directory, old);

        var result = ClipboardCache.Prune([Path.Combine(onClipboard, "data.bin")], _root, limit: 0);

        Assert.Equal(new CacheCleanupResult(400, 300, 1), result);
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(onClipboard) && Directory.Exists(young) && Directory.Exists(lease.Directory));
    }

    private static void Age(string directory, DateTime utc)
    {
        foreach (var file in Directory.EnumerateFiles(directory)) File.SetLastWriteTimeUtc(file, utc);
        Directory.SetLastWriteTimeUtc(directory, utc);
    }

    [Fact]
    public async Task MailboxAnswersRequestsAndRefusesExpiredOnes()
    {
        using var mailbox = new ScreenClipboardMailbox(_root, (request, _) =>
            Task.FromResult(new ScreenClipboardData(7, "read:" + request.Operation)));
        var answer = await AskAsync(DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.Equal((7u, "read:read", null), (answer.Sequence, answer.Text, answer.Error));
        var expired = await AskAsync(DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.Equal("درخواست کلیپ\u200Cبورد معتبر نیست.", expired.Error);
    }

    private async Task<ScreenClipboardData> AskAsync(DateTimeOffset expires)
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_root, ScreenClipboardMailbox.FolderName);
        var request = new ScreenClipboardRequest(id, "read", expires.ToUnixTimeMilliseconds());
        await File.WriteAllTextAsync(Path.Combine(folder, id + ".partial"), JsonSerializer.Serialize(request, json));
        File.Move(Path.Combine(folder, id + ".partial"), Path.Combine(folder, id + ".request.json"));
        var response = Path.Combine(folder, id + ".response.json");
        for (var wait = 0; !File.Exists(response); wait++)
        {
            Assert.True(wait < 200, "no response file");
            await Task.Delay(50);
        }
        Assert.False(File.Exists(Path.Combine(folder, id + ".request.json")));
        return JsonSerializer.Deserialize<ScreenClipboardData>(await File.ReadAllTextAsync(response), json)!;
    }
}
