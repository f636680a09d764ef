// Замена помощника GongSolutions платформы ModPlus: потомки элемента в визуальном дереве.
namespace ModPlus.GongSolutions.Wpf.DragDrop.Utilities
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public static class VisualTreeExtensions
    {
        /// <summary>Все потомки указанного типа в визуальном дереве</summary>
        public static IEnumerable<T> GetVisualDescendents<T>(this DependencyObject d)
            where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is T t)
                    yield return t;
                foreach (var descendent in child.GetVisualDescendents<T>())
                    yield return descendent;
            }
        }
    }
}
