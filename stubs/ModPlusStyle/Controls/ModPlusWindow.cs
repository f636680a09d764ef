// Замена ModPlusStyle.dll (оформление окон ModPlus): окно, которое принимает тему ModPlus: последнюю при создании и каждую новую.
namespace ModPlusStyle.Controls
{
    using System.Windows;
    using System.Windows.Media;

    public class ModPlusWindow : Window
    {
        public ModPlusWindow()
        {
            if (ThemeManager.CurrentTheme != null)
                OnThemeChanged(null, ThemeManager.CurrentTheme);
            ThemeManager.ThemeChanged += OnThemeChanged;
            Closed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, Theme theme)
        {
            Dispatcher.Invoke(() =>
            {
                Background = (Brush)new BrushConverter().ConvertFromString(theme.Background);
                Foreground = (Brush)new BrushConverter().ConvertFromString(theme.Foreground);
            });
        }
    }
}
