using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ElbeLor.Theme;

/// <summary>
/// Light and dark themes: the brushes and the window style that the windows look up as resources.
/// The choice is saved per application under LocalApplicationData\ElbeLor.
/// </summary>
public static class ThemeManager
{
    /// <summary>Vazirmatn where the system has it, Tahoma otherwise; no font file is shipped.</summary>
    internal const string FontFamilyName = "Vazirmatn, Tahoma";
    private static string _application = "";
    private static bool _dark;

    private static string ChoicePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeLor", _application + ".theme");

    /// <summary>Applies the choice saved for the application; light when there is none or it can't be read.</summary>
    public static void Initialize(string application)
    {
        _application = application;
        try { _dark = File.Exists(ChoicePath) && File.ReadAllText(ChoicePath).Trim() == "dark"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _dark = false; }
        Apply();
    }

    /// <summary>Switches light and dark at once, then saves the choice; a failed save throws after the switch.</summary>
    public static void Toggle()
    {
        _dark = !_dark;
        Apply();
        Directory.CreateDirectory(Path.GetDirectoryName(ChoicePath)!);
        File.WriteAllText(ChoicePath, _dark ? "dark" : "light");
    }

    private static void Apply()
    {
        var resources = Application.Current.Resources;
        resources["MutedBrush"] = Brush(_dark ? "#98A2B3" : "#667085");
        resources["ChatOwnBrush"] = Brush(_dark ? "#1D3A5F" : "#DCEBFF");
        resources["ChatPeerBrush"] = Brush(_dark ? "#2E3340" : "#F2F4F7");
        var window = new Style(typeof(Window));
        window.Setters.Add(new Setter(Window.BackgroundProperty, Brush(_dark ? "#1A1D24" : "#FFFFFF")));
        window.Setters.Add(new Setter(Window.ForegroundProperty, Brush(_dark ? "#ECEFF3" : "#1D2433")));
        window.Setters.Add(new Setter(Window.FontFamilyProperty, new FontFamily(FontFamilyName)));
        window.Seal();
        resources[typeof(Window)] = window;
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
