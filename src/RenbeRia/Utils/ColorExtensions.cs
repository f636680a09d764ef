namespace RenbeRia.Utils;

/// <summary>
/// Преобразование цветов WPF и Revit
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// Цвет Revit из цвета WPF
    /// </summary>
    public static Autodesk.Revit.DB.Color ToRevitColor(this System.Windows.Media.Color color) =>
        new Autodesk.Revit.DB.Color(color.R, color.G, color.B);

    /// <summary>
    /// Цвет WPF из цвета Revit
    /// </summary>
    public static System.Windows.Media.Color ToMediaColor(this Autodesk.Revit.DB.Color color) =>
        System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue);
}
