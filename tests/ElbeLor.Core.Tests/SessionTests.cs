using ElbeLor.Core;

namespace ElbeLor.Core.Tests;

public class SessionTests
{
    private static string Id() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task QueueRunsWaitingItemsInOrder()
    {
        var queue = new TransferQueue();
        queue.Items.Add(new("upload", "a.txt", "/in", 10));
        queue.Items.Add(new("download", "b.txt", "/out", 20));
        var seen = new List<string>();
        await queue.RunAsync((item, _) => { seen.Add(item.Name); item.Progress(5); return Task.CompletedTask; }, default);
        Assert.Equal(["a.txt", "b.txt"], seen);
        Assert.All(queue.Items, item => Assert.Equal((TransferStatus.Completed, 100.0), (item.Status, item.Percent)));
    }

    [Fact]
    public async Task FailureMovesOnToTheNextItemAndCancelledItemsCanRetry()
    {
        var queue = new TransferQueue();
        TransferQueueItem failing = new("upload", "a.txt", "/in", 10), waiting = new("upload", "b.txt", "/in", 10), cancelled = new("upload", "c.txt", "/in", 10);
        foreach (var item in new[] { failing, waiting, cancelled }) queue.Items.Add(item);
        cancelled.Cancel();
        Assert.Equal(TransferStatus.Cancelled, cancelled.Status);
        await queue.RunAsync((item, _) => item == failing ? throw new IOException("disk full") : Task.CompletedTask, default);
        Assert.Equal((TransferStatus.Failed, "disk full"), (failing.Status, failing.Detail));
        Assert.Equal(TransferStatus.Completed, waiting.Status);

        failing.Retry();
        cancelled.Retry();
        await queue.RunAsync(async (item, token) => { if (item == failing) { item.Cancel(); await Task.Delay(-1, token); } }, default);
        Assert.Equal([TransferStatus.Cancelled, TransferStatus.Completed, TransferStatus.Completed], queue.Items.Select(i => i.Status));
    }

    [Fact]
    public void SupportSessionTracksPeersChatAndLimit()
    {
        var state = new SupportSessionState();
        var id = Id();
        state.Handle("session-open", new(id, " Sara "));
        state.Handle("chat-send", new(id, Message: "سلام"));
        var status = state.Handle("chat-open", new(id));
        Assert.Equal("Sara", Assert.Single(status.Peers).Name);
        Assert.Equal(("Sara", "سلام", 1L), (status.Messages[0].Sender, status.Messages[0].Text, status.ChatRevision));

        for (var i = 1; i < 8; i++) state.Handle("session-open", new(Id(), "Peer" + i));
        Assert.Throws<InvalidOperationException>(() => state.Handle("session-open", new(Id(), "Ninth")));
        Assert.Equal(7, state.Handle("session-close", new(id)).Peers.Length);
        Assert.Throws<InvalidOperationException>(() => state.Handle("chat-send", new(id, Message: "late")));
    }

    [Fact]
    public async Task OfferHandsPathsToTheWaitingPasteOrCancelsIt()
    {
        var offer = new PendingClipboardOffer(Id(), [new ClipboardFile("a.txt", "a.txt", 3)]);
        var paste = offer.RequestAsync(default);
        Assert.True(offer.Requested);
        offer.Complete(["/cache/a.txt"]);
        Assert.Equal(["/cache/a.txt"], await paste);
        Assert.False(offer.Requested);

        var cancelled = new PendingClipboardOffer(Id(), [new ClipboardFile("a.txt", "a.txt", 3)]);
        var waiting = cancelled.RequestAsync(default);
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public void DeviceLeaseRefusesASecondHolderUntilDisposed()
    {
        var code = SessionCode.Generate();
        Exception? second = null;
        void OnOtherThread(Action action)
        {
            var thread = new Thread(() => { try { action(); } catch (Exception ex) { second = ex; } });
            thread.Start();
            thread.Join();
        }
        var lease = DeviceSessionLease.Acquire(code);
        OnOtherThread(() => DeviceSessionLease.Acquire(code));
        Assert.IsType<InvalidOperationException>(second);
        lease.Dispose();
        second = null;
        OnOtherThread(() => DeviceSessionLease.Acquire(code).Dispose());
        Assert.Null(second);
    }
}
