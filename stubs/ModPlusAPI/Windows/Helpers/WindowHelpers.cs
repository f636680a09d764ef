// Замена ModPlusAPI (платформа ModPlus): оформление элементов управления по теме плагинов.
namespace ModPlusAPI.Windows.Helpers
{
    using System.Windows;
    using System.Windows.Media;
    using ModPlusStyle;

    public static class WindowHelpers
    {
        /// <summary>Кисти фона и текста текущей темы плагинов (ключи ModPlusBackgroundBrush и ModPlusForegroundBrush)</summary>
        public static void ChangeStyleForResourceDictionary(ResourceDictionary resources)
        {
            var theme = ThemeManager.Themes.Find(t => t.Name == Variables.PluginStyle) ?? ThemeManager.Themes[0];
            resources["ModPlusBackgroundBrush"] = new BrushConverter().ConvertFromString(theme.Background);
            resources["ModPlusForegroundBrush"] = new BrushConverter().ConvertFromString(theme.Foreground);
        }
    }
}
