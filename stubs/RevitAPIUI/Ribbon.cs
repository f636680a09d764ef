// Заглушка Revit API (RevitAPIUI.dll): лента Revit. Вкладки, панели и кнопки, которые создает надстройка,
// попадают в модель ленты AdWindows (ComponentManager.Ribbon), как в Revit.
namespace Autodesk.Revit.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using Autodesk.Windows;
    using AdRibbonPanel = Autodesk.Windows.RibbonPanel;
    using AdRibbonTab = Autodesk.Windows.RibbonTab;

    public enum ContextualHelpType
    {
        None,
        Url,
        ChmFile,
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        public ContextualHelpType HelpType { get; }

        public string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;

        public string Name { get; }

        public string Text { get; set; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }

        public ImageSource ToolTipImage { get; set; }

        internal ContextualHelp ContextualHelp { get; private set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text)
            : base(name) => Text = text;

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public string AvailabilityClassName { get; set; }
    }

    public class SplitButtonData : ButtonData
    {
        public SplitButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    public class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name)
            : base(name)
        {
        }
    }

    public class ComboBoxMemberData : ButtonData
    {
        public ComboBoxMemberData(string name, string text)
            : base(name, text)
        {
        }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data, Autodesk.Windows.RibbonItem item)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            Item = item;
        }

        public string Name { get; }

        public string ToolTip { get; set; }

        /// <summary>
        /// Visible and ToolTip changed after creation stay in this wrapper and never reach the
        /// AdWindows item, while in Revit they change the button on the ribbon.
        /// </summary>
        public bool Visible { get; set; } = true;

        /// <summary>Элемент ленты AdWindows</summary>
        internal Autodesk.Windows.RibbonItem Item { get; }

        /// <summary>
        /// Empty here, so help set on an existing item is dropped; in Revit it attaches F1 help to
        /// the item.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
        }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data, Autodesk.Windows.RibbonItem item)
            : base(data, item)
        {
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AvailabilityClassName { get; set; }
    }

    public class SplitButton : RibbonItem
    {
        internal SplitButton(SplitButtonData data, RibbonSplitButton item)
            : base(data, item)
        {
        }

        public PushButton AddPushButton(PushButtonData data)
        {
            var item = RibbonPanel.CreateButton(data);
            ((RibbonSplitButton)Item).Items.Add(item);
            return new PushButton(data, item);
        }
    }

    public class ComboBoxMember : RibbonItem
    {
        internal ComboBoxMember(ComboBoxMemberData data)
            : base(data, RibbonPanel.CreateButton(data))
        {
        }
    }

    public class ComboBoxCurrentChangedEventArgs : EventArgs
    {
        internal ComboBoxCurrentChangedEventArgs(ComboBoxMember oldValue, ComboBoxMember newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public ComboBoxMember OldValue { get; }

        public ComboBoxMember NewValue { get; }
    }

    public class ComboBox : RibbonItem
    {
        private readonly List<ComboBoxMember> _members = new List<ComboBoxMember>();
        private ComboBoxMember _current;

        internal ComboBox(ComboBoxData data, Autodesk.Windows.RibbonItem item)
            : base(data, item)
        {
        }

        public event EventHandler<ComboBoxCurrentChangedEventArgs> CurrentChanged;

        public ComboBoxMember Current
        {
            get => _current;
            set
            {
                var old = _current;
                _current = value;
                if (old != value)
                    CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(old, value));
            }
        }

        public ComboBoxMember AddItem(ComboBoxMemberData data)
        {
            var member = new ComboBoxMember(data);
            _members.Add(member);
            _current ??= member;
            return member;
        }

        public IList<ComboBoxMember> GetItems() => _members.ToList();
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tabName, string name)
        {
            Name = name;
            Title = name;
            Panel = new AdRibbonPanel { Source = new RibbonPanelSource { Id = $"CustomCtrl_%{tabName}%{name}", Name = name, Title = name } };
            TabName = tabName;
        }

        public string Name { get; set; }

        public string Title { get; set; }

        public bool Visible { get; set; } = true;

        internal string TabName { get; }

        /// <summary>Панель ленты AdWindows</summary>
        internal AdRibbonPanel Panel { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = Create(itemData);
            Panel.Source.Items.Add(item.Item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => AddStacked(item1, item2);

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => AddStacked(item1, item2, item3);

        /// <summary>
        /// ToolTipImage and contextual help from the data are not copied to the AdWindows button,
        /// though Revit shows them.
        /// </summary>
        internal static RibbonButton CreateButton(ButtonData data)
        {
            return new RibbonButton
            {
                Id = $"CustomCtrl_%CustomCtrl_%{data.Name}",
                Name = data.Text,
                Text = data.Text,
                Image = data.Image,
                LargeImage = data.LargeImage,
                ToolTip = data.ToolTip,
                Description = data.LongDescription,
            };
        }

        private IList<RibbonItem> AddStacked(params RibbonItemData[] data)
        {
            var row = new RibbonRowPanel();
            var items = data.Select(Create).ToList();
            foreach (var item in items)
            {
                if (row.Items.Count > 0)
                    row.Items.Add(new RibbonRowBreak());
                row.Items.Add(item.Item);
            }

            Panel.Source.Items.Add(row);
            return items;
        }

        private RibbonItem Create(RibbonItemData data)
        {
            // Only push, split and combo box data are handled; other kinds that Revit accepts,
            // such as PulldownButtonData or TextBoxData, throw here.
            RibbonItem item = data switch
            {
                PushButtonData push => new PushButton(push, CreateButton(push)),
                SplitButtonData split => new SplitButton(split, new RibbonSplitButton { Id = $"CustomCtrl_%CustomCtrl_%{split.Name}", Text = split.Text }),
                ComboBoxData combo => new ComboBox(combo, new UIFramework.RvtRibbonCombo { Id = $"CustomCtrl_%CustomCtrl_%{combo.Name}" }),
                _ => throw new ArgumentException(data.GetType().Name),
            };
            return item;
        }
    }
}
