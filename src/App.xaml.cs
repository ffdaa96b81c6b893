using System.IO;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows;

namespace ImageCombine;

public partial class App : WpfApplication
{
    // The chosen theme is kept as the tag of its ThemeBox item in one small text file.
    private static readonly string ThemePreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageCombine", "theme.txt");

    /// <summary>
    /// "System", "Light" or "Dark": the tag of the applied ThemeBox item.
    /// </summary>
    public string ThemePreference => ThemeMode.Value;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Applied before base.OnStartup opens the StartupUri window, so it draws in the saved theme.
        string saved;
        try { saved = File.ReadAllText(ThemePreferencePath).Trim(); }
        catch (Exception) { saved = "System"; }
        ApplyTheme(saved);
        base.OnStartup(e);
    }

    public void SetThemePreference(string preference)
    {
        ApplyTheme(preference);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThemePreferencePath)!);
            File.WriteAllText(ThemePreferencePath, ThemePreference);
        }
        catch (Exception ex) { WpfMessageBox.Show(ex.Message, "表示設定を保存できませんでした", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Switches every window to the Fluent theme in the given mode at once; any value other than
    /// Light or Dark follows the system.
    /// </summary>
    private void ApplyTheme(string preference)
        => ThemeMode = preference switch { "Light" => ThemeMode.Light, "Dark" => ThemeMode.Dark, _ => ThemeMode.System };
}
