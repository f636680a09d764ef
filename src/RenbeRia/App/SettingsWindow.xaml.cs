/*
 * Code-behind for the settings window: builds the XAML content, sets a localized title and
 * attaches the language provider to its resources.
 */
namespace RenbeRia.App;

/// <summary>
/// Окно настроек надстройки
/// </summary>
internal partial class SettingsWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
        Title = ModPlusAPI.Language.GetCommonItem("settings");
        ModPlusAPI.Language.SetLanguageProviderForResourceDictionary(Resources);
    }
}
