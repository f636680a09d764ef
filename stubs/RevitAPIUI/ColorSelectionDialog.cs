// Заглушка Revit API (RevitAPIUI.dll): окно выбора цвета Revit; здесь его заменяет стандартное окно выбора цвета Windows.
namespace Autodesk.Revit.UI
{
    using System.Windows.Forms;
    using Autodesk.Revit.DB;

    public enum ItemSelectionDialogResult
    {
        Canceled = 0,
        Confirmed = 1,
    }

    public class ColorSelectionDialog
    {
        public Color OriginalColor { get; set; } = new Color(0, 0, 0);

        public Color SelectedColor { get; private set; }

        public ItemSelectionDialogResult Show()
        {
            using var dialog = new ColorDialog { Color = System.Drawing.Color.FromArgb(OriginalColor.Red, OriginalColor.Green, OriginalColor.Blue) };
            if (dialog.ShowDialog() != DialogResult.OK)
                return ItemSelectionDialogResult.Canceled;
            SelectedColor = new Color(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            return ItemSelectionDialogResult.Confirmed;
        }
    }
}
