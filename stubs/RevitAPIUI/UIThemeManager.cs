// Заглушка Revit API (RevitAPIUI.dll): тема интерфейса Revit.
namespace Autodesk.Revit.UI
{
    public enum UITheme
    {
        Light = 0,
        Dark = 1,
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}
