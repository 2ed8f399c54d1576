/*
 * Holds a batch's .active file open with no sharing until disposal, so Prune cannot lock and
 * delete the batch meanwhile.
 */
namespace ElbeLor.Core;

public sealed class CacheLease : IDisposable
{
    private readonly FileStream _lock;

    internal CacheLease(string directory)
    {
        Directory = directory;
        _lock = new FileStream(Path.Combine(directory, ".active"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    public string Directory { get; }

    public void Dispose() => _lock.Dispose();
}
