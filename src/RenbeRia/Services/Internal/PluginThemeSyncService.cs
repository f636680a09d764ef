/*
 * Keeps the plugin style in step with Revit's light or dark UI theme by remembering one preferred
 * theme name for each Revit mode in the Revit section of the user config. SyncWithRevitTheme is
 * the main path. It stores the current style as the user's choice for that style's own darkness,
 * resolves the theme remembered for the new Revit mode with fallbacks, and applies it through
 * Variables.PluginStyle and ModPlus.InvokeThemeChanged. Nothing happens when following is switched
 * off.
 */
namespace RenbeRia.Services.Internal
{
    using System.Linq;
    using ModPlusAPI;
    using ModPlusStyle;

    /// <summary>
    /// Synchronize plugin UI theme with Revit UI theme
    /// </summary>
    internal static class PluginThemeSyncService
    {
        private const string ConfigSection = "Revit";
        private const string FollowRevitThemeKey = "FollowRevitTheme";
        private const string ThemeForLightRevitThemeKey = "PluginStyleForLightRevitTheme";
        private const string ThemeForDarkRevitThemeKey = "PluginStyleForDarkRevitTheme";
        private const string DefaultLightThemeName = "LightBlue";
        private const string DefaultDarkThemeName = "AutodeskDark";

        public static bool IsSupportedByRevitVersion => true;

        public static bool FollowRevitTheme
        {
            // Missing or unparsable values count as true; only a stored value that parses to false
            // turns following off. For example, "False" gives false and an empty string gives
            // true.
            get => !bool.TryParse(UserConfigFile.GetValue(ConfigSection, FollowRevitThemeKey), out bool val) || val;
            set => UserConfigFile.SetValue(ConfigSection, FollowRevitThemeKey, value.ToString(), true);
        }

        /// <summary>
        /// The key comes from the theme's own IsDark, so a dark theme is remembered for the dark
        /// Revit mode; null or blank-named themes are ignored.
        /// </summary>
        public static void RememberUserChoice(Theme theme)
        {
            if (theme == null || string.IsNullOrWhiteSpace(theme.Name))
                return;

            UserConfigFile.SetValue(
                ConfigSection,
                theme.IsDark ? ThemeForDarkRevitThemeKey : ThemeForLightRevitThemeKey,
                theme.Name,
                true);
        }

        /// <summary>
        /// Unlike RememberUserChoice, the key follows the given Revit mode, not the current style's
        /// darkness; nothing is stored if the current style name matches no theme.
        /// </summary>
        public static void KeepCurrentThemeForRevitTheme(bool isRevitDarkTheme)
        {
            var currentTheme = FindTheme(Variables.PluginStyle);
            if (currentTheme == null)
                return;

            UserConfigFile.SetValue(
                ConfigSection,
                isRevitDarkTheme ? ThemeForDarkRevitThemeKey : ThemeForLightRevitThemeKey,
                currentTheme.Name,
                true);
        }

        /// <summary>
        /// Returns null when following is off, when no theme resolves, or when the resolved theme
        /// is already the current style, so callers act only on real changes.
        /// </summary>
        public static Theme GetThemeToApply(bool isRevitDarkTheme)
        {
            if (!FollowRevitTheme)
                return null;

            var theme = GetThemeForRevitTheme(isRevitDarkTheme);
            return theme?.Name == Variables.PluginStyle ? null : theme;
        }

        /// <summary>
        /// Guarded again here so that direct callers also skip a no-op change and the extra
        /// theme-changed event.
        /// </summary>
        public static void ApplyTheme(Theme theme)
        {
            if (theme == null || theme.Name == Variables.PluginStyle)
                return;

            Variables.PluginStyle = theme.Name;
            ModPlus.InvokeThemeChanged();
        }

        /// <summary>
        /// Returns true only when a different style was applied. For example, with LightBlue
        /// current and Revit turning dark, LightBlue is remembered under the light key and the dark
        /// key is read. If that key names no theme, AutodeskDark is used, or else the first dark
        /// theme; it is applied and true is returned.
        /// </summary>
        public static bool SyncWithRevitTheme(bool isRevitDarkTheme)
        {
            if (!FollowRevitTheme)
                return false;

            RememberUserChoice(FindTheme(Variables.PluginStyle));

            var theme = GetThemeToApply(isRevitDarkTheme);
            if (theme == null)
                return false;

            ApplyTheme(theme);
            return true;
        }

        private static Theme GetThemeForRevitTheme(bool isRevitDarkTheme)
        {
            var themeName = UserConfigFile.GetValue(
                ConfigSection,
                isRevitDarkTheme ? ThemeForDarkRevitThemeKey : ThemeForLightRevitThemeKey);

            // Fallback order is the remembered name, then the default name for that mode, then the
            // first theme with a matching IsDark; the result is null if none exists.
            return FindTheme(themeName) ?? FindDefaultTheme(isRevitDarkTheme);
        }

        private static Theme FindDefaultTheme(bool isDark)
        {
            return FindTheme(isDark ? DefaultDarkThemeName : DefaultLightThemeName)
                   ?? ThemeManager.Themes.FirstOrDefault(t => t.IsDark == isDark);
        }

        private static Theme FindTheme(string themeName)
        {
            // Uses an exact, case-sensitive name match; blank names give null without searching.
            return string.IsNullOrWhiteSpace(themeName)
                ? null
                : ThemeManager.Themes.FirstOrDefault(t => t.Name == themeName);
        }
    }
}
