// Замена ModPlusAPI (платформа ModPlus): файловые помощники.
namespace ModPlusAPI.IO
{
    using System.Diagnostics;

    public static class FileSystemHelper
    {
        /// <summary>Открыть проводник с выделенным файлом</summary>
        public static void OpenExplorerAndSelectFile(string fileName)
        {
            Process.Start("explorer.exe", $"/select,\"{fileName}\"");
        }
    }
}
