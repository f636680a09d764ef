// Заглушка Xceed.Wpf.AvalonDock.dll (док-интерфейс Revit): модель раскладки документов.
namespace Xceed.Wpf.AvalonDock.Layout
{
    using System.Collections.ObjectModel;

    public interface ILayoutContainer
    {
    }

    /// <summary>Содержимое вкладки</summary>
    public class LayoutContent
    {
        public object Content { get; set; }

        public object ToolTip { get; set; }

        public ILayoutContainer Parent { get; internal set; }
    }

    /// <summary>Вкладка документа</summary>
    public class LayoutDocument : LayoutContent
    {
    }

    /// <summary>Панель документов: ее вкладки по порядку</summary>
    public class LayoutDocumentPane : ILayoutContainer
    {
        public LayoutDocumentPane()
        {
            // Removed children keep their Parent in this stub, while AvalonDock resets it to null.
            Children.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (LayoutContent child in e.NewItems)
                        child.Parent = this;
                }
            };
        }

        public ObservableCollection<LayoutContent> Children { get; } = new ObservableCollection<LayoutContent>();

        public void MoveChild(int oldIndex, int newIndex) => Children.Move(oldIndex, newIndex);
    }
}
