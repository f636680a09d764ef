// Заглушка AdWindows.dll (лента Autodesk, часть Revit): простая модель ленты в памяти,
// только члены, которые вызывает надстройка. Значения типов WPF хранятся как object, чтобы модель
// загружалась и без WPF (тесты под Mono).
namespace Autodesk.Windows
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Ribbon and ApplicationWindow have public setters so a host can supply them, whereas
    /// AdWindows exposes them read-only and Revit fills them. ApplicationWindow stays IntPtr.Zero
    /// until a host sets it.
    /// </summary>
    public static class ComponentManager
    {
        /// <summary>Лента Revit</summary>
        public static RibbonControl Ribbon { get; set; } = new RibbonControl();

        /// <summary>Дескриптор главного окна Revit</summary>
        public static IntPtr ApplicationWindow { get; set; }

        /// <summary>
        /// Nothing in this stub raises ItemInitialized, while AdWindows raises it as ribbon items
        /// are initialized, so handlers attached here never run.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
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
        private bool _isActive;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public string AutomationName { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value)
                    return;
                _isActive = value;
                (value ? Activated : Deactivated)?.Invoke(this, EventArgs.Empty);
            }
        }

        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();

        public event EventHandler Activated;

        public event EventHandler Deactivated;

        /// <summary>Найти элемент по идентификатору во всех панелях вкладки</summary>
        public RibbonItem FindItem(string id, bool searchInSubItems)
        {
            return Panels.SelectMany(p => p.Source.Items).SelectMany(i => searchInSubItems ? i.WithSubItems() : new[] { i })
                .FirstOrDefault(i => i.Id == id);
        }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; } = new RibbonPanelSource();

        public bool IsVisible { get; set; } = true;

        public bool IsEnabled { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; }

        public string Title { get; set; }

        public string AutomationName { get; set; }

        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItemCollection : ObservableCollection<RibbonItem>
    {
    }

    public enum RibbonItemSize
    {
        Standard,
        Large,
    }

    public class RibbonItem
    {
        private object _image;
        private object _largeImage;

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; }

        public string Text { get; set; }

        public string Description { get; set; }

        public string AutomationName { get; set; }

        public object ToolTip { get; set; }

        public bool ShowText { get; set; } = true;

        public bool ShowImage { get; set; } = true;

        public bool IsVisible { get; set; } = true;

        public bool IsEnabled { get; set; } = true;

        public RibbonItemSize Size { get; set; }

        public double Width { get; set; }

        public double MinWidth { get; set; }

        public ImageSource Image
        {
            get => (ImageSource)_image;
            set => _image = value;
        }

        public ImageSource LargeImage
        {
            get => (ImageSource)_largeImage;
            set => _largeImage = value;
        }

        /// <summary>Элемент и все вложенные в него</summary>
        internal virtual System.Collections.Generic.IEnumerable<RibbonItem> WithSubItems()
        {
            yield return this;
        }

        internal void CopyItemFrom(RibbonItem source)
        {
            Id = source.Id;
            Name = source.Name;
            Text = source.Text;
            Description = source.Description;
            ToolTip = source.ToolTip;
            _image = source._image;
            _largeImage = source._largeImage;
            ShowText = source.ShowText;
            Size = source.Size;
        }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        private object _orientation;

        public Orientation Orientation
        {
            get => _orientation is Orientation orientation ? orientation : Orientation.Horizontal;
            set => _orientation = value;
        }

        public object Clone()
        {
            var clone = (RibbonButton)MemberwiseClone();
            return clone;
        }

        public void CopyFrom(RibbonItem source)
        {
            CopyItemFrom(source);
            if (source is RibbonCommandItem command)
                CommandHandler = command.CommandHandler;
        }
    }

    public class RibbonMenuItem : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonListButton : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        public RibbonItem Current { get; set; }

        internal override System.Collections.Generic.IEnumerable<RibbonItem> WithSubItems() =>
            new[] { this }.Concat(Items.SelectMany(i => i.WithSubItems()));
    }

    public class RibbonSplitButton : RibbonListButton
    {
        public RibbonImageSize ListImageSize { get; set; }

        public RibbonSplitButtonListStyle ListStyle { get; set; }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        internal override System.Collections.Generic.IEnumerable<RibbonItem> WithSubItems() =>
            new[] { this }.Concat(Items.SelectMany(i => i.WithSubItems()));
    }

    public class RibbonFoldPanel : RibbonRowPanel
    {
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public class RibbonCombo : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        public object Current { get; set; }
    }

    public enum RibbonTextBoxImageLocation
    {
        InsideLeft,
        InsideRight,
    }

    public class RibbonTextBox : RibbonCommandItem
    {
        public string TextValue { get; set; }

        public string Prompt { get; set; }

        public bool IsEmptyTextValid { get; set; }

        public bool SelectTextOnFocus { get; set; }

        public RibbonTextBoxImageLocation ImageLocation { get; set; }

        public bool ShowImageAsButton { get; set; }

        public bool InvokesCommand { get; set; }

        public bool AcceptTextOnLostFocus { get; set; }
    }

    public class RibbonToolTipBase
    {
        public object Content { get; set; }
    }

    public class RibbonToolTip : RibbonToolTipBase
    {
        public string Title { get; set; }

        public bool IsHelpEnabled { get; set; }
    }

    public enum RibbonImageSize
    {
        Standard,
        Large,
    }

    public enum RibbonSplitButtonListStyle
    {
        Icon,
        List,
        Descriptive,
    }
}
