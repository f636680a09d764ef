// Заглушка Xceed.Wpf.AvalonDock.dll (док-интерфейс Revit): поиск в визуальном дереве.
namespace Xceed.Wpf.AvalonDock.Controls
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public static class Extentions
    {
        /// <summary>Все потомки указанного типа в визуальном дереве</summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj == null)
                yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t)
                    yield return t;
                foreach (var childOfChild in FindVisualChildren<T>(child))
                    yield return childOfChild;
            }
        }
    }
}
