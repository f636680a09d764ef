// Замена ModPlusStyle.dll (оформление окон ModPlus): темы, смена темы открытых окон и последняя тема для новых.
namespace ModPlusStyle
{
    using System;
    using System.Collections.Generic;

    /// <summary>Тема оформления окон ModPlus</summary>
    public class Theme
    {
        public Theme(string name, bool isDark, string background, string foreground)
        {
            Name = name;
            IsDark = isDark;
            Background = background;
            Foreground = foreground;
        }

        public string Name { get; }

        public bool IsDark { get; }

        /// <summary>Цвет фона окна (#RRGGBB)</summary>
        public string Background { get; }

        /// <summary>Цвет текста окна (#RRGGBB)</summary>
        public string Foreground { get; }
    }

    public static class ThemeManager
    {
        public static List<Theme> Themes { get; } = new List<Theme>
        {
            new Theme("LightBlue", false, "#FFFFFF", "#000000"),
            new Theme("LightGray", false, "#F0F0F0", "#000000"),
            new Theme("DarkBlue", true, "#2D2D30", "#FFFFFF"),
            new Theme("AutodeskDark", true, "#3B4453", "#FFFFFF"),
        };

        /// <summary>Тема, на которую сменили последней (null, пока ее не меняли)</summary>
        public static Theme CurrentTheme { get; private set; }

        /// <summary>Тема сменилась: открытые окна ModPlus принимают ее</summary>
        public static event EventHandler<Theme> ThemeChanged;

        /// <summary>Сменить тему открытых окон ModPlus</summary>
        public static void ChangeTheme(string themeName)
        {
            var theme = Themes.Find(t => t.Name == themeName);
            if (theme == null)
                return;
            CurrentTheme = theme;
            ThemeChanged?.Invoke(null, theme);
        }
    }
}
