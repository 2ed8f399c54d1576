/*
 * Implements a file-based clipboard channel between viewer and agent, plus helpers for nine-digit
 * session codes. The mailbox starts two polling loops over one folder: one for the session and
 * chat operations, one for every other operation. Each loop reads a request file, checks it,
 * passes it to the supplied handler, writes the result to a ".partial" file, moves that into place
 * as the response, and then deletes the request. A result that could not be written is kept in
 * memory and retried on later polls without calling the handler again. Dispose cancels both loops.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeLor.Core;
/// <summary>Viewer→agent clipboard operation.</summary>
public sealed record ScreenClipboardRequest(
    string Id,
    string Operation,
    long Expires,
    string? Text = null,
    string[]? Files = null,
    string? Batch = null,
    uint? ExpectedSequence = null,
    SupportSessionRequest? Session = null);

/// <summary>Agent→viewer clipboard snapshot or operation acknowledgement.</summary>
public sealed record ScreenClipboardData(
    uint Sequence = 0,
    string? Text = null,
    ClipboardFile[]? Files = null,
    string? Directory = null,
    string? Error = null,
    string? Context = null,
    bool Conflict = false,
    SupportSessionStatus? Session = null,
    bool SupportsDeferredFiles = false,
    string? PasteOffer = null);

public static class ScreenClipboardRules
{
    /// <summary>
    /// Accepts exactly 32 lowercase hex characters. Request and response file names are filtered
    /// with it, so other files in the folder are ignored.
    /// </summary>
    public static bool IsId(string? id) => id is not null &&
        Regex.IsMatch(id, "^[a-f0-9]{32}$", RegexOptions.CultureInvariant);

    public static void ValidateFiles(IReadOnlyList<ClipboardFile> files)
    {
        // Allows 1 to 256 entries; an empty list throws as well.
        if (files.Count is > 256 or 0)
            throw new InvalidDataException("بین یک تا ۲۵۶ فایل را انتخاب کنید.");
        // Each name must pass IsSafeName, each size must be non-negative and each path non-empty.
        // Names must also be unique ignoring case, so "a.txt" and "A.TXT" together are rejected.
        if (files.Any(f => !MeshCentralFileSession.IsSafeName(f.Name) || f.Size < 0 || string.IsNullOrEmpty(f.Path))
            || files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
            throw new InvalidDataException("نام یا اندازهٔ فایل\u200Cهای کلیپ\u200Cبورد معتبر نیست؛ نام فایل\u200Cها باید متفاوت باشد.");
    }
}


/// <summary>File-based clipboard mailbox: the viewer writes a randomly named request file and
/// the agent answers through a response file that is moved into place atomically.</summary>
public sealed class ScreenClipboardMailbox : IDisposable
{
    public const string FolderName = "TalrodexClipboard";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly Func<ScreenClipboardRequest, CancellationToken, Task<ScreenClipboardData>> _handle;
    private readonly Task _worker;
    private readonly Task _sessionWorker;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Both lanes start at once, so the handler can be called concurrently, once from each lane.
    /// </summary>
    public ScreenClipboardMailbox(string agentDirectory, Func<ScreenClipboardRequest, CancellationToken, Task<ScreenClipboardData>> handle)
    {
        _root = Path.Combine(agentDirectory, FolderName);
        Directory.CreateDirectory(_root);
        _handle = handle;
        _worker = Task.Run(() => RunAsync(false));
        _sessionWorker = Task.Run(() => RunAsync(true));
    }

    private async Task RunAsync(bool sessionLane)
    {
        // MinValue makes the first pass prune at once.
        var nextPrune = DateTime.MinValue;
        // A request whose response could not be committed remains claimed until the viewer
        // removes it.
        var completed = new Dictionary<string, ScreenClipboardData>(StringComparer.Ordinal);
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Only the non-session lane prunes, at most every 10 seconds. It deletes
                    // responses last written more than two minutes ago.
                    if (!sessionLane && DateTime.UtcNow >= nextPrune)
                    {
                        foreach (var path in Directory.EnumerateFiles(_root, "*.response.json"))
                        {
                            var name = Path.GetFileName(path);
                            // Strips the 14-character ".response.json" suffix to leave the id.
                            if (!ScreenClipboardRules.IsId(name[..^14])) continue;
                            if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-2))
                            {
                                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                            }
                        }
                        nextPrune = DateTime.UtcNow.AddSeconds(10);
                    }

                    // Drops cached results whose request file is gone, meaning the viewer removed
                    // it.
                    foreach (var abandoned in completed.Keys.Where(id => !File.Exists(Path.Combine(_root, id + ".request.json"))).ToArray())
                        completed.Remove(abandoned);

                    foreach (var path in Directory.EnumerateFiles(_root, "*.request.json"))
                    {
                        _stop.Token.ThrowIfCancellationRequested();
                        var name = Path.GetFileName(path);
                        // Strips the 13-character ".request.json" suffix.
                        var id = name[..^13];
                        if (!ScreenClipboardRules.IsId(id)) continue;
                        var response = Path.Combine(_root, id + ".response.json");
                        // A response already exists, so the request was answered. Only the
                        // leftover request file and any cached result are removed.
                        if (File.Exists(response))
                        {
                            try { File.Delete(path); completed.Remove(id); }
                            catch (IOException) { } catch (UnauthorizedAccessException) { }
                            continue;
                        }
                        ScreenClipboardData data;
                        if (!completed.TryGetValue(id, out data!))
                        {
                            // At most 256 uncommitted results are cached per lane. Further new
                            // requests wait for a later poll.
                            if (completed.Count >= 256) continue;

                            // Do not let one locked/corrupt request pin the lane and starve every other
                            // request; only this request is deferred or rejected.
                            var ownsRequest = false;
                            try
                            {
                                // Sharing write and delete lets the viewer still write or remove
                                // the file while it is being read. Files over 1 MiB are rejected.
                                using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
                                if (input.Length > 1048576) throw new InvalidDataException();
                                using var reader = new StreamReader(input);
                                var request = JsonSerializer.Deserialize<ScreenClipboardRequest>(
                                    await reader.ReadToEndAsync(_stop.Token), Json)
                                    ?? throw new InvalidDataException();
                                var sessionRequest = request.Operation is "session-open" or "session-status" or "session-close" or "chat-open" or "chat-send";
                                // Both lanes open every request. The lane that does not own the
                                // operation skips it without caching anything.
                                if (sessionRequest != sessionLane) continue;
                                ownsRequest = true;
                                // The id inside the JSON must match the file name. Expires is in
                                // Unix milliseconds and must lie between now and two minutes
                                // ahead. With now at 1,000,000, a value of 1,130,000 is rejected.
                                if (request.Id != id || request.Expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                                    || request.Expires > DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeMilliseconds())
                                    throw new InvalidDataException();
                                data = await _handle(request, _stop.Token);
                            }
                            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { throw; }
                            catch (IOException) when (!ownsRequest) { continue; }
                            catch (UnauthorizedAccessException) when (!ownsRequest) { continue; }
                            catch (Exception ex)
                            {
                                // A request that failed before ownership was known, such as
                                // unparsable JSON, is answered only by the non-session lane. This
                                // keeps the two lanes from answering it twice.
                                if (sessionLane && !ownsRequest) continue;
                                data = new ScreenClipboardData(Error: ex is InvalidDataException
                                    ? "درخواست کلیپ\u200Cبورد معتبر نیست." : ex.Message);
                            }
                            // Cached, so that if writing fails, the same result is written on a
                            // later poll instead of running the handler again.
                            completed[id] = data;
                        }
                        try
                        {
                            // The viewer never sees a half-written response: the move happens only
                            // after the full write. The request is deleted only after the move.
                            var temporary = response + ".partial";
                            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(data, Json), _stop.Token);
                            File.Move(temporary, response, overwrite: true);
                            File.Delete(path);
                            completed.Remove(id);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Polls every 80 ms. Cancellation during the delay ends the loop through the outer
                // catch.
                await Task.Delay(80, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }
    /// <summary>
    /// Only signals cancellation. Each lane stops at its next cancellation check or delay.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}

/// <summary>Builds and parses nine-digit session codes and the agent names derived from them.</summary>
public static partial class SessionCode
{
    public const string DefaultPrefix = "TALRODEX-";

    /// <summary>
    /// Yields 0 to 999,999,999, padded to nine digits, so 42 becomes "000000042".
    /// </summary>
    public static string Generate() => RandomNumberGenerator.GetInt32(1_000_000_000)
        .ToString("D9", CultureInfo.InvariantCulture);

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Removes every non-digit, so "123-456 789" becomes "123456789".
        return NonDigitRegex().Replace(value, string.Empty);
    }

    public static bool IsValid(string? value) => Normalize(value).Length == 9;

    public static string Format(string? value)
    {
        var code = Normalize(value);
        // Nine digits are grouped as "123-456-789". Any other input, including null, is returned
        // unchanged.
        return code.Length == 9 ? $"{code[..3]}-{code.Substring(3, 3)}-{code[6..]}" : value!;
    }

    public static string ToAgentName(string? value, string? prefix = null)
    {
        var code = Normalize(value);
        if (code.Length != 9)
            throw new ArgumentException("Session code must contain exactly 9 digits.", nameof(value));

        // Digits are normalized first, so "123-456-789" gives the default prefix followed by
        // "123456789".
        return (prefix ?? DefaultPrefix) + code;
    }

    public static IReadOnlyList<string> ExtractFrom(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<string>();
        // Finds three groups of three digits, each gap allowing one optional space or hyphen, with
        // no digit touching either end. "call 123 456-789" yields "123456789", while a ten-digit
        // run yields nothing. Duplicates are removed and first-appearance order is kept.
        return SupportCodeRegex().Matches(value)
            .Select(match => match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public static string? FromAgentName(string? name, string? prefix = null)
    {
        prefix ??= DefaultPrefix;
        // An explicitly empty or whitespace prefix returns null. The prefix is compared ignoring
        // case.
        if (string.IsNullOrWhiteSpace(prefix) || name is null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var code = name[prefix.Length..];
        // The remainder must be exactly nine ASCII digits, so a prefix followed by "12345678" or
        // "12345678a" returns null.
        return code.Length == 9 && code.All(char.IsAsciiDigit)
            ? code
            : null;
    }

    [GeneratedRegex("[^0-9]", RegexOptions.CultureInvariant)]
    private static partial Regex NonDigitRegex();

    /// <summary>
    /// The lookarounds stop a match inside a longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])([0-9]{3})[\s-]?([0-9]{3})[\s-]?([0-9]{3})(?![0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex SupportCodeRegex();

}
