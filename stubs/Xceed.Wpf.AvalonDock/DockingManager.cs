// Заглушка Xceed.Wpf.AvalonDock.dll (док-интерфейс Revit): простые элементы WPF, только члены,
// которые вызывает надстройка. Раскладку документов в Revit строит сам Revit.
namespace Xceed.Wpf.AvalonDock
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>Менеджер док-панелей: стиль панелей документов</summary>
    public class DockingManager : Control
    {
        public Style DocumentPaneControlStyle { get; set; }
    }
}

namespace Xceed.Wpf.AvalonDock.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>Панель с вкладками документов</summary>
    public class LayoutDocumentPaneControl : TabControl
    {
    }

    /// <summary>Панель заголовков вкладок документов: в один ряд слева направо</summary>
    public class DocumentPaneTabPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
                width += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }

            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double x = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
                x += child.DesiredSize.Width;
            }

            return finalSize;
        }
    }
}
