using System.Windows;

namespace ElbeLor.Theme;

/// <summary>Names the font of the theme's window style and its licence.</summary>
public static class FontLicense
{
    public static void Show(Window owner) => MessageBox.Show(owner,
        $"قلم برنامه: {ThemeManager.FontFamilyName}\n" +
        "قلم Vazirmatn، اگر روی سیستم نصب باشد، به کار می‌رود و تحت مجوز SIL Open Font License 1.1 منتشر شده است؛ " +
        "در غیر این صورت Tahoma نمایش داده می‌شود. فایل قلم همراه برنامه نیست.",
        "مجوز قلم", MessageBoxButton.OK, MessageBoxImage.Information);
}
