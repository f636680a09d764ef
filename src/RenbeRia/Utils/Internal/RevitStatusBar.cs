namespace RenbeRia.Utils.Internal
{
    using System;
    using System.Runtime.InteropServices;
    using Autodesk.Windows;

    /// <summary>
    /// Строка состояния главного окна Revit
    /// </summary>
    internal class RevitStatusBar
    {
        private readonly IntPtr _statusBar;

        private RevitStatusBar(IntPtr statusBar)
        {
            _statusBar = statusBar;
        }

        /// <summary>
        /// Найти строку состояния в главном окне Revit
        /// </summary>
        public static RevitStatusBar Create()
        {
            var mainWindow = ComponentManager.ApplicationWindow;
            return new RevitStatusBar(mainWindow == IntPtr.Zero
                ? IntPtr.Zero
                : FindWindowEx(mainWindow, IntPtr.Zero, "msctls_statusbar32", string.Empty));
        }

        /// <summary>
        /// Записать текст в строку состояния; без строки состояния ничего не делает
        /// </summary>
        /// <param name="text">Текст</param>
        public void Set(string text)
        {
            if (_statusBar != IntPtr.Zero)
                SetWindowText(_statusBar, text);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string text);
    }
}
