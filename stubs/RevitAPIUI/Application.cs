// Заглушка Revit API (RevitAPIUI.dll): приложение Revit с интерфейсом. Хост (пример, тесты) вызывает
// RaiseIdling, чтобы выполнить то, что Revit делает в простое: событие Idling и внешние события.
namespace Autodesk.Revit.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Events;

    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        private UIDocument _activeUIDocument;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Активный документ; задает хост</summary>
        public UIDocument ActiveUIDocument
        {
            get => _activeUIDocument;
            set
            {
                _activeUIDocument = value;
                if (value != null)
                    value.SelectionChanged += d => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(d.Document, d.Selection.GetElementIds()));
            }
        }

        /// <summary>Активирован вид документа (только для хоста-заглушки)</summary>
        public void RaiseViewActivated(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document));
        }

        /// <summary>Смена темы Revit (только для хоста-заглушки)</summary>
        public void RaiseThemeChanged(UITheme theme)
        {
            UIThemeManager.CurrentTheme = theme;
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs());
        }

        /// <summary>Последняя команда Revit, запущенная надстройкой (только для заглушки)</summary>
        public RevitCommandId PostedCommand { get; private set; }

        /// <summary>
        /// Only stores the id; Revit runs the posted command once the current API call returns
        /// control.
        /// </summary>
        public void PostCommand(RevitCommandId commandId) => PostedCommand = commandId;

        /// <summary>Простой Revit: событие Idling, затем ожидающие внешние события (только для хоста-заглушки)</summary>
        public void RaiseIdling()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            ExternalEvent.ExecutePending(this);
        }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public UIControlledApplication(UIApplication uiApplication)
        {
            UIApplication = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
        }

        /// <summary>Приложение, которое получат обработчики событий (только для хоста-заглушки)</summary>
        public UIApplication UIApplication { get; }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => UIApplication.Idling += value;
            remove => UIApplication.Idling -= value;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => UIApplication.ViewActivated += value;
            remove => UIApplication.ViewActivated -= value;
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add => UIApplication.ThemeChanged += value;
            remove => UIApplication.ThemeChanged -= value;
        }

        public void CreateRibbonTab(string tabName)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(t => t.Name == tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Вкладка {tabName} уже есть");
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = tabName, Name = tabName, Title = tabName });
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var tab = Autodesk.Windows.ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Name == tabName)
                      ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"Нет вкладки {tabName}");
            var panel = new RibbonPanel(tabName, panelName);
            tab.Panels.Add(panel.Panel);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.Where(p => p.TabName == tabName).ToList();
    }
}
