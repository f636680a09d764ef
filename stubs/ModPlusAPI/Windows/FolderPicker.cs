// Замена ModPlusAPI (платформа ModPlus): выбор папки (диалог Windows).
namespace ModPlusAPI.Windows
{
    using System.Windows;
    using System.Windows.Forms;

    public class FolderPicker
    {
        /// <summary>Папка, открытая в диалоге</summary>
        public string InputPath { get; set; }

        public string Title { get; set; }

        /// <summary>Выбранная папка</summary>
        public string ResultPath { get; private set; }

        public bool? ShowDialog(Window owner, bool throwOnError)
        {
            using var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InputPath };
            if (dialog.ShowDialog() != DialogResult.OK)
                return false;
            ResultPath = dialog.SelectedPath;
            return true;
        }
    }
}
