/*
 * Turns a remote entry's numeric type code into a kind label and size text.
 */
namespace ElbeLor.Core;

/// <summary>آیتم فهرست فایل راه دور.</summary>
public sealed record RemoteFile(string Name, int Type, long Size)
{
    public bool IsDirectory => Type is 1 or 2;
    public string Kind => Type switch { 1 => "درایو", _ when IsDirectory => "پوشه", _ => "فایل" };
    /// <summary>
    /// For example, 1536 shows as 1.5 KB and 2097152 as 2.0 MB, while type 1 or 2 shows a dash.
    /// </summary>
    public string DisplaySize => IsDirectory ? "—" : Size >= 1024 ? Size >= 1048576 ? $"{Size / 1048576.0:N1} MB" : $"{Size / 1024.0:N1} KB" : $"{Size:N0} B";
}
