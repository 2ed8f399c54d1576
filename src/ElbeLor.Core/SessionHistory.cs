/*
 * Keeps a JSON list of support session entries in one file, newest first, capped at 200 entries.
 * Start, End and SaveNote each pass a change to Update. Update holds a cross-process mutex named
 * from the file path, reads the current list in update mode, applies the change and replaces the
 * file through a temporary copy. A plain Read returns an empty list for a missing, oversized,
 * locked or malformed file. An update read lets I/O failures other than a missing file or
 * directory propagate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeLor.Core;

public sealed record SupportHistoryEntry(
    string Id, string Customer, string Code, string Server, string Operator,
    DateTime StartedUtc, DateTime? EndedUtc = null, string Note = "", string Kind = "دسکتاپ")
{
    public string DisplayStarted => StartedUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
    /// <summary>
    /// A negative span, where the end is before the start, is clamped to zero, so 90 seconds shows
    /// 00:01:30 and a reversed pair shows 00:00:00.
    /// </summary>
    public string DisplayDuration => EndedUtc is null ? "در حال برگزاری" :
        TimeSpan.FromSeconds(Math.Max(0, (EndedUtc.Value - StartedUtc).TotalSeconds)).ToString(@"hh\:mm\:ss");
}

/// <summary>
/// نشست‌های انجام‌شدهٔ این کامپیوتر؛ بدون رمز دسترسی یا کلید MeshCentral.
/// </summary>
public sealed class SessionHistory
{
    private readonly string _path;

    /// <summary>
    /// The full path is stored because Update hashes it into the mutex name, so relative and
    /// absolute spellings of one file share one lock.
    /// </summary>
    public SessionHistory(string? path = null) => _path = Path.GetFullPath(
        path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeLor", "session-history.json"));

    public IReadOnlyList<SupportHistoryEntry> Read() => Read(forUpdate: false);

    /// <summary>
    /// For an update, only a missing file reads as empty; a locked or oversized one throws, so the
    /// write that follows cannot replace the history with an empty list.
    /// </summary>
    private IReadOnlyList<SupportHistoryEntry> Read(bool forUpdate)
    {
        try
        {
            // 4 << 20 is 4 × 1,048,576 = 4,194,304 bytes.
            const long maxBytes = 4L << 20;
            // FileInfo.Length throws FileNotFoundException for a missing file, which the filter
            // below turns into an empty list.
            if (new FileInfo(_path).Length > maxBytes) throw new IOException("سابقهٔ جلسه بیش از اندازه بزرگ است.");
            return JsonSerializer.Deserialize<SupportHistoryEntry[]>(File.ReadAllText(_path)) ?? [];
        }
        // سابقهٔ ناموجود، بیش از اندازه بزرگ یا خراب به صورت فهرست خالی خوانده می‌شود.
        catch (IOException exception) when (!forUpdate || exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        catch (JsonException)
        {
            // Malformed JSON reads as empty in both modes, so the next update writes a file
            // holding only that change.
            return [];
        }
    }
    public void Start(string id, string customer, string code, string server, string technician, string kind = "دسکتاپ") => Update(items =>
    {
        // A repeated Start with the same id leaves the list untouched.
        if (items.Any(e => e.Id == id)) return;
        // The stored server keeps only scheme, authority and path, and an address carrying
        // credentials, a query or a fragment is rejected.
        var serverUri = MeshCentralUrl.NormalizeServerUri(server);
        if (serverUri.UserInfo.Length > 0 || serverUri.Query.Length > 0 || serverUri.Fragment.Length > 0)
            throw new ArgumentException("آدرس سابقه نباید شامل اطلاعات ورود یا پارامتر باشد.");
        // Customer is cut to 200 characters and technician to 80. Inserting at index 0 keeps
        // newest first, so Take(200) in Update drops the oldest.
        items.Insert(0, new SupportHistoryEntry(id, customer[..Math.Min(customer.Length, 200)], code, serverUri.GetLeftPart(UriPartial.Path), technician[..Math.Min(technician.Length, 80)], DateTime.UtcNow, Kind: kind));
    });
    public void End(string id) => Update(items =>
    {
        var i = items.FindIndex(e => e.Id == id);
        // Only the first End stamps a time, and later calls keep the original end.
        if (i >= 0 && items[i].EndedUtc is null) items[i] = items[i] with { EndedUtc = DateTime.UtcNow };
    });
    public void SaveNote(string id, string note) => Update(items =>
    {
        var i = items.FindIndex(e => e.Id == id);
        // امکان تدوین جلسه پایانی قبلی هم حفظ شده است.
        if (i >= 0) items[i] = items[i] with { Note = note[..Math.Min(note.Length, 4000)] };
    });

    private void Update(Action<List<SupportHistoryEntry>> change)
    {
        // Hashing gives a fixed 64-character hex suffix with no path separators, whatever the path
        // contains.
        var fileId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_path)));
        using var gate = new Mutex(false, "TalrodexDeskHistory" + fileId);
        var entered = false;
        try
        {
            // If the lock is still held after 3 seconds, the update fails below with an
            // IOException.
            try { entered = gate.WaitOne(TimeSpan.FromSeconds(3)); }
            catch (AbandonedMutexException)
            {
                entered = true; // قفل رهاشده از فرایند دیگر، در اختیار این فرایند قرار می‌گیرد.
            }
            if (!entered) throw new IOException("سابقهٔ جلسه در حال به‌روزرسانی است؛ دوباره تلاش کنید.");
            var items = Read(forUpdate: true).ToList();
            change(items);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A uniquely named sibling file is written first, so a failure while writing leaves
            // the previous history file in place.
            var partial = _path + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                File.WriteAllText(partial, JsonSerializer.Serialize(items.Take(200)));
                File.Move(partial, _path, true);
            }
            finally
            {
                // The temporary file remains only if writing or moving failed, and it is removed
                // here.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
        finally
        {
            // The mutex is released only when it was acquired, including the abandoned case.
            if (entered) gate.ReleaseMutex();
        }
    }
}
