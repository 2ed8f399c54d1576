/*
 * Keeps clipboard transfer data in GUID-named batch folders under one root and removes old ones.
 * CreateBatch makes a new folder and returns a lease that keeps it locked. Prune measures each
 * batch and skips any that contain a link or hold a current clipboard path. It then deletes the
 * remaining batches oldest first, once they have been idle for at least 30 minutes, and only if
 * they are over three days old or the total size exceeds the limit.
 */
namespace ElbeLor.Core;

/// <summary>
/// پوشهٔ ایزوله برای داده‌های کلیپ‌بورد منتقل‌شده بین دو سیستم.
/// هر دستهٔ انتقال یک زیرپوشهٔ جداست تا عملیات‌های همزمان روی هم را پاک نکنند.
/// </summary>
public static class ClipboardCache
{
    public const long DefaultLimit = 512L * 1024 * 1024;

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElbeLor", "Clipboard");

    public static CacheLease CreateBatch(string? root = null)
    {
        root = Path.GetFullPath(root ?? Root);
        Directory.CreateDirectory(root);
        // Refuses a root that has a symlink or junction on itself or on any ancestor folder.
        if (!UnlinkedPath(root)) throw new IOException("پوشهٔ موقت معتبر نیست.");
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return new CacheLease(directory);
    }

    /// <summary>
    /// پاک‌سازی ایمن: هیچ فایلی که هنوز در کلیپ‌بورد است یا در حال استفاده است
    /// حذف نمی‌شود. برای عملیات‌های چندمگابایتی مهلت ۳۰ دقیقه می‌گذاریم تا
    /// فایل‌های بزرگ نیمه‌ثبت‌شده نیز پاک نشوند.
    /// </summary>
    public static CacheCleanupResult Prune(
        IEnumerable<string> clipboardPaths,
        string? root = null,
        long limit = DefaultLimit,
        DateTime? utcNow = null,
        Func<bool>? canDelete = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        // Trimming the trailing separator lets root match Path.GetDirectoryName of a batch in the
        // parent check below.
        root = Path.GetFullPath(root ?? Root).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(root) || !UnlinkedPath(root)) return new(0, 0, 0);
        var clipboard = clipboardPaths.Select(Path.GetFullPath).ToArray();
        var batches = new List<(string Path, long Size, DateTime Seen, bool Protected)>();
        foreach (var dir in new DirectoryInfo(root).EnumerateDirectories())
        {
            // Only names of 32 hex digits, the format CreateBatch uses, are treated as batches;
            // every other entry is left alone.
            if (!Guid.TryParseExact(dir.Name, "N", out _)
                || (dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            try
            {
                var items = SafeEntries(dir);
                // A batch containing a link anywhere inside is never measured or deleted.
                if (items is null) continue;
                var size = items.OfType<FileInfo>().Sum(f => f.Length);
                // Last activity is the newest write time among the folder itself and everything
                // within it.
                var last = items.Select(f => f.LastWriteTimeUtc).Append(dir.LastWriteTimeUtc).Max();
                // A batch is protected when a clipboard path equals it or lies inside it, compared
                // case-insensitively.
                batches.Add((dir.FullName, size, last, clipboard.Any(p =>
                    p.Equals(dir.FullName, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(dir.FullName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))));
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        var before = batches.Sum(b => b.Size);
        var kept = before;
        var removed = 0;
        foreach (var batch in batches.OrderBy(b => b.Seen))
        {
            if (batch.Protected) continue;
            if (now - batch.Seen < TimeSpan.FromMinutes(30)) continue;
            // Example with a 512 MiB limit: a one-hour-old batch survives while the running total
            // is 400 MiB but is removed at 600 MiB; once past three days it is removed regardless
            // of size.
            if (now - batch.Seen < TimeSpan.FromDays(3) && kept <= Math.Max(0L, limit)) continue;
            var directory = Path.GetFullPath(batch.Path);
            // Deletes only direct children of root.
            if (!string.Equals(Path.GetDirectoryName(directory), root, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // This open throws IOException while a CacheLease holds the file, so a leased
                // batch is skipped; the handle closes before deletion.
                using (new FileStream(Path.Combine(directory, ".active"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
                // A false answer stops the whole pass, not just this batch.
                if (canDelete is not null && !canDelete()) break;
                Directory.Delete(directory, recursive: true);
                kept -= batch.Size;
                removed++;
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return new(before, kept, removed);
    }

    private static bool UnlinkedPath(string path)
    {
        for (var d = new DirectoryInfo(path); d is not null; d = d.Parent)
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>
    /// Walks the tree depth-first without recursion; it returns null at the first reparse point so
    /// no link is ever followed.
    /// </summary>
    private static FileSystemInfo[]? SafeEntries(DirectoryInfo root)
    {
        var pending = new Stack<DirectoryInfo>();
        var entries = new List<FileSystemInfo>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (var item in pending.Pop().GetFileSystemInfos())
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                entries.Add(item);
                if (item is DirectoryInfo child) pending.Push(child);
            }
        }
        return [.. entries];
    }
}
