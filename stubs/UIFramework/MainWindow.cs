// Заглушка UIFramework.dll (интерфейс Revit): поиск в дереве главного окна и окна документов MFC.
namespace UIFramework
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class MainWindow
    {
        /// <summary>Первый потомок указанного типа в визуальном дереве (поиск в ширину)</summary>
        public static T FindFirstChild<T>(Visual root)
            where T : DependencyObject
        {
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is T found)
                    return found;
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }

            return null;
        }
    }

    /// <summary>Окно документа MFC внутри вкладки</summary>
    public class MFCMDIChildFrameControl : ContentControl
    {
    }

    /// <summary>Хост окна документа MFC: указатель на документ</summary>
    public class MFCMDIFrameHost : ContentControl
    {
        public IntPtr document;
    }
}

namespace UIFramework
{
    using Autodesk.Windows;

    /// <summary>Выпадающий список ленты Revit</summary>
    public class RvtRibbonCombo : RibbonCombo
    {
    }

    /// <summary>Разделенная кнопка меню Revit</summary>
    public class RvtMenuSplitButton : RibbonSplitButton
    {
    }
}
