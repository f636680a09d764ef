// Замена ModPlusAPI (платформа ModPlus): выполнение действий с показом ошибки и открытие ссылок.
namespace ModPlusAPI
{
    using System;
    using System.Diagnostics;
    using ModPlusAPI.Windows;

    public static class SafeExecute
    {
        /// <summary>Выполнить действие; ошибка показывается в окне ошибок</summary>
        public static void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                ExceptionBox.Show(exception);
            }
        }
    }

    public static class PlatformUtils
    {
        /// <summary>Открыть ссылку или папку программой по умолчанию</summary>
        public static void OpenUrlInDefaultBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
