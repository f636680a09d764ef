// Заглушка AdWindows.dll (лента Autodesk, часть Revit): простая модель ленты в памяти,
// только члены, которые вызывает надстройка.
namespace Autodesk.Windows
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Media;

    public static class ComponentManager
    {
        /// <summary>Лента Revit</summary>
        public static RibbonControl Ribbon { get; set; } = new RibbonControl();

        /// <summary>Дескриптор главного окна Revit</summary>
        public static IntPtr ApplicationWindow { get; set; }

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>Элемент ленты создан (вызывает хост)</summary>
        public static void RaiseItemInitialized(RibbonItem item) => ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) => Item = item;

        public RibbonItem Item { get; }
    }

    /// <summary>Лента: в заглушке не отрисовывается, поэтому размер не меняется и SizeChanged не возникает</summary>
    public class RibbonControl : DependencyObject
    {
        private Delegate _sizeChanged;

        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();

        public event SizeChangedEventHandler SizeChanged
        {
            add => _sizeChanged = Delegate.Combine(_sizeChanged, value);
            remove => _sizeChanged = Delegate.Remove(_sizeChanged, value);
        }
    }

    public class RibbonTab
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public bool IsVisible { get; set; } = true;

        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; } = new RibbonPanelSource();
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }

        // изображения хранятся как object, чтобы модель ленты загружалась и без WPF (тесты под Mono)
        private object _largeImage;

        public ImageSource LargeImage
        {
            get => (ImageSource)_largeImage;
            set => _largeImage = value;
        }
    }

    public class RibbonButton : RibbonItem
    {
    }
}
