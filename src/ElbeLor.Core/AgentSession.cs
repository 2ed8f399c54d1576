/*
 * Declares the agent session states and the clipboard surface contracts. The base surface reads
 * and sets clipboard data and exposes a sequence number. Extensions add an asynchronous read, and
 * a deferred set whose content is produced later through a callback.
 */
namespace ElbeLor.Core;

public enum AgentSessionState{Connecting,Connected,Disconnected,Failed}

public interface IClipboardSurface
{
    uint Sequence{get;}
    ScreenClipboardData? Read();
    void Set(ScreenClipboardData data);
}

public interface IAsyncClipboardSurface:IClipboardSurface
{
    Task<ScreenClipboardData?> ReadAsync(CancellationToken token);
}

public interface IDeferredClipboardSurface:IClipboardSurface
{
    bool OwnsDeferredClipboard{get;}

    void SetDeferred(ScreenClipboardData metadata,Func<Task<string[]?>> materialize);
}
