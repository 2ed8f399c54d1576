/*
 * Validates a support request made of a code, an optional phone and an optional description, and
 * converts it to and from a prefixed JSON text message. The constructor normalizes each field and
 * throws ArgumentException on invalid input. ToHelpMessage serializes with an encoder that escapes
 * digits and characters outside Basic Latin. TryParse accepts only the exact prefix, three string
 * fields and a nine-digit code, then hands the values to the constructor.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ElbeLor.Core;

/// <summary>
/// درخواست کمک همراه با کد پشتیبانی، شماره تماس و شرح مشکل.
/// </summary>
public sealed record SupportRequestDetails
{
    private const string Prefix = "PDeskRequest/1:";
    public const int MaxPhoneLength = 32;
    public const int MaxDescriptionLength = 800;
    private static readonly JsonSerializerOptions HelpJsonOptions = CreateHelpJsonOptions();

    public string Code { get; }
    public string Phone { get; }
    public string Description { get; }
    /// <summary>
    /// The check uses the values after normalization, so a whitespace-only description counts as
    /// empty.
    /// </summary>
    public bool HasDetails => Phone.Length > 0 || Description.Length > 0;

    public SupportRequestDetails(string code, string? phone, string? description)
    {
        if (!SessionCode.IsValid(code)) throw new ArgumentException("کد پشتیبانی معتبر نیست.", nameof(code));
        Code = SessionCode.Normalize(code);
        Phone = NormalizePhone(phone ?? "");
        // CRLF and lone CR become LF before trimming, so each line break counts as one character
        // toward the 800 limit.
        Description = (description ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Allowed characters are ASCII digits, space, parentheses, plus, minus and dot, checked
        // after Persian and Arabic-Indic digits are converted, so "+98 (21) 555" passes.
        if (Phone.Length > MaxPhoneLength || Phone.Any(c => !char.IsAsciiDigit(c)
            && c is not (' ' or '(' or ')' or '+' or '-' or '.')))
            throw new ArgumentException("شماره تماس را با رقم، فاصله و علامت‌های + یا - وارد کنید.", nameof(phone));
        // A phone made only of punctuation, such as "--", is rejected, while an empty phone is
        // allowed.
        if (Phone.Length > 0 && !Phone.Any(char.IsAsciiDigit))
            throw new ArgumentException("شماره تماس باید شامل رقم باشد؛ می‌توانید آن را خالی بگذارید.", nameof(phone));
        if (Description.Length > MaxDescriptionLength)
            throw new ArgumentException($"شرح درخواست حداکثر {MaxDescriptionLength} نویسه است.", nameof(description));
    }

    public string ToHelpMessage() =>
        Prefix + JsonSerializer.Serialize(new { code = Code, phone = Phone, text = Description }, HelpJsonOptions);

    // نویسه‌های غیرلاتین و همچنین رقم‌ها در پیام کمکی به صورت \uXXXX نوشته می‌شوند.
    private static JsonSerializerOptions CreateHelpJsonOptions()
    {
        var digitsAndBasicLatin = new TextEncoderSettings(UnicodeRanges.BasicLatin);
        digitsAndBasicLatin.ForbidCharacters("0123456789".ToCharArray());
        return new JsonSerializerOptions { Encoder = JavaScriptEncoder.Create(digitsAndBasicLatin) };
    }

    /// <summary>
    /// Matches any version after the slash, unlike TryParse, which requires exactly the "/1:"
    /// prefix.
    /// </summary>
    internal static bool IsPDeskMessage(string value) => value.StartsWith("PDeskRequest/", StringComparison.Ordinal);

    // فرمت‌های دیگر زیر PDeskRequest پذیرفته نمی‌شوند.
    public static bool TryParse(string? message, out SupportRequestDetails? details)
    {
        details = null;
        // Input longer than 8192 characters is refused before any JSON parsing.
        if (message is null || !message.StartsWith(Prefix, StringComparison.Ordinal) || message.Length > 8192) return false;
        try
        {
            using var doc = JsonDocument.Parse(message[Prefix.Length..]);
            var root = doc.RootElement;
            // All three properties must exist as JSON strings, an empty string included, and extra
            // properties are ignored.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out var codeValue) || codeValue.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("phone", out var phoneValue) || phoneValue.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("text", out var textValue) || textValue.ValueKind != JsonValueKind.String)
                return false;
            var code = codeValue.GetString()!;
            // "123456789" passes this check, while "12345 678" fails even if the constructor's
            // check would accept it.
            if (code.Length != 9 || !code.All(char.IsAsciiDigit)) return false;
            // Invalid phone or description values throw ArgumentException here, which the catch
            // below turns into false.
            details = new SupportRequestDetails(code, phoneValue.GetString(), textValue.GetString());
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits map to ASCII by offset, for
    /// example U+06F5 minus U+06F0 is 5, giving '5'.
    /// </summary>
    private static string NormalizePhone(string value) => new(value.Trim()
        .Select(c => c is >= '۰' and <= '۹' ? (char)('0' + c - '۰') :
            c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c)
        .ToArray());
}

public sealed record SupportMessage(long Id, string SessionId, string Sender, string Text, DateTime Utc);
public sealed record SupportPeer(string Id, string Name, DateTime StartedUtc, DateTime LastSeenUtc);
