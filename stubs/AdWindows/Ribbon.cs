// Заглушка AdWindows.dll (лента Autodesk, часть Revit): простая модель ленты в памяти,
// только члены, которые вызывает надстройка.
namespace Autodesk.Windows
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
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

    public class RibbonControl : Control
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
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

        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
    }
}
