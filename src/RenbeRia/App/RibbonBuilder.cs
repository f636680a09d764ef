/*
 * Builds and maintains the plugin tab on the Revit ribbon. CreateRibbon runs once in a fixed
 * order: the main panel first, then one panel per menu group from ModPlus.MenuXElement (which also
 * fills PanelVisibilitySettings), then the combo box that shows one group of panels at a time,
 * then the tab activation handlers and the tab header icon. Later calls work on the live
 * Autodesk.Windows ribbon model and its WPF visual tree. They rebuild favorites panels, switch
 * panel visibility, mark a plugin's button with a timed adorner, run a search box whose popup
 * lists matching commands and posts them to Revit, and swap icons on theme change. All state lives
 * in static fields that these features share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using RenbeRia.App.Internal;
using RenbeRia.Models;
using RenbeRia.Models.Interfaces;
using RenbeRia.Models.Internal;
using RenbeRia.Utils.Internal;
using ModPlusAPI;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Services;
using ModPlusAPI.Windows;
using static ModPlusAPI.Statistic;
using Button = Autodesk.Windows.RibbonButton;
using ComboBox = Autodesk.Revit.UI.ComboBox;
using MessageBox = ModPlusAPI.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using RibbonButton = Autodesk.Windows.RibbonButton;
using RibbonItem = Autodesk.Windows.RibbonItem;
using RibbonPanel = Autodesk.Windows.RibbonPanel;
using RibbonTab = Autodesk.Windows.RibbonTab;
using RvtMenuSplitButton = UIFramework.RvtMenuSplitButton;
using RvtRibbonCombo = UIFramework.RvtRibbonCombo;
using TextBox = System.Windows.Controls.TextBox;

namespace RenbeRia.App
{
    /// <summary>
    /// Для построения ленты в Revit
    /// </summary>
    public static class RibbonBuilder
    {
        #region Конфигурация 
        /// <summary>
        /// Lifetime of one highlight, after which the timer started in HighlightButton removes the
        /// adorner.
        /// </summary>
        private const double HighlightDurationSeconds = 4.0;
        /// <summary>
        /// Color handed to every RibbonHighlightAdorner.
        /// </summary>
        private static readonly Color HighlightAccentColor = Colors.DarkOrange;

        // Переключатели видимости панелей
        private static readonly Dictionary<string, List<string>> PanelVisibilitySettings = new Dictionary<string, List<string>>();

        // Сопоставление плагина с именем переключателя вкладки
        private static Dictionary<string, string> _pluginToSwitchableMenuMap;

        // Текущая подсветка кнопки
        private static RibbonHighlightAdorner _currentHighlightAdorner;
        /// <summary>
        /// Kept next to the adorner so that RemoveCurrentHighlight removes it from the same layer
        /// it was added to.
        /// </summary>
        private static AdornerLayer _currentHighlightLayer;
        /// <summary>
        /// Non-null only while a highlight is showing. RemoveCurrentHighlight stops it and sets it
        /// back to null.
        /// </summary>
        private static DispatcherTimer _highlightTimer;

        /// <summary>
        /// Name of the tab this class builds. It is also the name of its main panel, which
        /// GetModPlusRibbonPanels, SetComboBoxWidth and RebuildMainPanel identify by this name.
        /// </summary>
        private const string TabName = "ModPlus";

        // Элементы интерфейса
        private const string LangItem = "RevitDlls";
        /// <summary>
        /// Combo box member name that shows only favorites panels, and a panel name that
        /// RebuildFavoritesPanel treats as favorites when removing panels.
        /// </summary>
        private const string Favorites = "Favorites";
        /// <summary>
        /// Id prefix of every generated favorites panel. Panels are numbered after it
        /// (ModPlusFavorite1, ModPlusFavorite2 and so on) and skipped wherever ordinary plugin
        /// panels are processed.
        /// </summary>
        private const string ModPlusFavoriteId = "ModPlusFavorite";
        /// <summary>
        /// Shared width of the combo box and the search box, so both line up in the main panel row.
        /// </summary>
        private const double MainPanelControlsWidth = 96;

        /// <summary>
        /// Set after the first "too many tabs" message, so that message is shown only once.
        /// </summary>
        private static bool _errMessageDisplayed;
        private static UIControlledApplication _application;
        /// <summary>
        /// The Revit API combo box whose Current member names the active panel group. It is null
        /// until CreateSwitchableMenu runs, and the tab activation handlers and
        /// SwitchChangeableMenuFor return early while it is null.
        /// </summary>
        private static ComboBox _changeableMenuComboBox;

        // Панели
        private static Autodesk.Revit.UI.RibbonPanel _helpPanel;

        // Вкладки
        private static RibbonTab _tab;

        // Активна первая вкладка плагинов
        private static bool _firstTimeTabActivated;

        // Сохраняю имя последнего выбранного переключателя панели.
        // Используется для восстановления выбранного состояния переключателя
        // при повторной активации вкладки.
        private static string _lastChangeableMenuItemSelected;

        /// <summary>
        /// Standard wParam values of a WM_SIZE message. RefreshRibbonLayout picks one depending on
        /// whether the main window is maximized.
        /// </summary>
        private const int SIZE_RESTORED = 0;
        private const int SIZE_MAXIMIZED = 2;
        private const uint WM_SIZE = 0x0005;
        /// <summary>
        /// Id of the RibbonTextBox that holds the search query.
        /// </summary>
        private const string PluginSearchTextBoxId = "ModPlusPluginSearch";
        /// <summary>
        /// Quiet time after the last keystroke before the search runs.
        /// </summary>
        private const int PluginSearchDebounceMilliseconds = 250;
        /// <summary>
        /// Delay of the timer that restores panel visibility when subscribing to Idling throws.
        /// </summary>
        private const int PluginSearchRestoreFallbackMilliseconds = 2000;

        /// <summary>
        /// Ribbon model of the search box. A new one is created each time RebuildMainPanel runs.
        /// </summary>
        private static RibbonTextBox _pluginSearchTextBox;
        /// <summary>
        /// The WPF TextBox that renders the search box. The class handlers find it by matching its
        /// DataContext to _pluginSearchTextBox.
        /// </summary>
        private static TextBox _pluginSearchWpfTextBox;
        private static DispatcherTimer _pluginSearchDebounceTimer;
        /// <summary>
        /// WPF class handlers apply to every TextBox and cannot be removed, so they are registered
        /// only once.
        /// </summary>
        private static bool _pluginSearchClassHandlerRegistered;
        private static Popup _pluginSearchPopup;
        private static PluginSearchPopupContent _pluginSearchPopupContent;
        /// <summary>
        /// Set while a restore is scheduled, so that repeated launches add only one Idling
        /// subscription or timer.
        /// </summary>
        private static bool _isPluginSearchPanelRestorePending;
        /// <summary>
        /// Set while this code writes PromptBanner, so the PropertyChanged handler ignores that
        /// change instead of queueing another write.
        /// </summary>
        private static bool _isApplyingPluginSearchPromptBanner;
        #endregion

        #region Вспомогательная подсветка

        /// <summary>
        /// Подсвечивает кнопку плагина на вкладке ModPlus, временно восстановив скрытую панель при необходимости
        /// </summary>
        /// <param name="pluginName">Имя плагина (<see cref="ILoadedPlugin.Name"/>), а для подкоманд — подфункции</param>
        internal static void HighlightButton(string pluginName)
        {
            // Validation and the tab and group switch happen synchronously. Finding the element
            // and adorning it are deferred to the dispatcher. Each failure shows a localized alert
            // and stops.
            try
            {
                // Needs both the ribbon and at least one open document.
                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null || ModPlus.UiApplication.Application.Documents.IsEmpty)
                {
                    MessageBox.Show(Language.GetItem(LangItem, "err12"), MessageBoxIcon.Alert);
                    return;
                }

                // The tab is looked up by name among all ribbon tabs.
                RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.Name == TabName);
                if (tab == null)
                {
                    MessageBox.Show(Language.GetItem(LangItem, "err13"), MessageBoxIcon.Alert);
                    return;
                }

                // Временно показываю панели вкладки и перехожу на нее
                tab.IsActive = true;
                // Activating the tab and choosing the group that holds the plugin's panel happen
                // before the deferred search, so the owning panel is shown before its visuals are
                // looked up.
                SwitchChangeableMenuFor(pluginName);

                // Отложенная подсветка не дает WPF-оформлению Revit сбросить анимацию.
                ribbon.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        // The chain runs from the matched leaf item up to the top-level item of
                        // its panel. ownerPanel is the tab panel holding it.
                        List<RibbonItem> chain = FindHighlightChain(tab, pluginName, out RibbonPanel ownerPanel);
                        if (chain == null)
                        {
                            MessageBox.Show(Language.GetItem(LangItem, "err14"), MessageBoxIcon.Alert);
                            return;
                        }

                        // A sub-command inside a split button becomes that button's current face,
                        // so it is the command drawn on the ribbon.
                        PromoteCurrentToSplitFace(chain);

                        // Tries the leaf, then its containers, and finally the whole panel.
                        FrameworkElement visual = ResolveHighlightVisual(ribbon, chain, pluginName, ownerPanel);
                        if (visual == null)
                        {
                            MessageBox.Show(Language.GetItem(LangItem, "err15"), MessageBoxIcon.Alert);
                            return;
                        }

                        // Null when no adorner layer can be reached from the visual.
                        AdornerLayer layer = GetHighlightAdornerLayer(visual);
                        if (layer == null)
                        {
                            MessageBox.Show(Language.GetItem(LangItem, "err16"), MessageBoxIcon.Alert);
                            return;
                        }

                        // Only one highlight exists at a time, so the previous adorner and timer
                        // are dropped before the new one is added.
                        RemoveCurrentHighlight();
                        var adorner = new RibbonHighlightAdorner(visual, HighlightAccentColor);
                        layer.Add(adorner);
                        _currentHighlightAdorner = adorner;
                        _currentHighlightLayer = layer;

                        // A new timer for each highlight. RemoveCurrentHighlight stops and
                        // discards it, so an older tick never removes a newer highlight.
                        _highlightTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HighlightDurationSeconds) };
                        _highlightTimer.Tick += (_, _) => RemoveCurrentHighlight();
                        _highlightTimer.Start();
                    }
                    catch (Exception exception)
                    {
                        ExceptionBox.ShowInExceptionBox(exception);
                    }
                }));
            }
            catch (Exception exception)
            {
                ExceptionBox.ShowInExceptionBox(exception);
            }
        }

        /// <summary>
        /// Переключается на вкладку с набором панелей, содержащим панель плагина
        /// </summary>
        /// <param name="pluginName">Имя плагина или подфункции</param>
        private static void SwitchChangeableMenuFor(string pluginName)
        {
            // Without the combo box there is no group to switch to.
            if (_changeableMenuComboBox == null)
                return;

            // The menu configuration decides first. Only plugins it does not list fall back to
            // locating their panel on the ribbon.
            if (!GetPluginToSwitchableMenuMap().TryGetValue(pluginName, out string switchableMenu))
            {
                switchableMenu = GetSwitchableMenuByPanel(pluginName);
                if (switchableMenu == null)
                    return; 
            }

            // The group must exist as a combo box member, otherwise nothing changes.
            ComboBoxMember member = _changeableMenuComboBox.GetItems()
                .FirstOrDefault(i => i.Name == switchableMenu);
            if (member == null)
                return;

            // Current is assigned only when it differs from the target member.
            if (_changeableMenuComboBox.Current?.Name != switchableMenu)
                _changeableMenuComboBox.Current = member;

            // Visibility is applied explicitly as well, so the panels follow even when the member
            // was already current.
            ChangePanelsVisibility(switchableMenu);
        }

        /// <summary>
        /// Определяет вкладку по панели скрытой в данный момент
        /// </summary>
        /// <param name="pluginName">Имя плагина или подфункции</param>
        /// <returns><see cref="PanelVisibilitySettings"/> вкладка получена</returns>
        private static string GetSwitchableMenuByPanel(string pluginName)
        {
            // Returns null when the tab, the item or its panel cannot be found.
            RibbonControl ribbon = ComponentManager.Ribbon;
            RibbonTab tab = ribbon?.Tabs.FirstOrDefault(t => t.Name == TabName);
            if (tab == null)
                return null;

            List<RibbonItem> chain = FindHighlightChain(tab, pluginName, out RibbonPanel ownerPanel);
            if (chain == null || ownerPanel == null)
                return null;

            // A visible panel, or the main panel, needs no switch, so null keeps the current
            // group.
            if (ownerPanel.IsVisible || ownerPanel.Source.Name == TabName)
                return null;

            // Picks the first group whose list contains the panel's name. When no group lists it,
            // "All" is used, which shows every non-favorites panel.
            return PanelVisibilitySettings.FirstOrDefault(
                    pair => pair.Value.Contains(ownerPanel.Source.Name))
                .Key ?? "All";
        }

        /// <summary>
        /// Сопоставление плагина с переключателем вкладки на основе конфигурации
        /// </summary>
        /// <returns><see cref="Dictionary{TKey,TValue}"/> плагин → ключ переключателя</returns>
        private static Dictionary<string, string> GetPluginToSwitchableMenuMap()
        {
            // Built once from the menu XML and cached in a static field. Later calls return the
            // same map.
            if (_pluginToSwitchableMenuMap != null)
                return _pluginToSwitchableMenuMap;

            // Plugin names are matched case-insensitively.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XElement menu = ModPlus.MenuXElement;
            if (menu != null)
            {
                foreach (XElement group in menu.Elements("Group"))
                {
                    // Groups without a SwitchableMenu attribute belong to "General", the same
                    // default AddPanels uses.
                    string key = group.Attribute("SwitchableMenu")?.Value ?? "General";
                    // Descendants also reaches Function elements nested inside StackedPanel
                    // elements.
                    foreach (XElement func in group.Descendants("Function"))
                        AddPluginMenuMapEntry(map, func.Attribute("Name")?.Value, key);

                    // Sub-functions map to the group of their enclosing Group element.
                    foreach (XElement subFunc in group.Descendants("SubFunction"))
                        AddPluginMenuMapEntry(map, subFunc.Attribute("Name")?.Value, key);
                }
            }

            _pluginToSwitchableMenuMap = map;
            return map;
        }

        private static void AddPluginMenuMapEntry(Dictionary<string, string> map, string pluginName, string switchableMenu)
        {
            // The first group wins. A name listed in several groups keeps the group where it first
            // appeared, and null or empty names are skipped.
            if (!string.IsNullOrEmpty(pluginName) && !map.ContainsKey(pluginName))
                map[pluginName] = switchableMenu;
        }

        /// <summary>
        /// Цепочка <see cref="RibbonItem"/> — кнопки или <see cref="RibbonFoldPanel"/>
        /// </summary>
        /// <param name="tab">Вкладка</param>
        /// <param name="name">Имя плагина или подфункции</param>
        /// <param name="ownerPanel">Панель вкладки содержащая элементы</param>
        /// <returns>Цепочка элементов от корневой подфункции до плагина, или <c>null</c></returns>
        private static List<RibbonItem> FindHighlightChain(RibbonTab tab, string name, out RibbonPanel ownerPanel)
        {
            // Panels are searched in tab order, and the first match ends the search.
            foreach (RibbonPanel panel in tab.Panels)
            {
                if (panel.Source == null)
                {
                    continue;
                }

                // Favorites panels are skipped, so the chain always comes from a plugin's own
                // panel and not from a favorites copy.
                if (panel.Source.Id != null && panel.Source.Id.StartsWith(ModPlusFavoriteId))
                {
                    continue;
                }

                foreach (RibbonItem item in panel.Source.Items)
                {
                    // A fresh list for each top-level item, so a failed branch leaves nothing
                    // behind.
                    var chain = new List<RibbonItem>();
                    if (BuildHighlightChain(item, name, chain))
                    {
                        ownerPanel = panel;
                        return chain;
                    }
                }
            }

            // No match: both the chain and ownerPanel are null.
            ownerPanel = null;
            return null;
        }

        /// <summary>
        /// Рекурсивно сопоставляет цепочку <see cref="RibbonItem"/> 
        /// </summary>
        /// <param name="item">Элемент контейнера <see cref="RibbonItem"/></param>
        /// <param name="name">Имя плагина или подфункции</param>
        /// <param name="chain">Цепочка элементов от корневой подфункции</param>
        /// <returns><see cref="RibbonItem"/> сопоставление</returns>
        private static bool BuildHighlightChain(RibbonItem item, string name, List<RibbonItem> chain)
        {
            // Depth-first. Children are searched before the item itself, so a matching descendant
            // wins over a container with the same name. Each level appends itself on the way back,
            // which gives leaf-first order. For a row panel holding a split button holding the
            // target button, the chain is [button, split button, row panel].
            IEnumerable<RibbonItem> children = GetHighlightChildren(item);
            if (children != null)
            {
                foreach (RibbonItem child in children)
                {
                    if (!BuildHighlightChain(child, name, chain))
                        continue;

                    chain.Add(item);
                    return true;
                }
            }

            // A leaf, or a container with no matching child, is checked itself.
            if (HighlightItemMatches(item, name))
            {
                chain.Add(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Элементы, вложенные в <see cref="RibbonItem"/>  контейнера 
        /// </summary>
        /// <param name="item">Исходный элемент <see cref="RibbonItem"/></param>
        /// <returns>Дочерние элементы или <c>null</c></returns>
        private static IEnumerable<RibbonItem> GetHighlightChildren(RibbonItem item)
        {
            // Only list buttons and row panels are descended into. Any other item is a leaf.
            if (item is RibbonListButton listButton)
                return listButton.Items;
            if (item is RibbonRowPanel rowPanel)
                return rowPanel.Items;
            return null;
        }

        /// <summary>
        /// Проверяет, идентифицирует ли <see cref="RibbonItem"/> указанное имя плагина
        /// </summary>
        /// <param name="item">Проверяемый <see cref="RibbonItem"/></param>
        /// <param name="name">ModPlus плагин или подфункция</param>
        /// <returns><c>true</c>, если элемент соответствует плагину</returns>
        private static bool HighlightItemMatches(RibbonItem item, string name)
        {
            // A null item or an empty name never matches.
            if (item == null || string.IsNullOrEmpty(name))
                return false;

            string id = item.Id;
            if (!string.IsNullOrEmpty(id))
            {
                // The text after the last '%' is compared as well as the whole Id. For example,
                // "X%Y%Tool" is tested as "Tool" and as "X%Y%Tool".
                int lastPercent = id.LastIndexOf('%');
                string idPart = lastPercent >= 0 ? id.Substring(lastPercent + 1) : id;

                if (HighlightSame(idPart, name) || HighlightSame(id, name))
                    return true;
            }

            // Falls back to the automation name and then the text. All comparisons ignore case,
            // and an empty value never matches.
            return HighlightSame(item.AutomationName, name) || HighlightSame(item.Text, name);
        }

        /// <summary>
        /// Назначает <see cref="RibbonListButton.Current"/> в первом совпавшем дочернем 
        /// <see cref="RibbonSplitButton"/> чтобы <see cref="RibbonSplitButton.ItemRect"/> 
        /// </summary>
        /// <param name="chain">Цепочка из <see cref="FindHighlightChain"/></param>
        private static void PromoteCurrentToSplitFace(List<RibbonItem> chain)
        {
            // The search starts at index 1 because, in leaf-first order, the element just before a
            // split button is its child.
            for (int i = 1; i < chain.Count; i++)
            {
                if (chain[i] is not RibbonSplitButton splitButton)
                    continue;

                // Подфункция цепочки — лист внутри разделенной кнопки
                if (chain[i - 1] is RibbonCommandItem command)
                    splitButton.Current = command;

                // Only the innermost split button in the chain is changed, and only when its child
                // is a RibbonCommandItem.
                return;
            }
        }

        /// <summary>
        /// Обнаруженный <see cref="FrameworkElement"/> для подсветки внутри визуального дерева
        /// </summary>
        /// <param name="ribbon">Корень <see cref="RibbonControl"/></param>
        /// <param name="chain">Цепочка из <see cref="FindHighlightChain"/></param>
        /// <param name="name">ModPlus плагин или подфункция</param>
        /// <param name="ownerPanel">Панель вкладки содержащая плагины</param>
        /// <returns>Подсвечиваемый <see cref="FrameworkElement"/> или <c>null</c></returns>
        private static FrameworkElement ResolveHighlightVisual(
            DependencyObject ribbon,
            List<RibbonItem> chain,
            string name,
            RibbonPanel ownerPanel)
        {
            // Only the leaf is also matched by name. Containers are matched only by reference.
            for (int i = 0; i < chain.Count; i++)
            {
                // A null name makes HighlightItemMatches return false, so container matches rely
                // on ReferenceEquals alone.
                string matchName = i == 0 ? name : null;
                FrameworkElement visual = FindHighlightItemVisual(ribbon, chain[i], matchName);
                if (visual != null)
                    return visual;
            }

            // Used when no item in the chain has a visible element.
            return FindHighlightPanelVisual(ribbon, ownerPanel);
        }

        /// <summary>
        /// <see cref="FrameworkElement"/> который отображает <see cref="RibbonItem"/> 
        /// </summary>
        /// <param name="root">Визуальный <see cref="DependencyObject"/> корень для поиска</param>
        /// <param name="item">Целевой <see cref="RibbonItem"/> из дерева вкладки</param>
        /// <param name="name">Необязательное соответствие по имени плагина</param>
        /// <returns><see cref="FrameworkElement"/> в дереве визуализации</returns>
        private static FrameworkElement FindHighlightItemVisual(
            DependencyObject root,
            RibbonItem item,
            string name)
        {
            // Breadth-first over the whole visual tree, so the shallowest visible element bound to
            // the item is returned.
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                // An element counts when it is visible and its DataContext is the item itself, or,
                // for the leaf, any ribbon item with a matching name.
                if (current is FrameworkElement { IsVisible: true } fe && fe.DataContext is RibbonItem dataContextItem
                    && (ReferenceEquals(dataContextItem, item) || HighlightItemMatches(dataContextItem, name)))
                {
                    return fe;
                }

                // VisualTreeHelper accepts only Visual and Visual3D, so other nodes are not
                // expanded.
                if (current is Visual || current is Visual3D)
                {
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int i = 0; i < count; i++)
                        queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }

            return null;
        }

        /// <summary>
        /// <see cref="FrameworkElement"/> который отрисовывант <see cref="RibbonPanelSource"/> панели плагина
        /// </summary>
        /// <param name="root">Визуальный <see cref="DependencyObject"/> корень для поиска</param>
        /// <param name="panel">Панель вкладки содержащая плагины</param>
        /// <returns>Отображаемый <see cref="FrameworkElement"/> панели или <c>null</c></returns>
        private static FrameworkElement FindHighlightPanelVisual(DependencyObject root, RibbonPanel panel)
        {
            if (panel == null)
                return null;

            // A panel visual may be bound to either the RibbonPanel or its RibbonPanelSource, so
            // both are accepted.
            object panelSource = panel.Source;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                if (current is FrameworkElement { IsVisible: true } fe && fe.DataContext != null
                    && (ReferenceEquals(fe.DataContext, panel) || ReferenceEquals(fe.DataContext, panelSource)))
                {
                    return fe;
                }

                if (current is Visual || current is Visual3D)
                {
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int i = 0; i < count; i++)
                        queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }

            return null;
        }

        /// <summary>
        /// <see cref="AdornerLayer"/> для внешнего вида подсветки над визуальным деревом Revit
        /// </summary>
        /// <param name="visual">Визуальный элемент кнопки или панели ленты</param>
        /// <returns>Слой для размещения адорнера</returns>
        private static AdornerLayer GetHighlightAdornerLayer(Visual visual)
        {
            // The standard lookup, which walks up to the nearest AdornerDecorator.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(visual);
            if (layer != null)
                return layer;

            // Then an explicit climb that accepts only a decorator whose AdornerLayer exists.
            DependencyObject parent = visual;
            while (parent != null)
            {
                if (parent is AdornerDecorator { AdornerLayer: not null } decorator)
                    return decorator.AdornerLayer;

                parent = VisualTreeHelper.GetParent(parent);
            }

            // Last resort: the first AdornerLayer anywhere below the visual's root, searched
            // depth-first. Null when there is none.
            DependencyObject root = GetHighlightVisualRoot(visual);
            return FindHighlightDescendant<AdornerLayer>(root);
        }

        /// <summary>
        /// Корневой <see cref="DependencyObject"/> визуальных родителей <paramref name="d"/>
        /// </summary>
        /// <param name="d">Стартовый объект</param>
        /// <returns>Корень визуального дерева</returns>
        private static DependencyObject GetHighlightVisualRoot(DependencyObject d)
        {
            // Climbs visual parents until none is left and returns the topmost element.
            DependencyObject root = d;
            while (true)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(root);
                if (parent == null)
                    return root;

                root = parent;
            }
        }

        /// <summary>
        /// Первый потомок в визуальном дереве типа <typeparamref name="T"/>/>
        /// </summary>
        /// <typeparam name="T">Тип <see cref="DependencyObject"/></typeparam>
        /// <param name="root">Визуальный корень</param>
        /// <returns>Найденный экземпляр или <c>default</c></returns>
        private static T FindHighlightDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Null when the root is null or cannot be walked.
            if (root == null)
                return null;

            if (root is not Visual && root is not Visual3D)
                return null;

            // Each child is tested for type before its own subtree is searched.
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                    return typed;

                T nested = FindHighlightDescendant<T>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Удаляет адорнер фокусировки и останавливаем таймер
        /// </summary>
        private static void RemoveCurrentHighlight()
        {
            // Can be called with nothing shown, in which case it only clears the fields.
            if (_highlightTimer != null)
            {
                _highlightTimer.Stop();
                _highlightTimer = null;
            }

            if (_currentHighlightAdorner != null && _currentHighlightLayer != null)
            {
                try
                {
                    // Any exception from removal is ignored, and the fields are cleared
                    // regardless.
                    _currentHighlightLayer.Remove(_currentHighlightAdorner);
                }
                catch
                {
                    // ignore
                }
            }

            _currentHighlightAdorner = null;
            _currentHighlightLayer = null;
        }

        private static void ShowHighlightNotFound(string pluginName)
        {
            System.Windows.MessageBox.Show(
                $"Кнопка плагина «{pluginName}» на вкладке «{TabName}» не найдена.",
                $"{TabName} — подсветка кнопки",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison. A null or empty first argument is never equal.
        /// </summary>
        private static bool HighlightSame(string a, string b)
            => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        #endregion

        #region Создание вкладки

        /// <summary>
        /// Отображение вкладки на ленте  
        /// </summary>
        /// <param name="application"><see cref="UIControlledApplication"/></param>
        internal static void CreateRibbon(UIControlledApplication application)
        {
            // Errors anywhere in building are reported through ExceptionBox, and the remaining
            // steps are skipped.
            try
            {
                _application = application;

                // Это необходимо сделать именно в таком порядке. ⚠
                _helpPanel = AddMainPanel(application);
                // AddPanels fills PanelVisibilitySettings, which AddRibbonComboBox reads later.
                // The main panel is created before the plugin panels.
                AddPanels(application);

                // Runs after all plugin panels exist, because it walks their row panels.
                HideTextOfSmallButtons();
                // Theme changes swap icon variants, recolor the tab icon and redraw the search
                // box's clear image.
                application.ThemeChanged += ApplicationOnThemeChanged;

                // Переключатели видимости панелей. ⚠ Обязательно после плагинов
                CreateSwitchableMenu();

                // Hooks tab activation only after the combo box exists, because both handlers
                // return early without it.
                SubscribeTabActivated();
                // Adds the icon to the tab header according to the saved display mode.
                ApplyTabHeader();
            }
            catch (Exception exception)
            {
                ExceptionBox.Show(exception);
            }
        }

        internal static void SubscribeTabActivated()
        {
            // The Autodesk.Windows tab is looked up by name and kept in _tab, which
            // RestorePluginSearchPanels reads. Exceptions are handled by SafeExecute.
            SafeExecute.Execute(() =>
            {
                _tab = ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Name == TabName);
                if (_tab != null)
                {
                    _tab.Deactivated += TabOnDeactivated;
                    _tab.Activated += TabOnActivated;
                }
            });
        }

        private static void TabOnDeactivated(object sender, EventArgs e)
        {
            try
            {
                // Does nothing before the combo box exists.
                if (_changeableMenuComboBox == null)
                    return;

                // Remembers the chosen group, then shows every panel, favorites included, while
                // the tab is inactive.
                _lastChangeableMenuItemSelected = _changeableMenuComboBox.Current?.Name;
                ChangePanelsVisibility("All+Favorites");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void TabOnActivated(object sender, EventArgs e)
        {
            try
            {
                if (_changeableMenuComboBox == null)
                    return;

                // The first activation rebuilds favorites without reapplying the group and then
                // selects the group saved in the config. Later activations reapply the group
                // remembered on deactivation.
                if (_firstTimeTabActivated == false)
                {
                    // При первом обращении к вкладке обновляем панель с избранным 
                    RebuildFavoritesPanel(updateChangeableMenu: false);

                    // При первом обращении к вкладке выбираем заранее определенное в конфигурации значение
                    string saved = UserConfigFile.GetValue(ConfigSection, "ChangeableMenuName");
                    // A saved name that is no longer a member is ignored, and the current member
                    // stays as it is.
                    IList<ComboBoxMember> members = _changeableMenuComboBox.GetItems();
                    ComboBoxMember target = members.FirstOrDefault(i => i.Name == saved);
                    if (target != null)
                    {
                        _changeableMenuComboBox.Current = target;
                        ChangePanelsVisibility(saved);
                    }

                    // Set even when no saved member was found, so the first-activation branch runs
                    // only once.
                    _firstTimeTabActivated = true;
                }
                else
                {
                    // An empty remembered name leaves visibility as the deactivation handler set
                    // it.
                    if (!string.IsNullOrEmpty(_lastChangeableMenuItemSelected))
                    {
                        ChangePanelsVisibility(_lastChangeableMenuItemSelected);
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Построение переключателя видимости панелей вкладски 
        /// </summary>
        /// <seealso cref="PanelVisibilitySettings"/>
        internal static void CreateSwitchableMenu()
        {
            // Adds the combo box to the main panel and fixes its width. RebuildMainPanel then
            // regroups the main panel's buttons, the combo box and a new search box into one row
            // panel. This must run after AddPanels so the combo box gets its group members.
            AddRibbonComboBox(_helpPanel);
            SetComboBoxWidth();
            RebuildMainPanel();
        }
        #endregion

        #region Url help pages

        /// <summary>
        /// Plugin names are lowercased in the path. A null name throws.
        /// </summary>
        public static string GetHelpUrl(string pluginName)
        {
            return GetHelpUrlBase() + "/revitplugins/" + pluginName.ToLower();
        }

        /// <summary>
        /// Same as above, with the given section in place of the plugin section.
        /// </summary>
        public static string GetHelpUrl(string pluginName, string section)
        {
            return GetHelpUrlBase() + "/" + section + "/" + pluginName.ToLower();
        }

        public static string GetHelpUrl()
        {
            return GetHelpUrlBase() + "/revitplugins";
        }

        private static string GetHelpUrlBase()
        {
            // Languages listed among the Russian web languages get the "ru" pages, and every other
            // language gets "en".
            string language = Language.RusWebLanguages.Contains(Language.CurrentLanguageName) ? "ru" : "en";
            return "https://plugin-docs.example/" + language;
        }
        #endregion

        #region Public methods

        public static void CreateTabIfNoExist(UIControlledApplication application, string tabName)
        {
            // An existing tab with that name is reused, so repeated calls create nothing new.
            if (HasTab(tabName))
                return;

            try
            {
                // Only the Revit API InvalidOperationException is caught here.
                application.CreateRibbonTab(tabName);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException exception)
            {
                // Revit refuses more API tabs with this message. That case is reported once and
                // swallowed, and any other InvalidOperationException is rethrown.
                if (exception.Message.Contains("Too many tabs have been created by the API"))
                {
                    if (!_errMessageDisplayed)
                    {
                        MessageBox.Show(string.Format(Language.GetItem(LangItem, "err3"), tabName), MessageBoxIcon.Alert);
                        _errMessageDisplayed = true;
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        public static void CreateModPlusTabIfNoExist(UIControlledApplication application)
        {
            CreateTabIfNoExist(application, TabName);
        }

        // hide text of first row rvt ribbon item
        public static void HideTextOfSmallButtons()
        {
            // Only standard-size items inside row panels of non-favorites panels on the plugin tab
            // lose their text. Large buttons keep theirs.
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    if (tab.Name != TabName)
                        continue;

                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.Id.StartsWith(ModPlusFavoriteId))
                            continue;

                        foreach (RibbonItem sourceItem in panel.Source.Items)
                        {
                            if (sourceItem is not RibbonRowPanel rowPanel)
                                continue;

                            foreach (RibbonItem item in rowPanel.Items)
                            {
                                // Items of other sizes are left unchanged.
                                if (item.Size == RibbonItemSize.Standard)
                                    item.ShowText = false;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are reported through SendException instead of being shown to the user.
                SendException(exception);
            }
        }

        /// <summary>
        /// Convert local name
        /// </summary>
        /// <param name="lName"></param>
        /// <returns></returns>
        public static string ConvertLName(string lName)
        {
            // Splits a button label over two lines. Null, empty, labels without a space, and
            // labels of 8 characters or fewer are returned unchanged.
            if (string.IsNullOrEmpty(lName))
                return lName;

            if (!lName.Contains(" "))
                return lName;

            if (!(lName.Length > 8))
                return lName;

            // With a single space, the space becomes the line break: "Export Sheets" becomes
            // "Export" and "Sheets" on two lines.
            if (lName.Count(x => x == ' ') == 1)
            {
                return lName.Split(' ')[0] + "\n" + lName.Split(' ')[1];
            }

            // В остальных случаях разбиваем по пробелу наиболее близкому к средине строки
            var center = lName.Length * 0.5;

            // With several spaces, the one nearest the middle becomes the break. For "Copy View
            // Range Tool" (length 20, center 10) the spaces sit at 4, 9 and 15, so index 9 wins.
            // OrderBy is stable, so on a tie the leftmost space wins.
            var place = lName
                .Select((c, i) => new
                {
                    value = c,
                    index = i
                })
                .Where(w => w.value == ' ')
                .OrderBy(x => Math.Abs(x.index - center))
                .First()
                .index;

            // The chosen space itself is dropped and replaced by "\n".
            return lName.Substring(0, place) + "\n" + lName.Substring(place + 1);
        }

        #region Ribbon helpers

        /// <summary>
        /// Gets the RibbonPanel given the desired tab and panel names
        /// </summary>
        /// <param name="application"></param>
        /// <param name="tabName"></param>
        /// <param name="panelName"></param>
        /// <returns></returns>
        public static Autodesk.Revit.UI.RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication application, string tabName, string panelName)
        {
            // The plugin tab is always ensured, whatever tabName is passed. For another tab that
            // does not exist, the result is null.
            Autodesk.Revit.UI.RibbonPanel targetPanel = null;

            // Создаем вкладку
            CreateModPlusTabIfNoExist(application);

            // Если такая есть
            if (HasTab(tabName))
            {
                // Получение среди панелей вкладки нужной
                List<Autodesk.Revit.UI.RibbonPanel> panels = application.GetRibbonPanels(tabName);

                foreach (Autodesk.Revit.UI.RibbonPanel panel in panels)
                {
                    // Panel names are compared exactly and case-sensitively, and the first match
                    // is used.
                    if (panel.Name.Equals(panelName))
                    {
                        // Панель найдена
                        targetPanel = panel;
                        break;
                    }
                }

                // A panel that does not exist yet is created at the end of the tab.
                if (targetPanel == null)
                {
                    // создаем панель
                    targetPanel = application.CreateRibbonPanel(tabName, panelName);
                }
            }

            return targetPanel;
        }

        #endregion

        #endregion

        #region Панели

        private static void AddPanels(UIControlledApplication application)
        {
            // Walks the menu XML. Each Group with a GroupName and at least one loaded plugin
            // becomes a panel named by its localized group name, and that name is recorded under
            // the group's SwitchableMenu key for the combo box.
            SafeExecute.Execute(() =>
            {
                if (ModPlus.MenuXElement == null)
                    return;

                // Names already placed, shared across all groups, so a plugin or sub-function
                // listed in several places appears only at its first occurrence.
                var builtPluginNames = new HashSet<string>();

                // Перебор всех групп панелей
                foreach (XElement xGroup in ModPlus.MenuXElement.Elements("Group"))
                {
                    // Имя группы (CUI-имя)
                    XAttribute groupAttribute = xGroup.Attribute("GroupName");
                    // Groups without a GroupName attribute are skipped entirely.
                    if (groupAttribute == null)
                    {
                        continue;
                    }

                    // Проверка, что в группе есть загруженные плагины
                    if (!ContainsAnyPlugin(xGroup))
                    {
                        continue;
                    }

                    // The panel is titled and looked up by the localized name, which is also the
                    // name stored in PanelVisibilitySettings.
                    string groupName = Language.TryGetCuiLocalGroupName(groupAttribute.Value);

                    // Получаем или создаем новую панель 
                    Autodesk.Revit.UI.RibbonPanel ribbonPanel = GetOrCreateRibbonPanel(application, TabName, groupName);
                    // Null when the tab could not be created. That group is then skipped.
                    if (ribbonPanel == null)
                    {
                        continue;
                    }

                    // Если для панели не указан параметр SwitchableMenu, то
                    // по умолчанию используется вкладка Общее (General)
                    string switchableMenu = xGroup.Attribute("SwitchableMenu")?.Value ?? "General";

                    // Заполняем словарь
                    if (PanelVisibilitySettings.TryGetValue(switchableMenu, out List<string> list))
                        list.Add(groupName);
                    else
                        PanelVisibilitySettings.Add(switchableMenu, new List<string> { groupName });

                    // Перебор элементов в панели 
                    foreach (XElement element in xGroup.Elements())
                    {
                        // A Function becomes either a push button or a split button, depending on
                        // its own sub-commands and its loaded SubFunction children.
                        if (element.Name == "Function")
                        {
                            // The parent plugin and every loaded SubFunction child are resolved up
                            // front. Sub-functions may be loaded even when their parent is not.
                            LoadedPlugin loadedPlugin = GetLoadedPlugin(element);
                            List<XElement> subPlugins = element.Elements("SubFunction").ToList();
                            List<(XElement Element, LoadedPlugin Plugin)> loadedSubPlugins =
                                subPlugins.Select(x => (Element: x, Plugin: GetLoadedPlugin(x)))
                                    .Where(x => x.Plugin != null)
                                    .ToList();
                            // Если плагин не загружен и нет подфункций
                            if (loadedPlugin == null && loadedSubPlugins.Count == 0)
                                continue;
                            // Не добавляю повторные плагины или подфункции на ленту 
                            // Вывод одного плагина/подфункции несколько раз не имеет смысла 
                            if (loadedPlugin != null && !builtPluginNames.Add(loadedPlugin.Name))
                                continue;
                            // Case 1, loaded parent with its own sub-commands: a split button
                            // holding the parent's commands, then each loaded SubFunction not
                            // placed yet.
                            if (loadedPlugin != null && loadedPlugin.SubPluginsNames.Any())
                            {
                                var splitButtonData = new SplitButtonData(loadedPlugin.Name, GetPluginLocalName(loadedPlugin.Name));
                                SplitButton splitButton = (SplitButton)ribbonPanel.AddItem(splitButtonData);
                                splitButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrl(loadedPlugin.Name)));
                                AddPluginToSplitButton(splitButton, loadedPlugin);
                                foreach (XElement subPluginElement in subPlugins)
                                {
                                    LoadedPlugin subPlugin = GetLoadedPlugin(subPluginElement);
                                    if (subPlugin == null || !builtPluginNames.Add(subPlugin.Name))
                                        continue;

                                    AddPluginToSplitButton(splitButton, subPlugin);
                                }
                            }
                            else if (subPlugins.Any())
                            {
                                // Case 2, SubFunction children exist. When the parent is missing,
                                // the first loaded sub-function stands in for it and the rest
                                // become children. Example: parent missing, sub-functions A
                                // loaded, B missing, C loaded gives parent A and children [C].
                                LoadedPlugin effectiveParent = loadedPlugin ?? loadedSubPlugins.First().Plugin;
                                var childrenToAdd = loadedPlugin != null
                                    ? subPlugins
                                    : loadedSubPlugins.Skip(1).Select(x => x.Element).ToList();
                                bool effectiveParentHasExtraPlugins = effectiveParent.SubPluginsNames.Any();
                                // With no loaded child and no own sub-commands, a plain push
                                // button is added instead of a split button with one entry.
                                if (!childrenToAdd.Any(x => GetLoadedPlugin(x) != null) && !effectiveParentHasExtraPlugins)
                                {
                                    if (loadedPlugin == null)
                                        builtPluginNames.Add(effectiveParent.Name);

                                    ribbonPanel.AddItem(CreatePushButtonData(effectiveParent));
                                }
                                else
                                {
                                    var splitButtonData = new SplitButtonData(effectiveParent.Name, GetPluginLocalName(effectiveParent.Name));
                                    SplitButton splitButton = (SplitButton)ribbonPanel.AddItem(splitButtonData);
                                    splitButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrl(effectiveParent.Name)));
                                    if (loadedPlugin == null)
                                        builtPluginNames.Add(effectiveParent.Name);
                                    AddPluginToSplitButton(splitButton, effectiveParent);
                                    foreach (XElement subPluginElement in childrenToAdd)
                                    {
                                        LoadedPlugin subPlugin = GetLoadedPlugin(subPluginElement);
                                        if (subPlugin == null)
                                            continue;

                                        // Children already placed elsewhere are skipped.
                                        if (!builtPluginNames.Add(subPlugin.Name))
                                            continue;
                                        AddPluginToSplitButton(splitButton, subPlugin);
                                    }
                                }
                            }
                            else
                            {
                                // Case 3, loaded parent with no sub-commands and no SubFunction
                                // children: a plain push button. The earlier continue guarantees
                                // loadedPlugin is not null here.
                                ribbonPanel.AddItem(CreatePushButtonData(loadedPlugin));
                            }
                        }
                        else if (element.Name == "StackedPanel")
                        {
                            // Кнопки
                            var itemDatas = new List<RibbonItemData>();
                            // Split buttons in a stack can only be filled after AddStackedItems
                            // returns them, so their contents are recorded by position in the
                            // stack.
                            var fillInfo = new List<SplitButtonFillInfo>();
                            // Перебор кнопок(плагинов) в стеке
                            foreach (XElement functionElement in element.Elements("Function"))
                            {
                                LoadedPlugin loadedPlugin = GetLoadedPlugin(functionElement);
                                List<XElement> subPlugins = functionElement.Elements("SubFunction").ToList();
                                List<(XElement Element, LoadedPlugin Plugin)> loadedSubPlugins =
                                    subPlugins.Select(x => (Element: x, Plugin: GetLoadedPlugin(x)))
                                        .Where(x => x.Plugin != null)
                                        .ToList();

                                if (loadedPlugin == null && loadedSubPlugins.Count == 0)
                                    continue;

                                if (loadedPlugin != null && !builtPluginNames.Add(loadedPlugin.Name))
                                    continue;

                                LoadedPlugin effectiveParent = loadedPlugin ?? loadedSubPlugins.First().Plugin;
                                var childrenToAdd = loadedPlugin != null
                                    ? subPlugins
                                    : loadedSubPlugins.Skip(1).Select(x => x.Element).ToList();
                                if (loadedPlugin == null)
                                    builtPluginNames.Add(effectiveParent.Name);

                                // A split button is needed when the parent has its own
                                // sub-commands or any child is loaded.
                                bool hasSplit = effectiveParent.SubPluginsNames.Any()
                                                || childrenToAdd.Any(x => GetLoadedPlugin(x) != null);

                                if (hasSplit)
                                {
                                    var splitButtonData = new SplitButtonData(effectiveParent.Name, GetPluginLocalName(effectiveParent.Name));
                                    itemDatas.Add(splitButtonData);
                                    fillInfo.Add(new SplitButtonFillInfo(
                                        itemDatas.Count - 1,
                                        effectiveParent,
                                        childrenToAdd));
                                }
                                else
                                {
                                    itemDatas.Add(CreatePushButtonData(effectiveParent));
                                }
                            }

                            IList<Autodesk.Revit.UI.RibbonItem> position = new List<Autodesk.Revit.UI.RibbonItem>();
                            // One item is added on its own, and two or three are stacked. With no
                            // items, nothing is added and fillInfo is empty.
                            switch (itemDatas.Count)
                            {
                                case 1:
                                    {
                                        Autodesk.Revit.UI.RibbonItem item = ribbonPanel.AddItem(itemDatas.First());
                                        position = new List<Autodesk.Revit.UI.RibbonItem> { item };
                                        break;
                                    }
                                case 2:
                                    position = ribbonPanel.AddStackedItems(itemDatas[0], itemDatas[1]);
                                    break;
                                case 3:
                                    position = ribbonPanel.AddStackedItems(itemDatas[0], itemDatas[1], itemDatas[2]);
                                    break;
                            }

                            // IndexInStack matches the returned list, because itemDatas and the
                            // created items follow the same order.
                            foreach (SplitButtonFillInfo info in fillInfo)
                            {
                                // Entries whose created item is not a SplitButton are skipped.
                                if (!(position[info.IndexInStack] is SplitButton splitButton))
                                    continue;

                                splitButton.SetContextualHelp(new ContextualHelp(
                                    ContextualHelpType.Url,
                                    GetHelpUrl(info.EffectiveParent.Name)));
                                AddPluginToSplitButton(splitButton, info.EffectiveParent);

                                foreach (XElement subPluginElement in info.SubFunctionsToAdd)
                                {
                                    LoadedPlugin subPlugin = GetLoadedPlugin(subPluginElement);
                                    if (subPlugin == null)
                                        continue;

                                    if (!builtPluginNames.Add(subPlugin.Name))
                                        continue;

                                    AddPluginToSplitButton(splitButton, subPlugin);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Adds the plugin's own button unless BuildOnlySubCommands is set, then its sub-commands.
        /// </summary>
        private static void AddPluginToSplitButton(SplitButton splitButton, LoadedPlugin plugin)
        {
            if (!plugin.BuildOnlySubCommands)
                splitButton.AddPushButton(CreatePushButtonData(plugin));

            if (!plugin.SubPluginsNames.Any())
                return;

            // SubCommandsOrder is 1-based, so [3, 1] adds sub-commands 2 and 0 in that order.
            // Without BuildByOrder every sub-command is added in list order.
            if (plugin.BuildByOrder)
            {
                foreach (int order in plugin.SubCommandsOrder)
                    splitButton.AddPushButton(CreatePushButtonData(plugin, order - 1));
            }
            else
            {
                for (int i = 0; i < plugin.SubClassNames.Count; i++)
                    splitButton.AddPushButton(CreatePushButtonData(plugin, i));
            }
        }

        /// <summary>
        /// Данные для заполнения разделенной кнопки в стеке после его создания
        /// </summary>
        private class SplitButtonFillInfo
        {
            /// <summary>
            /// IndexInStack is the position of the SplitButtonData in itemDatas, and so of the
            /// created item in the stack AddStackedItems returns.
            /// </summary>
            public SplitButtonFillInfo(int indexInStack, LoadedPlugin effectiveParent, List<XElement> subFunctionsToAdd)
            {
                IndexInStack = indexInStack;
                EffectiveParent = effectiveParent;
                SubFunctionsToAdd = subFunctionsToAdd;
            }

            public int IndexInStack { get; }

            public LoadedPlugin EffectiveParent { get; }

            public List<XElement> SubFunctionsToAdd { get; }
        }
        #endregion

        #region Favorites

        /// <summary>
        /// Rebuild panel with favorite commands
        /// </summary>
        internal static void RebuildFavoritesPanel(bool updateChangeableMenu)
        {
            // The FavoriteCommands setting holds either an older flat list of command Ids or the
            // current list of FavoritePanel objects.
            var userSettings = new UserSettingsService("RevitFavorites");

            try
            {
                // Converts the older format. A non-empty Id list becomes one panel titled with the
                // localized favorites name, keeping only Ids that still match a command on the
                // plugin tab, and is saved back in the new format. Any failure is ignored.
                if (userSettings.Get<List<string>>("FavoriteCommands") is { } oldList && oldList.Count > 0)
                {
                    List<RibbonCommand> allRibbonCommands = GetAllRibbonCommands(true)
                        .SelectMany(t => t.Panels.SelectMany(p => p.Commands)).ToList();
                    var favoritePanel = new FavoritePanel
                    {
                        Name = Language.GetItem("CUI", "favorites")
                    };
                    foreach (string oldCommandId in oldList)
                    {
                        RibbonCommand oldCommand = allRibbonCommands.FirstOrDefault(c => c.SameId(oldCommandId));
                        if (oldCommand != null)
                        {
                            favoritePanel.Commands.Add(new FavoriteCommand(oldCommand)
                            {
                                IsLarge = oldCommand.LargeImage != null
                            });
                        }
                    }

                    userSettings.Set(new List<FavoritePanel> { favoritePanel }, "FavoriteCommands");
                }
            }
            catch
            {
                // ignore
            }

            // Read again, now in the current format.
            var favoriteCommands = userSettings.Get<List<FavoritePanel>>("FavoriteCommands");
            // Applies the same small-button text rule to the favorites panels.
            bool hideTextOfSmallButtons = userSettings.Get<bool>("HideTextOfSmallButtons");

            RebuildFavoritesPanel(favoriteCommands, hideTextOfSmallButtons, updateChangeableMenu);
        }

        /// <summary>
        /// Removes every favorites panel from the plugin tab and builds one panel per
        /// FavoritePanel, in list order.
        /// </summary>
        internal static void RebuildFavoritesPanel(
            IEnumerable<FavoritePanel> favoriteCommands,
            bool hideTextOfSmallButtons,
            bool updateChangeableMenu) => SafeExecute.Execute(() =>
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Name != TabName)
                    continue;

                // Удаляю панели с избранным
                for (int i = tab.Panels.Count - 1; i >= 0; i--)
                {
                    // Removal goes backwards so indexes stay valid. A panel counts as favorites by
                    // the Favorites name or by the Id prefix.
                    RibbonPanel panel = tab.Panels[i];
                    if (panel.Source.Name == Favorites || panel.Source.Id.StartsWith(ModPlusFavoriteId))
                        tab.Panels.RemoveAt(i);
                }

                // Commands from all tabs, so a favorite can refer to any ribbon command and not
                // only plugin ones.
                List<RibbonCommand> allRibbonCommands = GetAllRibbonCommands()
                    .SelectMany(t => t.Panels.SelectMany(p => p.Commands)).ToList();

                // The counter gives each panel a distinct Id: ModPlusFavorite1, ModPlusFavorite2
                // and so on.
                var panelNumber = 0;
                foreach (FavoritePanel favoritePanel in favoriteCommands)
                {
                    panelNumber += 1;
                    var panelSource = new RibbonPanelSource
                    {
                        Title = favoritePanel.Name,
                        Id = $"{ModPlusFavoriteId}{panelNumber}"
                    };

                    // Collects small buttons into one column of up to three, separated by
                    // RibbonRowBreak items.
                    RibbonRowPanel rowPanel = null;

                    foreach (FavoriteCommand favoriteCommand in favoritePanel.Commands)
                    {
                        // Favorites whose command is no longer on the ribbon are skipped silently.
                        RibbonCommandItem command = allRibbonCommands
                            .FirstOrDefault(c => c.SameId(favoriteCommand))?.RibbonCommandItem;
                        if (command == null)
                            continue;

                        if (favoriteCommand.IsLarge)
                        {
                            // A large button closes the open column. The trailing row break is
                            // removed and the column is added first, so the panel keeps the
                            // favorites order.
                            if (rowPanel != null && rowPanel.Items.Any())
                            {
                                rowPanel.Items.Remove(rowPanel.Items.Last());
                                // Закрываем предыдущую колонку кнопок
                                panelSource.Items.Add(rowPanel);
                            }

                            // The next small buttons start a new column after the large button.
                            rowPanel = new RibbonRowPanel();

                            if (command is RibbonButton ribbonButton)
                            {
                                // Size and text changes go to a clone, not to the button on its
                                // own panel.
                                ribbonButton = (RibbonButton)ribbonButton.Clone();
                                ribbonButton.Size = RibbonItemSize.Large;
                                ribbonButton.Orientation = Orientation.Vertical;
                                ribbonButton.ShowText = true;
                                // Labels that already contain a line break are kept. Others are
                                // split by ConvertLName.
                                ribbonButton.Text = ribbonButton.Text.Contains("\n")
                                    ? ribbonButton.Text
                                    : ConvertLName(ribbonButton.Text);

                                panelSource.Items.Add(ribbonButton);
                            }
                            else
                            {
                                // Command items that are not RibbonButton are copied into a new
                                // RibbonButton through CopyFrom.
                                var newButton = new RibbonButton();
                                newButton.CopyFrom(command);
                                newButton.Orientation = Orientation.Vertical;
                                newButton.Size = RibbonItemSize.Large;
                                // MinWidth 0 lets the copy shrink to its content.
                                newButton.MinWidth = 0;
                                newButton.ShowText = true;
                                newButton.Text = command.Text.Contains("\n")
                                    ? command.Text
                                    : ConvertLName(command.Text);

                                panelSource.Items.Add(newButton);
                            }
                        }
                        else
                        {
                            if (rowPanel == null)
                                rowPanel = new RibbonRowPanel();

                            if (command is RibbonButton ribbonButton)
                            {
                                ribbonButton = (RibbonButton)ribbonButton.Clone();
                                ribbonButton.Size = RibbonItemSize.Standard;
                                ribbonButton.Orientation = Orientation.Horizontal;
                                ribbonButton.ShowText = !hideTextOfSmallButtons;

                                rowPanel.Items.Add(ribbonButton);
                            }
                            else
                            {
                                var newButton = new RibbonButton();
                                newButton.CopyFrom(command);
                                newButton.Orientation = Orientation.Horizontal;
                                newButton.Size = RibbonItemSize.Standard;
                                newButton.MinWidth = 0;
                                newButton.ShowText = !hideTextOfSmallButtons;

                                rowPanel.Items.Add(newButton);
                            }

                            // Every small button is followed by a row break. The last break of a
                            // column is removed before the column is added.
                            rowPanel.Items.Add(new RibbonRowBreak());

                            // Three buttons fill a column. For A, B and C the row panel holds A,
                            // break, B, break, C, break; the final break is dropped, the column is
                            // added, and a new one starts.
                            if (rowPanel.Items.OfType<RibbonButton>().Count() == 3)
                            {
                                rowPanel.Items.Remove(rowPanel.Items.Last());
                                panelSource.Items.Add(rowPanel);
                                rowPanel = new RibbonRowPanel();
                            }
                        }
                    }

                    // Adds a partly filled last column.
                    if (rowPanel != null && rowPanel.Items.Any())
                    {
                        rowPanel.Items.Remove(rowPanel.Items.Last());
                        panelSource.Items.Add(rowPanel);
                    }

                    // Favorites panels are added after the plugin panels, at the end of the tab.
                    tab.Panels.Add(new RibbonPanel { Source = panelSource });
                }

                // Only the first tab with the plugin tab's name is rebuilt.
                break;
            }

            // Reapplies the saved group, or "All" when none is saved, so the freshly added panels
            // follow the current group.
            if (updateChangeableMenu)
            {
                // После перестроения еще раз вызываю для исключения ошибок
                // Не использовать фиксированный пункт!
                string name = UserConfigFile.GetValue(ConfigSection, "ChangeableMenuName");
                if (string.IsNullOrEmpty(name))
                    name = "All";

                ChangePanelsVisibility(name);
            }
        });

        /// <summary>
        /// Собирает команды всех вкладок ленты
        /// </summary>
        /// <param name="onlyModPlusTab">Только команды вкладки ModPlus</param>
        internal static IEnumerable<Models.Internal.RibbonTab> GetAllRibbonCommands(bool onlyModPlusTab = false)
        {
            // Lazy: the ribbon is read while the caller enumerates.
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (onlyModPlusTab && tab.Name != TabName)
                    continue;

                // Tabs with these Ids are left out.
                if (tab.Id is "InPlaceModelFamilyTab" or "Second_Modify" or "View_Family")
                    continue;

                string tabName = tab.Name;
                if (string.IsNullOrEmpty(tabName))
                    tabName = tab.AutomationName;

                var ribbonTab = new Models.Internal.RibbonTab(tabName);
                foreach (RibbonPanel panel in tab.Panels)
                {
                    // Favorites panels on the plugin tab are skipped, so their copies are not
                    // listed twice.
                    if (tab.Name == TabName && panel.Source.Id.StartsWith(ModPlusFavoriteId))
                        continue;

                    if (panel.Source.Id is "selection_shr" or "familyeditor_mode_shr")
                        continue;

                    string panelName = panel.Source.Name;
                    if (string.IsNullOrEmpty(panelName))
                        panelName = panel.Source.AutomationName;

                    var ribbonPanel = new Models.Internal.RibbonPanel(panelName);
                    foreach (RibbonItem sourceItem in panel.Source.Items)
                    {
                        // Row panels and ordinary split buttons are flattened into their commands.
                        // A split button whose Id contains CategoryOn or CategoryOff is kept as
                        // one command.
                        if (sourceItem is RibbonRowPanel ribbonRowPanel)
                        {
                            foreach (RibbonCommand ribbonCommand in GetCommands(ribbonRowPanel.Items))
                                ribbonPanel.Add(ribbonCommand);
                        }
                        else if (sourceItem is RibbonSplitButton ribbonSplitButton)
                        {
                            // Only those two Id markers keep a split button whole.
                            if (sourceItem.Id.Contains("CategoryOn") || sourceItem.Id.Contains("CategoryOff"))
                            {
                                ribbonPanel.Add(new RibbonCommand(ribbonSplitButton));
                            }
                            else
                            {
                                foreach (RibbonCommand ribbonCommand in GetCommands(ribbonSplitButton.Items))
                                    ribbonPanel.Add(ribbonCommand);
                            }
                        }
                        else if (sourceItem is RibbonCommandItem ribbonCommandItem)
                        {
                            // Commands that RibbonCommand reports as not valid are dropped.
                            var ribbonCommand = new RibbonCommand(ribbonCommandItem);
                            if (ribbonCommand.IsValid)
                                ribbonPanel.Add(ribbonCommand);
                        }
                    }

                    // Empty panels, and below them empty tabs, are left out of the result.
                    if (!ribbonPanel.IsEmpty)
                        ribbonTab.Add(ribbonPanel);
                }

                if (!ribbonTab.IsEmpty)
                    yield return ribbonTab;
            }
        }

        /// <summary>
        /// Applies the same rules recursively to nested collections. A null collection yields
        /// nothing.
        /// </summary>
        private static IEnumerable<RibbonCommand> GetCommands(RibbonItemCollection items)
        {
            if (items == null)
                yield break;

            foreach (RibbonItem ribbonItem in items)
            {
                if (ribbonItem is RibbonRowPanel ribbonRowPanel)
                {
                    foreach (RibbonCommand ribbonCommand in GetCommands(ribbonRowPanel.Items))
                        yield return ribbonCommand;
                }
                else if (ribbonItem is RibbonSplitButton ribbonSplitButton)
                {
                    if (ribbonItem.Id.Contains("CategoryOn") || ribbonItem.Id.Contains("CategoryOff"))
                    {
                        yield return new RibbonCommand(ribbonSplitButton);
                    }
                    else
                    {
                        foreach (RibbonCommand ribbonCommand in GetCommands(ribbonSplitButton.Items))
                            yield return ribbonCommand;
                    }
                }
                else if (ribbonItem is RibbonCommandItem ribbonCommandItem)
                {
                    var ribbonCommand = new RibbonCommand(ribbonCommandItem);
                    if (ribbonCommand.IsValid)
                        yield return ribbonCommand;
                }
            }
        }

        /// <summary>
        /// A missing Name attribute becomes an empty string. Matching is exact and case-sensitive,
        /// and the first loaded plugin with that name is used.
        /// </summary>
        private static LoadedPlugin GetLoadedPlugin(XElement xElement)
        {
            string pluginName = xElement.Attribute("Name")?.Value ?? string.Empty;
            return LoadPluginsUtils.LoadedPlugins.FirstOrDefault(x => x.Name.Equals(pluginName));
        }
        #region Add main panel

        private static Autodesk.Revit.UI.RibbonPanel AddMainPanel(UIControlledApplication application)
        {
            // The main panel is named after the tab itself, which is how GetModPlusRibbonPanels
            // and RebuildMainPanel tell it apart.
            Autodesk.Revit.UI.RibbonPanel ribbonPanel = GetOrCreateRibbonPanel(application, TabName, TabName);
            if (ribbonPanel == null)
                return null;

            // A large button whose label is split over two lines by ConvertLName. It is added
            // first, so RebuildMainPanel keeps it as the panel's first item.
            PushButtonData pushUserInfo = new PushButtonData(
                "mpUserInfo",
                ConvertLName(Language.GetItem(LangItem, "h13")),
                Assembly.GetExecutingAssembly().Location,
                "RenbeRia.App.UserInfoCommand")
            {
                LargeImage = GetBitmapImage("pack://application:,,,/RenbeRia_2024;component/Resources/UserInfo_32x32.png")
            };

            pushUserInfo.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrl("userinfo", "help")));
            // Enablement of these main panel buttons is decided by this availability class.
            pushUserInfo.AvailabilityClassName = "RenbeRia.App.RibbonButtonAvailability";
            ribbonPanel.AddItem(pushUserInfo);

            PushButtonData pushSettings = new PushButtonData(
                "mprSettings",
                Language.GetCommonItem("settings"),
                Assembly.GetExecutingAssembly().Location,
                "RenbeRia.App.SettingsCommand");

            // GetBitmapImage picks the dark-theme variant of the file when Revit uses the dark
            // theme. The same 16x16 image serves as both Image and LargeImage.
            BitmapImage img = GetBitmapImage("pack://application:,,,/RenbeRia_2024;component/Resources/mprSettings_16x16.png");
            pushSettings.Image = img;
            pushSettings.LargeImage = img;
            pushSettings.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrl("mpsettings", "help")));
            pushSettings.AvailabilityClassName = "RenbeRia.App.RibbonButtonAvailability";

            PushButtonData pushFeedback = new PushButtonData(
                "mprFeedback",
                Language.GetItem("ModPlusAPI", "f1"),
                Assembly.GetExecutingAssembly().Location,
                "RenbeRia.App.FeedbackCommand")
            {
                ToolTip = Language.GetItem("ModPlusAPI", "f20"),
                LongDescription = Language.GetItem("ModPlusAPI", "f21")
            };

            img = GetBitmapImage("pack://application:,,,/RenbeRia_2024;component/Resources/mprFeedback_16x16.png");
            pushFeedback.Image = img;
            pushFeedback.LargeImage = img;
            pushFeedback.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrl("feedback", "help")));
            pushFeedback.AvailabilityClassName = "RenbeRia.App.RibbonButtonAvailability";

            // Settings and feedback share one stack.
            ribbonPanel.AddStackedItems(pushSettings, pushFeedback);

            PushButtonData pushFavorites = new PushButtonData(
                "mprFavorites",
                Language.GetItem(LangItem, "h82"),
                Assembly.GetExecutingAssembly().Location,
                "RenbeRia.App.FavoritesCommand")
            {
                ToolTip = Language.GetItem(LangItem, "h80")
            };

            img = GetBitmapImage("pack://application:,,,/RenbeRia_2024;component/Resources/mprFavorites_16x16.png");
            pushFavorites.Image = img;
            pushFavorites.LargeImage = img;
            pushFavorites.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrlBase() + "/help/revit-services/favorites"));
            pushFavorites.AvailabilityClassName = "RenbeRia.App.RibbonButtonAvailability";

            PushButtonData pushTVis = new PushButtonData(
                "mprSetTabsVisibility",
                Language.GetItem(LangItem, "h15"),
                Assembly.GetExecutingAssembly().Location,
                "RenbeRia.App.SetTabsVisibilityCommand")
            {
                ToolTip = Language.GetItem(LangItem, "h16")
            };

            img = GetBitmapImage("pack://application:,,,/RenbeRia_2024;component/Resources/mprSetTabsVisibility_16x16.png");
            pushTVis.Image = img;
            pushTVis.LargeImage = img;
            pushTVis.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, GetHelpUrlBase() + "/help/revit-services/tabsvisibility"));
            // This button uses its own availability class.
            pushTVis.AvailabilityClassName = "RenbeRia.App.SetTabsVisibilityAvailability";

            ribbonPanel.AddStackedItems(pushFavorites, pushTVis);

            return ribbonPanel;
        }

        /// <summary>
        /// Reshapes the main panel. It keeps the first item, collects the combo box and the buttons
        /// in row panels, removes everything after the first item, and adds one row panel with the
        /// buttons, the combo box and the search box, separated by row breaks.
        /// </summary>
        private static void RebuildMainPanel() => SafeExecute.Execute(() =>
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Name != TabName)
                    continue;

                foreach (RibbonPanel panel in tab.Panels)
                {
                    if (panel.Source.Name != TabName)
                        continue;

                    RvtRibbonCombo combo = null;
                    var buttons = new List<Button>();

                    // Buttons are collected only from row panels. The combo box is found among the
                    // top-level items.
                    foreach (RibbonItem sourceItem in panel.Source.Items)
                    {
                        if (sourceItem is RvtRibbonCombo ribbonCombo)
                        {
                            combo = ribbonCombo;
                        }
                        else if (sourceItem is RibbonRowPanel ribbonRowPanel)
                        {
                            buttons.AddRange(ribbonRowPanel.Items.OfType<Button>());
                        }
                    }

                    // Removing from the end down to index 1 keeps the first item, the large user
                    // info button.
                    for (int i = panel.Source.Items.Count - 1; i >= 1; i--)
                    {
                        panel.Source.Items.RemoveAt(i);
                    }

                    var rowPanel = new RibbonRowPanel();
                    foreach (Button ribbonItem in buttons)
                    {
                        rowPanel.Items.Add(ribbonItem);
                    }

                    rowPanel.Items.Add(new RibbonRowBreak());
                    rowPanel.Items.Add(combo);
                    rowPanel.Items.Add(new RibbonRowBreak());
                    // A new search box on every rebuild. CreatePluginSearchTextBox closes the old
                    // popup and detaches the old WPF box first.
                    rowPanel.Items.Add(CreatePluginSearchTextBox());

                    panel.Source.Items.Add(rowPanel);
                }
            }
        });

        /// <summary>
        /// The plugin's main command, labelled with its localized name and linked to its help page.
        /// </summary>
        private static PushButtonData CreatePushButtonData(LoadedPlugin loadedPlugin)
        {
            return CreatePushButtonData(
                loadedPlugin.Name,
                GetPluginLocalName(loadedPlugin.Name),
                GetPluginShortDescription(loadedPlugin.Name),
                loadedPlugin.SmallIconUrl,
                loadedPlugin.BigIconUrl,
                GetPluginFullDescription(loadedPlugin.Name),
                loadedPlugin.ToolTipHelpImage,
                loadedPlugin.Location,
                loadedPlugin.FullClassName,
                GetHelpUrl(loadedPlugin.Name),
                loadedPlugin.AvailabilityClassName);
        }

        /// <summary>
        /// Sub-command i is 0-based. Localization uses i + 1, while the icon, help image and class
        /// lists are indexed by i. The help URL is the parent plugin's.
        /// </summary>
        private static PushButtonData CreatePushButtonData(LoadedPlugin loadedPlugin, int i)
        {
            return CreatePushButtonData(
                loadedPlugin.SubPluginsNames[i],
                GetPluginLocalName(loadedPlugin.Name, i + 1),
                GetPluginShortDescription(loadedPlugin.Name, i + 1),
                loadedPlugin.SubSmallIconsUrl[i],
                loadedPlugin.SubBigIconsUrl[i],
                GetPluginFullDescription(loadedPlugin.Name, i + 1),
                loadedPlugin.SubHelpImages[i],
                loadedPlugin.Location,
                loadedPlugin.SubClassNames[i],
                GetHelpUrl(loadedPlugin.Name),
                GetAvailabilityClassNameForSubCommand(loadedPlugin, i));
        }

        /// <summary>
        /// Image failures are swallowed one at a time, so the button is still created without a bad
        /// icon or tooltip image.
        /// </summary>
        private static PushButtonData CreatePushButtonData(
            string name,
            string lName,
            string description, 
            string img16,
            string img32,
            string fullDescription,
            string helpImage,
            string location,
            string className,
            string helpUrl,
            string availabilityClassName)
        {
            // The tooltip is never null.
            description ??= string.Empty;
            var button = new PushButtonData(name, ConvertLName(lName), location, className)
            {
                ToolTip = description
            };

            if (!string.IsNullOrEmpty(fullDescription))
                button.LongDescription = fullDescription;

            // A bad help image URI leaves the button without a tooltip image.
            try
            {
                if (!string.IsNullOrEmpty(helpImage))
                    button.ToolTipImage = new BitmapImage(new Uri(helpImage, UriKind.RelativeOrAbsolute));
            }
            catch
            {
                // ignore
            }

            try
            {
                button.Image = GetBitmapImage(img16);
            }
            catch
            {
                // ignore
            }

            try
            {
                button.LargeImage = GetBitmapImage(img32);
            }
            catch
            {
                // ignore
            }

            if (!string.IsNullOrEmpty(helpUrl))
                button.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, helpUrl));

            if (!string.IsNullOrEmpty(availabilityClassName))
                button.AvailabilityClassName = availabilityClassName;
            return button;
        }


        #region Локализация имени плагина

        /// <summary>
        /// Falls back to the plugin name when localization returns nothing or the "Localization
        /// error" marker.
        /// </summary>
        private static string GetPluginLocalName(string pluginName)
        {
            string localName = Language.GetPluginLocalName(pluginName);
            if (string.IsNullOrEmpty(localName) || localName == "Localization error")
                return pluginName;

            return localName;
        }

        /// <summary>
        /// Example: plugin "Tool", command 2, with no localization, gives "Tool_2".
        /// </summary>
        private static string GetPluginLocalName(string pluginName, int commandIndex)
        {
            string localName = Language.GetPluginLocalName(pluginName, commandIndex);
            if (string.IsNullOrEmpty(localName) || localName == "Localization error")
                return $"{pluginName}_{commandIndex}";

            return localName;
        }

        /// <summary>
        /// The "Localization error" marker becomes an empty string. Other results, null included,
        /// pass through.
        /// </summary>
        private static string GetPluginShortDescription(string pluginName)
        {
            string localName = Language.GetPluginShortDescription(pluginName);
            return localName == "Localization error" ? string.Empty : localName;
        }

        private static string GetPluginShortDescription(string pluginName, int commandIndex)
        {
            string localName = Language.GetPluginShortDescription(pluginName, commandIndex);
            return localName == "Localization error" ? string.Empty : localName;
        }

        private static string GetPluginFullDescription(string pluginName)
        {
            string localName = Language.GetPluginFullDescription(pluginName);
            return localName == "Localization error" ? string.Empty : localName;
        }

        private static string GetPluginFullDescription(string pluginName, int commandIndex)
        {
            string localName = Language.GetPluginFullDescription(pluginName, commandIndex);
            return localName == "Localization error" ? string.Empty : localName;
        }
        #endregion

        /// <summary>
        /// In the dark theme every ".png" in the URI becomes "_dark.png", so the dark file is
        /// requested next to the light one.
        /// </summary>
        private static BitmapImage GetBitmapImage(string uri)
        {
            // Choose dark icons when Revit UI theme is Dark
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                uri = uri.Replace(".png", "_dark.png");

            var bi = new BitmapImage();
            bi.BeginInit();
            // Embedded color profiles are ignored while decoding.
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            bi.EndInit();
            return bi;
        }

        /// <summary>
        /// Uses the entry for sub-command i when the list reaches index i and the entry is not
        /// empty. Otherwise the plugin's own class is used. With a list of 2 entries and i = 3, the
        /// plugin's class is returned.
        /// </summary>
        private static string GetAvailabilityClassNameForSubCommand(LoadedPlugin loadedPlugin, int i)
        {
            if (loadedPlugin.AvailabilityClassNameForSubCommands != null)
            {
                if (loadedPlugin.AvailabilityClassNameForSubCommands.Count - 1 >= i)
                {
                    string res = loadedPlugin.AvailabilityClassNameForSubCommands[i];
                    return !string.IsNullOrEmpty(res) ? res : loadedPlugin.AvailabilityClassName;
                }

                return loadedPlugin.AvailabilityClassName;
            }

            return loadedPlugin.AvailabilityClassName;
        }

        /// <summary>
        /// True as soon as a Function, directly or inside a StackedPanel, has a loaded plugin or a
        /// loaded SubFunction. AddPanels skips groups for which this is false, so no panel is
        /// created for them.
        /// </summary>
        private static bool ContainsAnyPlugin(XElement group)
        {
            // Если хотя бы один из плагинов для этой группы загружен
            foreach (XElement item in group.Elements())
            {
                if (item.Name == "Function")
                {
                    if (LoadPluginsUtils.LoadedPlugins.Any(x => x.Name.Equals(item.Attribute("Name")?.Value)))
                    {
                        return true;
                    }

                    // Загруженные подфункции выводятся и без родительского плагина
                    if (item.Elements("SubFunction").Any(x => GetLoadedPlugin(x) != null))
                        return true;
                }
                else if (item.Name == "StackedPanel")
                {
                    foreach (XElement func in item.Elements("Function"))
                    {
                        LoadedPlugin loadedPlugin = LoadPluginsUtils.LoadedPlugins.FirstOrDefault(x => x.Name.Equals(func.Attribute("Name")?.Value));
                        if (loadedPlugin != null || func.Elements("SubFunction").Any(x => GetLoadedPlugin(x) != null))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #endregion

        #region Переключение видимости панелей

        private static bool HasTab(string tabName)
        {
            return ComponentManager.Ribbon.Tabs.Any(t => t.Name == tabName);
        }

        private static void AddRibbonComboBox(Autodesk.Revit.UI.RibbonPanel panel)
        {
            // One member per key of PanelVisibilitySettings, followed by "All" and Favorites.
            var comboBoxData = new ComboBoxData("MenuComboBox");

            _changeableMenuComboBox = (ComboBox)panel.AddItem(comboBoxData);

            foreach (string item in PanelVisibilitySettings.Keys)
            {
                // The display text is looked up in the CUI section by the lowercased key, falling
                // back to the key itself.
                string localName = Language.GetItem("CUI", item.ToLower());
                if (string.IsNullOrEmpty(localName))
                    localName = item;

                var member = new ComboBoxMemberData(item, localName);
                _changeableMenuComboBox.AddItem(member);
            }

            string all = Language.GetItem("CUI", "all");
            if (string.IsNullOrEmpty(all))
                all = "All";

            string favorites = Language.GetItem("CUI", "favorites");
            if (string.IsNullOrEmpty(favorites))
                favorites = Favorites;

            // Member names stay the fixed keys "All" and Favorites that ChangePanelsVisibility
            // recognizes. Only the display text is localized.
            ComboBoxMember defaultItem = _changeableMenuComboBox.AddItem(new ComboBoxMemberData("All", all));
            _changeableMenuComboBox.AddItem(new ComboBoxMemberData(Favorites, favorites));

            // Current is set before the handler is attached, so this initial choice does not go
            // through it.
            _changeableMenuComboBox.Current = defaultItem;
            _changeableMenuComboBox.CurrentChanged += ChangeableMenuComboBoxOnCurrentChanged;
        }

        private static void ChangeableMenuComboBoxOnCurrentChanged(object sender, ComboBoxCurrentChangedEventArgs e)
        {
            try
            {
                // Applies the group, saves it as ChangeableMenuName (read on the first tab
                // activation), then raises the switch notification through ModPlus.
                ChangePanelsVisibility(e.NewValue.Name);
                UserConfigFile.SetValue(ConfigSection, "ChangeableMenuName", e.NewValue.Name, true);
                ModPlus.InvokeSwitchableMenuChanged();
            }
            catch (Exception exception)
            {
                ExceptionBox.ShowInExceptionBox(exception);
            }
        }

        /// <summary>
        /// Four cases. "All+Favorites" shows every panel. "All" shows every panel except favorites.
        /// Favorites shows only favorites panels. Any other name shows only the panels listed under
        /// that key, and none when the key is unknown. The main panel is never affected, because
        /// GetModPlusRibbonPanels leaves it out.
        /// </summary>
        private static void ChangePanelsVisibility(string menuName)
        {
            if (menuName == "All+Favorites")
            {
                foreach (RibbonPanel panel in GetModPlusRibbonPanels())
                    panel.IsVisible = true;
            }
            else if (menuName == "All")
            {
                foreach (RibbonPanel panel in GetModPlusRibbonPanels())
                    panel.IsVisible = !panel.Source.Id.StartsWith(ModPlusFavoriteId);
            }
            else if (menuName == Favorites)
            {
                foreach (RibbonPanel panel in GetModPlusRibbonPanels())
                    panel.IsVisible = panel.Source.Id.StartsWith(ModPlusFavoriteId);
            }
            else
            {
                PanelVisibilitySettings.TryGetValue(menuName, out List<string> panelsNames);

                if (panelsNames == null)
                    panelsNames = new List<string>();

                foreach (RibbonPanel panel in GetModPlusRibbonPanels())
                    panel.IsVisible = panelsNames.Contains(panel.Source.Name);
            }

            // The combo width is reapplied, and the main window is asked to lay out again after
            // panels appear or disappear.
            SetComboBoxWidth();
            RefreshRibbonLayout();
        }

        /// <summary>
        /// Lazy list of the plugin tab's panels, without the main panel.
        /// </summary>
        private static IEnumerable<RibbonPanel> GetModPlusRibbonPanels()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab ribbonTab in ribbon.Tabs)
            {
                if (ribbonTab.Name != TabName)
                    continue;

                foreach (RibbonPanel ribbonPanel in ribbonTab.Panels)
                {
                    if (ribbonPanel.Source.Name == TabName)
                        continue;

                    yield return ribbonPanel;
                }
            }
        }

        /// <summary>
        /// Stops at the first combo box found in the main panel. Errors are ignored.
        /// </summary>
        private static void SetComboBoxWidth()
        {
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    if (tab.Name != TabName)
                        continue;

                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.Name != TabName)
                            continue;

                        foreach (RibbonItem item in panel.Source.Items)
                        {
                            if (item is RvtRibbonCombo combo)
                            {
                                combo.MinWidth = MainPanelControlsWidth;
                                combo.Width = MainPanelControlsWidth;
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }
        #endregion

        #region Методы для обработки событий составляющих ленты

        /// <summary>
        /// Same field layout as the Win32 RECT filled by GetClientRect.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Tells whether the window is maximized.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Posts a WM_SIZE message carrying the window's current client size, so the main window
        /// runs its layout again without being resized.
        /// </summary>
        private static void RefreshRibbonLayout()
        {
            IntPtr hWnd = ComponentManager.ApplicationWindow;

            RECT clientRect;
            GetClientRect(hWnd, out clientRect);

            int clientWidth = clientRect.Right - clientRect.Left;
            int clientHeight = clientRect.Bottom - clientRect.Top;
            // WM_SIZE packs the width into the low 16 bits and the height into the high 16 bits.
            // For 1920 x 1017 this is (1017 << 16) | 1920.
            IntPtr lParam = (IntPtr)((clientHeight << 16) | (clientWidth & 0xFFFF));
            int wParam = IsZoomed(hWnd) ? SIZE_MAXIMIZED : SIZE_RESTORED;
            // Posted rather than sent, so it is handled after the current work on the message
            // loop.
            PostMessage(hWnd, WM_SIZE, (IntPtr)wParam, lParam);
        }

        /// <summary>
        /// The theme is read from UIThemeManager rather than from the event arguments.
        /// </summary>
        private static void ApplicationOnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            ChangeIcons(UIThemeManager.CurrentTheme == UITheme.Light);

            RefreshTabIcon();

            UpdatePluginSearchClearImage();
        }

        /// <summary>
        /// Walks the plugin tab's top-level items, row panels, fold panels and menu split buttons.
        /// Inside split buttons only RibbonButton children are switched.
        /// </summary>
        private static void ChangeIcons(bool setLight)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Name != TabName)
                    continue;

                foreach (RibbonPanel panel in tab.Panels)
                {
                    foreach (RibbonItem ribbonItem in panel.Source.Items)
                    {
                        if (ribbonItem is RibbonSplitButton rsb)
                        {
                            ProcessSplitButton(rsb, setLight);
                        }

                        if (ribbonItem is RibbonButton ribbonButton)
                        {
                            SwitchIcon(ribbonButton, setLight);
                        }

                        if (ribbonItem is RibbonRowPanel { Items: { } } ribbonRowPanel)
                        {
                            foreach (RibbonItem rpItem in ribbonRowPanel.Items)
                            {
                                if (rpItem is RibbonButton rowPanelButton)
                                {
                                    SwitchIcon(rowPanelButton, setLight);
                                }

                                if (rpItem is RibbonSplitButton ribbonSplitButton)
                                {
                                    ProcessSplitButton(ribbonSplitButton, setLight);
                                }
                            }
                        }

                        if (ribbonItem is RibbonFoldPanel ribbonFoldPanel)
                        {
                            foreach (RibbonItem foldPanelItem in ribbonFoldPanel.Items)
                            {
                                if (foldPanelItem is RibbonButton foldPanelButton)
                                {
                                    SwitchIcon(foldPanelButton, setLight);
                                }
                            }
                        }

                        // Menu split buttons switch both button and menu item children.
                        if (ribbonItem is RvtMenuSplitButton { Items: { } } rvtMenuSplitButton)
                        {
                            foreach (RibbonItem rItem in rvtMenuSplitButton.Items)
                            {
                                if (rItem is RibbonButton rButton)
                                {
                                    SwitchIcon(rButton, setLight);
                                }

                                if (rItem is RibbonMenuItem rMenuItem)
                                {
                                    SwitchIcon(rMenuItem, setLight);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null split buttons and null item collections are skipped.
        /// </summary>
        private static void ProcessSplitButton(RibbonSplitButton splitButton, bool setLight)
        {
            if (splitButton != null)
            {
                if (splitButton.Items != null)
                {
                    foreach (RibbonItem item in splitButton.Items)
                    {
                        if (item is RibbonButton pulldownButton)
                        {
                            SwitchIcon(pulldownButton, setLight);
                        }
                    }
                }
            }
        }

        private static void SwitchIcon(RibbonItem ribbonItem, bool setLight)
        {
            SwitchSmallIcon(ribbonItem, setLight);
            SwitchLargeIcon(ribbonItem, setLight);
        }

        /// <summary>
        /// Decides by the image's string form, which holds the source URI for images loaded from
        /// one. Switching to light only touches "_dark.png" images, and switching to dark only
        /// plain ones, so repeated calls never stack suffixes.
        /// </summary>
        private static void SwitchSmallIcon(RibbonItem ribbonItem, bool setLight)
        {
            var image = ribbonItem.Image;
            if (image == null)
                return;

            string imagePath = image.ToString();
            // Already in the requested variant.
            if (setLight && !imagePath.Contains("_dark.png"))
                return;

            if (!setLight && imagePath.Contains("_dark.png"))
                return;

            try
            {
                // Example: ".../Icon_16x16.png" becomes ".../Icon_16x16_dark.png" for the dark
                // theme, and back again for light.
                var newImage = new BitmapImage(new Uri(setLight
                    ? imagePath.Replace("_dark.png", ".png")
                    : imagePath.Replace(".png", "_dark.png")));
                ribbonItem.Image = newImage;
            }
            catch
            {
                // When the new URI cannot be built, the previous image is put back.
                ribbonItem.Image = image;
            }
        }

        /// <summary>
        /// Same rules as SwitchSmallIcon, applied to LargeImage.
        /// </summary>
        private static void SwitchLargeIcon(RibbonItem ribbonItem, bool setLight)
        {
            var largeImage = ribbonItem.LargeImage;
            if (largeImage == null)
                return;

            string largeImagePath = largeImage.ToString();
            if (setLight && !largeImagePath.Contains("_dark.png"))
                return;

            if (!setLight && largeImagePath.Contains("_dark.png"))
                return;

            try
            {
                var newImage = new BitmapImage(new Uri(setLight
                    ? largeImagePath.Replace("_dark.png", ".png")
                    : largeImagePath.Replace(".png", "_dark.png")));
                ribbonItem.LargeImage = newImage;
            }
            catch
            {
                ribbonItem.LargeImage = largeImage;
            }
        }

        #endregion

        #region Поиск плагинов по наименованию

        /// <summary>
        /// Создает компактное поле поиска плагинов по наименованию и панели
        /// </summary>
        private static RibbonTextBox CreatePluginSearchTextBox()
        {
            // A rebuilt main panel gets a new box, so the popup and the handlers tied to the
            // previous WPF TextBox are dropped first.
            ClosePluginSearchPopup();
            DetachPluginSearchWpfTextBox();

            // The clear cross works as an image button: it is hidden until there is text, and its
            // command clears the search. Its color follows the current theme.
            _pluginSearchTextBox = new RibbonTextBox
            {
                Id = PluginSearchTextBoxId,
                Prompt = Language.GetItem(LangItem, "plgs1"),
                ShowText = false,
                Width = MainPanelControlsWidth,
                MinWidth = MainPanelControlsWidth,
                IsEmptyTextValid = true,
                SelectTextOnFocus = true,
                Image = CreatePluginSearchClearImage(IsDarkThemeForTabIcon()),
                ImageLocation = RibbonTextBoxImageLocation.InsideRight,
                ShowImage = false,
                ShowImageAsButton = true,
                InvokesCommand = true,
                AcceptTextOnLostFocus = false,
                CommandHandler = new RelayCommand<object>(_ => ClearPluginSearchText())
            };

            // Registering the class handlers is what lets the code find the WPF TextBox rendering
            // this box.
            RegisterPluginSearchClassHandler();

            return _pluginSearchTextBox;
        }

        private static void RegisterPluginSearchClassHandler()
        {
            if (_pluginSearchClassHandlerRegistered)
                return;

            // Loaded and TextChanged are handled for every TextBox in the process and filtered by
            // DataContext. Passing true also delivers events that other handlers already marked
            // handled.
            EventManager.RegisterClassHandler(
                typeof(TextBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnAnyTextBoxLoaded),
                true);
            EventManager.RegisterClassHandler(
                typeof(TextBox),
                TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(OnAnyTextBoxTextChanged),
                true);
            _pluginSearchClassHandlerRegistered = true;
        }
        private static void OnAnyTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the TextBox bound to the current search box is handled.
                if (_pluginSearchTextBox == null || sender is not TextBox textBox || textBox.DataContext != _pluginSearchTextBox)
                    return;

                // Attaches once per WPF instance.
                if (!ReferenceEquals(_pluginSearchWpfTextBox, textBox))
                    AttachPluginSearchWpfTextBox(textBox);

                // Deferred to Loaded priority, so the banner is applied after the current loading
                // work.
                textBox.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    ApplyPluginSearchPromptBanner(textBox)));
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Uses reflection on the concrete TextBox type to find PromptBanner, PromptColorBrush and
        /// Prompt. When any is missing, it returns without change. The prompt text is drawn into a
        /// bitmap and set as PromptBanner through an ImageBrush.
        /// </summary>
        private static void ApplyPluginSearchPromptBanner(TextBox textBox)
        {
            try
            {
                Type type = textBox.GetType();
                PropertyInfo promptBannerProperty = type
                    .GetProperty("PromptBanner", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                PropertyInfo promptColorProperty = type
                    .GetProperty("PromptColorBrush", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                PropertyInfo promptProperty = type
                    .GetProperty("Prompt", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                // PromptBanner must be writable, and the other two only readable.
                if (promptBannerProperty == null || !promptBannerProperty.CanWrite
                                                 || promptColorProperty == null
                                                 || promptProperty == null)
                {
                    return;
                }

                string prompt = promptProperty.GetValue(textBox) as string;
                if (prompt == null || string.IsNullOrEmpty(prompt))
                    return;

                // Uses the prompt color when it is a Brush, otherwise the text foreground.
                var promptBrush = promptColorProperty.GetValue(textBox) as Brush ?? textBox.Foreground;

                var formattedText = new FormattedText(
                    prompt,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(
                        textBox.FontFamily,
                        FontStyles.Normal,
                        FontWeights.Normal,
                        FontStretches.Normal),
                    textBox.FontSize,
                    promptBrush,
                    VisualTreeHelper.GetDpi(textBox).PixelsPerDip);

                var drawingVisual = new DrawingVisual();
                using (DrawingContext ctx = drawingVisual.RenderOpen())
                {
                    // The text starts 2 units from the left edge.
                    ctx.DrawText(formattedText, new Point(2, 0));
                }

                // A 1024x16 bitmap. With left alignment and Stretch.None, the brush shows it
                // unscaled from the left.
                var banner = new RenderTargetBitmap(
                    1024,
                    16,
                    120,
                    96,
                    PixelFormats.Pbgra32);
                banner.Render(drawingVisual);
                banner.Freeze();

                var imageBrush = new ImageBrush(banner)
                {
                    AlignmentX = AlignmentX.Left,
                    Stretch = Stretch.None
                };
                imageBrush.Freeze();

                // The flag surrounds the write and is reset in finally, even when the setter
                // throws.
                _isApplyingPluginSearchPromptBanner = true;
                try
                {
                    promptBannerProperty.SetValue(textBox, imageBrush, null);
                }
                finally
                {
                    _isApplyingPluginSearchPromptBanner = false;
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// When something else replaces PromptBanner, the custom banner is queued again. Changes
        /// made by this code are ignored through the flag.
        /// </summary>
        private static void PluginSearchWpfTextBoxOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isApplyingPluginSearchPromptBanner || e.PropertyName != "PromptBanner"
                                                   || sender is not TextBox textBox)
            {
                return;
            }

            textBox.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                ApplyPluginSearchPromptBanner(textBox)));
        }

        private static void OnAnyTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Only the TextBox bound to the current search box is handled.
                if (_pluginSearchTextBox == null || sender is not TextBox textBox || textBox.DataContext != _pluginSearchTextBox)
                    return;

                // Also attaches here, in case text changes on an instance that was not seen
                // loading.
                if (!ReferenceEquals(_pluginSearchWpfTextBox, textBox))
                    AttachPluginSearchWpfTextBox(textBox);

                // The clear button is shown only while there is text.
                _pluginSearchTextBox.ShowImage = !string.IsNullOrEmpty(textBox.Text);

                // Every change restarts the delay, so the search runs 250 ms after the last
                // keystroke.
                RestartPluginSearchDebounce();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void AttachPluginSearchWpfTextBox(TextBox textBox)
        {
            // Detaching the previous instance first keeps handlers from piling up across
            // instances.
            DetachPluginSearchWpfTextBox();

            _pluginSearchWpfTextBox = textBox;
            _pluginSearchWpfTextBox.PreviewKeyDown += PluginSearchWpfTextBoxOnPreviewKeyDown;
            _pluginSearchWpfTextBox.LostKeyboardFocus += PluginSearchWpfTextBoxOnLostKeyboardFocus;
            if (_pluginSearchWpfTextBox is INotifyPropertyChanged inpc)
                inpc.PropertyChanged += PluginSearchWpfTextBoxOnPropertyChanged;
        }

        private static void DetachPluginSearchWpfTextBox()
        {
            if (_pluginSearchWpfTextBox == null)
                return;

            _pluginSearchWpfTextBox.PreviewKeyDown -= PluginSearchWpfTextBoxOnPreviewKeyDown;
            _pluginSearchWpfTextBox.LostKeyboardFocus -= PluginSearchWpfTextBoxOnLostKeyboardFocus;
            if (_pluginSearchWpfTextBox is INotifyPropertyChanged inpc)
                inpc.PropertyChanged -= PluginSearchWpfTextBoxOnPropertyChanged;

            _pluginSearchWpfTextBox = null;
        }

        /// <summary>
        /// Up, Down and Escape act only while the popup is open. Otherwise they reach the TextBox
        /// as usual.
        /// </summary>
        private static void PluginSearchWpfTextBoxOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                bool isPopupOpen = _pluginSearchPopup?.IsOpen ?? false;
                switch (e.Key)
                {
                    case Key.Down:
                        if (!isPopupOpen)
                            break;

                        _pluginSearchPopupContent.MoveSelection(1);
                        e.Handled = true;
                        break;
                    case Key.Up:
                        if (!isPopupOpen)
                            break;

                        _pluginSearchPopupContent.MoveSelection(-1);
                        e.Handled = true;
                        break;
                    case Key.Escape:
                        if (!isPopupOpen)
                            break;

                        ClosePluginSearchPopup();
                        e.Handled = true;
                        break;
                    // Enter is always handled. If a search is still pending or the popup is
                    // closed, the search runs now. Then, if the popup is open, the selected
                    // available item launches. Because SetItems clears the selection, an Enter
                    // that has just opened the list launches nothing.
                    case Key.Return:
                        e.Handled = true;
                        if ((_pluginSearchDebounceTimer?.IsEnabled ?? false) || !isPopupOpen)
                        {
                            _pluginSearchDebounceTimer?.Stop();
                            RunPluginSearch();
                        }

                        if (_pluginSearchPopup?.IsOpen != true)
                            break;

                        PluginSearchItem selectedItem = _pluginSearchPopupContent.SelectedItem;
                        if (selectedItem?.IsAvailable ?? false)
                            LaunchPluginSearchItem(selectedItem);

                        break;
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Input priority lets the new focus settle first. The popup stays open when focus is back
        /// in the box or the mouse is over the list, so clicking the list does not close it.
        /// </summary>
        private static void PluginSearchWpfTextBoxOnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // Откладываю проверку: фокус мог переместиться в Popup с поиском меню
                _pluginSearchWpfTextBox?.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (_pluginSearchWpfTextBox?.IsKeyboardFocusWithin ?? false)
                        return;

                    if (_pluginSearchPopupContent?.IsMouseOver ?? false)
                        return;

                    ClosePluginSearchPopup();
                }));
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void RestartPluginSearchDebounce()
        {
            // Created once and reused.
            if (_pluginSearchDebounceTimer == null)
            {
                _pluginSearchDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(PluginSearchDebounceMilliseconds)
                };
                _pluginSearchDebounceTimer.Tick += PluginSearchDebounceTimerOnTick;
            }

            // Stop followed by Start restarts the full interval.
            _pluginSearchDebounceTimer.Stop();
            _pluginSearchDebounceTimer.Start();
        }

        private static void PluginSearchDebounceTimerOnTick(object sender, EventArgs e)
        {
            try
            {
                // One-shot: the timer is stopped before searching.
                _pluginSearchDebounceTimer.Stop();
                RunPluginSearch();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void RunPluginSearch()
        {
            // Empty or whitespace-only text closes the popup instead of searching.
            string query = _pluginSearchWpfTextBox?.Text?.Trim();
            if (string.IsNullOrEmpty(query))
            {
                ClosePluginSearchPopup();
                return;
            }

            ShowPluginSearchPopup(FindPluginSearchItems(query));
        }

        /// <summary>
        /// Splits the query on spaces. A command matches when every token appears in its title or
        /// at a word start in its description.
        /// </summary>
        private static List<PluginSearchItem> FindPluginSearchItems(string query)
        {
            string[] tokens = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var items = new List<(PluginSearchItem Item, int Rank)>();
            // Each ribbon item Id is listed only once, at its first occurrence.
            var foundIds = new HashSet<string>(StringComparer.Ordinal);
            // Names of panels hidden by the current group. Their items are flagged, so a launch
            // shows the panel first.
            var hiddenPanelNames = new HashSet<string>(
                GetModPlusRibbonPanels()
                    .Where(p => !p.IsVisible)
                    .Select(GetPluginSearchPanelName),
                StringComparer.Ordinal);

            foreach (Models.Internal.RibbonTab tab in GetAllRibbonCommands(true))
            {
                foreach (Models.Internal.RibbonPanel panel in tab.Panels)
                {
                    foreach (RibbonCommand command in panel.Commands)
                    {
                        RibbonCommandItem rci = command.RibbonCommandItem;
                        // Commands without a handler are skipped, because they cannot be launched.
                        if (rci?.CommandHandler == null || !foundIds.Add(rci.Id))
                            continue;

                        string title = command.Text ?? string.Empty;
                        string description = GetPluginSearchDescription(rci);
                        // Example: for the query "wall tag", the title "Tag Walls" matches through
                        // both tokens. A description with words starting with "wall" and "tag"
                        // would match as well.
                        if (!tokens.All(w => ContainsIgnoreCase(title, w) || ContainsAtWordStart(description, w)))
                            continue;

                        // Only commands that Revit resolves to a command Id are kept, because a
                        // launch posts that Id.
                        if (RevitCommandId.LookupCommandId(rci.Id) == null)
                            continue;

                        // Rank 0 means the title starts with the whole query, rank 1 means every
                        // token is in the title, and rank 2 means some token matched only the
                        // description. For "tag", "Tag Walls" ranks 0 and "Wall Tag" ranks 1.
                        int rank = title.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                            ? 0
                            : tokens.All(w => ContainsIgnoreCase(title, w))
                                ? 1
                                : 2;

                        items.Add((
                            new PluginSearchItem(
                                command,
                                panel.Name,
                                description,
                                IsPluginSearchCommandAvailable(command),
                                hiddenPanelNames.Contains(panel.Name)),
                            rank));
                    }
                }
            }

            // OrderBy is stable, so ribbon order is kept within each rank.
            return items
                .OrderBy(r => r.Rank)
                .Select(r => r.Item)
                .ToList();
        }

        /// <summary>
        /// Содержит ли строка подстроку без учета регистра
        /// </summary>
        internal static bool ContainsIgnoreCase(string source, string value)
            => source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Содержит ли строка подстроку без учета регистра, начинающуюся с начала слова
        /// </summary>
        internal static bool ContainsAtWordStart(string source, string value)
        {
            // Null or empty text never matches.
            if (string.IsNullOrEmpty(source))
                return false;

            // Every occurrence is tried, not only the first. In "retag, tag" the first "tag"
            // follows "e" and fails, and the second follows a space and succeeds.
            for (int index = source.IndexOf(value, StringComparison.OrdinalIgnoreCase);
                 index >= 0;
                 index = source.IndexOf(value, index + 1, StringComparison.OrdinalIgnoreCase))
            {
                if (index == 0 || !char.IsLetterOrDigit(source[index - 1]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same naming rule as GetAllRibbonCommands, so names from both sides compare equal.
        /// </summary>
        private static string GetPluginSearchPanelName(RibbonPanel panel)
        {
            string panelName = panel.Source.Name;
            return string.IsNullOrEmpty(panelName) ? panel.Source.AutomationName : panelName;
        }

        /// <summary>
        /// Uses the tooltip text first (a plain string, or a tooltip whose content is a string),
        /// then Description. Line breaks become spaces so the popup shows one line. Null when
        /// neither exists.
        /// </summary>
        private static string GetPluginSearchDescription(RibbonItem ribbonItem)
        {
            string description = ribbonItem.ToolTip switch
            {
                string toolTipText => toolTipText,
                RibbonToolTipBase toolTip => toolTip.Content as string,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(description))
                description = ribbonItem.Description;

            return description
                ?.Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();
        }

        /// <summary>
        /// CanExecute is asked with the item itself as the parameter, and any exception counts as
        /// unavailable.
        /// </summary>
        private static bool IsPluginSearchCommandAvailable(RibbonCommand command)
        {
            try
            {
                RibbonCommandItem item = command.RibbonCommandItem;
                // No handler means unavailable.
                return item.CommandHandler?.CanExecute(item) ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears both the ribbon model value and the WPF text. When the WPF text actually changes,
        /// TextChanged hides the clear button and restarts the delay, and the search that follows
        /// closes the popup on empty text.
        /// </summary>
        private static void ClearPluginSearchText()
        {
            try
            {
                _pluginSearchDebounceTimer?.Stop();
                ClosePluginSearchPopup();
                if (_pluginSearchTextBox != null)
                    _pluginSearchTextBox.TextValue = string.Empty;

                // The WPF text is cleared separately from the model value.
                if (_pluginSearchWpfTextBox != null)
                    _pluginSearchWpfTextBox.Text = string.Empty;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Redraws the clear cross in the current theme's color after a theme change.
        /// </summary>
        private static void UpdatePluginSearchClearImage()
        {
            try
            {
                if (_pluginSearchTextBox != null)
                    _pluginSearchTextBox.Image = CreatePluginSearchClearImage(IsDarkThemeForTabIcon());
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Two diagonals, 4.5 units in from each corner of a 16-unit square. The transparent square
        /// holds the image bounds at 16x16; without it the bounds would shrink to the cross alone.
        /// </summary>
        private static ImageSource CreatePluginSearchClearImage(bool isDark)
        {
            var brush = new SolidColorBrush(isDark
                ? Color.FromRgb(0xe0, 0xe0, 0xe0)
                : Color.FromRgb(0x50, 0x50, 0x50));
            brush.Freeze();

            const double strokeWidth = 1.5;
            var pen = new Pen(brush, strokeWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();

            const double inset = 4.5;
            const double size = TabIconWidth;
            var cross = new GeometryGroup();
            cross.Children.Add(new LineGeometry(new Point(inset, inset), new Point(size - inset, size - inset)));
            cross.Children.Add(new LineGeometry(new Point(size - inset, inset), new Point(inset, size - inset)));

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(
                Brushes.Transparent,
                null,
                new RectangleGeometry(new Rect(0, 0, size, size))));
            drawing.Children.Add(new GeometryDrawing(null, pen, cross));

            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Needs the WPF TextBox as the placement target. The theme and items are applied on every
        /// show, and the popup opens below the box.
        /// </summary>
        private static void ShowPluginSearchPopup(IReadOnlyList<PluginSearchItem> items)
        {
            if (_pluginSearchWpfTextBox == null)
                return;

            EnsurePluginSearchPopup();
            _pluginSearchPopupContent.ApplyTheme(IsDarkThemeForTabIcon());
            _pluginSearchPopupContent.SetItems(items);
            _pluginSearchPopup.PlacementTarget = _pluginSearchWpfTextBox;
            _pluginSearchPopup.IsOpen = true;
        }

        /// <summary>
        /// Created once and reused across searches and main panel rebuilds. Both events are wired
        /// here, at creation.
        /// </summary>
        private static void EnsurePluginSearchPopup()
        {
            if (_pluginSearchPopup != null)
                return;

            _pluginSearchPopupContent = new PluginSearchPopupContent();
            _pluginSearchPopupContent.LaunchRequested += (_, item) => LaunchPluginSearchItem(item);
            _pluginSearchPopupContent.HighlightRequested += (_, item) => HighlightPluginSearchItem(item);

            // StaysOpen keeps outside clicks from closing it. Escape, lost focus, an empty query
            // and a launch close it instead. Focusable false keeps keyboard focus in the text box.
            _pluginSearchPopup = new Popup
            {
                Child = _pluginSearchPopupContent,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.None,
                Focusable = false
            };
        }

        /// <summary>
        /// Does nothing before the popup exists.
        /// </summary>
        private static void ClosePluginSearchPopup()
        {
            if (_pluginSearchPopup != null)
                _pluginSearchPopup.IsOpen = false;
        }

        /// <summary>
        /// Availability and the command Id are checked again at launch time, because they may have
        /// changed since the search.
        /// </summary>
        private static void LaunchPluginSearchItem(PluginSearchItem item)
        {
            try
            {
                if (!IsPluginSearchCommandAvailable(item.Command))
                    return;

                RevitCommandId id = RevitCommandId.LookupCommandId(item.Command.RibbonCommandItem.Id);
                if (id == null)
                    return;

                // The search is closed, cleared and unfocused before the command is posted.
                ClosePluginSearchPopup();
                ClearPluginSearchText();
                Keyboard.ClearFocus();

                // A visible panel means the command is posted at once. A hidden panel is shown
                // first, and the command is posted once the dispatcher is idle.
                if (!ShowPluginSearchPanelTemporarily(item.PanelName))
                {
                    ModPlus.UiApplication.PostCommand(id);
                    return;
                }

                // Restoring the group sits in finally, so it is scheduled even when posting
                // throws.
                ComponentManager.Ribbon.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    try
                    {
                        try
                        {
                            ModPlus.UiApplication.PostCommand(id);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                    finally
                    {
                        SchedulePluginSearchPanelRestore();
                    }
                }));
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// True only when it actually made a hidden panel visible. Panels are matched by the same
        /// name rule used during the search.
        /// </summary>
        private static bool ShowPluginSearchPanelTemporarily(string panelName)
        {
            if (string.IsNullOrEmpty(panelName))
                return false;

            RibbonPanel panel = GetModPlusRibbonPanels().FirstOrDefault(p => GetPluginSearchPanelName(p) == panelName);
            if (panel == null || panel.IsVisible)
                return false;

            panel.IsVisible = true;
            RefreshRibbonLayout();
            return true;
        }

        /// <summary>
        /// A pending restore is not scheduled twice.
        /// </summary>
        private static void SchedulePluginSearchPanelRestore()
        {
            if (_isPluginSearchPanelRestorePending)
                return;

            _isPluginSearchPanelRestorePending = true;
            try
            {
                // Prefers Revit's Idling event. If subscribing throws, a 2-second timer restores
                // instead.
                ModPlus.UiControlledApplication.Idling += OnPluginSearchPanelRestoreIdling;
            }
            catch (Exception)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PluginSearchRestoreFallbackMilliseconds) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    RestorePluginSearchPanels();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Unsubscribes first, so each schedule restores once.
        /// </summary>
        private static void OnPluginSearchPanelRestoreIdling(object sender, IdlingEventArgs e)
        {
            try
            {
                ModPlus.UiControlledApplication.Idling -= OnPluginSearchPanelRestoreIdling;
            }
            catch (Exception)
            {
                // ignore
            }

            RestorePluginSearchPanels();
        }

        /// <summary>
        /// Clears the pending flag first, so a later launch can schedule again.
        /// </summary>
        private static void RestorePluginSearchPanels()
        {
            try
            {
                _isPluginSearchPanelRestorePending = false;
                // With the tab inactive, nothing is restored here. Tab activation reapplies the
                // group remembered on deactivation.
                if (_tab?.IsActive != true)
                    return;

                string menuName = _changeableMenuComboBox?.Current?.Name;
                if (string.IsNullOrEmpty(menuName))
                    return;

                ChangePanelsVisibility(menuName);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Passes the command's Id as the plugin name, and HighlightItemMatches compares it with
        /// ribbon item Ids.
        /// </summary>
        private static void HighlightPluginSearchItem(PluginSearchItem item)
        {
            try
            {
                HighlightButton(item.PluginName);
            }
            catch (Exception)
            {
                // ignore
            }
        }
        #endregion

        #region Отображение иконки и имени на вкладке

        /// <summary>
        /// Режим отображения вкладки ModPlus на ленте
        /// </summary>
        internal enum TabHeaderMode
        {
            /// <summary>
            /// Иконка и имя вкладки
            /// </summary>
            IconAndTitle = 0,

            /// <summary>
            /// Только имя вкладки
            /// </summary>
            Title = 1,

            /// <summary>
            /// Только иконка
            /// </summary>
            Icon = 2
        }

        /// <summary>
        /// Tag that marks the injected icon Path, so it can be found again and removed.
        /// </summary>
        private const string TabIconTag = "ModPlus.RibbonTabIcon";
        /// <summary>
        /// User config section holding both the header mode and the chosen panel group.
        /// </summary>
        private const string ConfigSection = "Revit";
        private const string TabHeaderModeConfigKey = "RibbonTabHeaderMode";
        /// <summary>
        /// Icon width, and also the size of the search clear cross.
        /// </summary>
        private const double TabIconWidth = 16;
        private const double TabIconTitleGap = 4;
        /// <summary>
        /// Retries stop once the attempt number passes this value.
        /// </summary>
        private const int TabIconMaxAttempts = 12;
        /// <summary>
        /// Attempts below this value retry on the next Background dispatcher pass. From this value
        /// on, each retry waits for TabIconRetryDelay.
        /// </summary>
        private const int TabIconTimerRetryFrom = 2;
        private static readonly TimeSpan TabIconRetryDelay = TimeSpan.FromMilliseconds(120);
        private static readonly Color TabIconDarkThemeColor = Color.FromRgb(0x6f, 0xbc, 0xf0);
        private static readonly Color TabIconLightThemeColor = Color.FromRgb(0x2f, 0x95, 0xdc);
        private const string TabIconPathData =
            "F1 M 4.237,9.998 L 2.316,6.693 L 0.030,10.273 C -0.008,10.332 -0.010,10.407 0.025,10.467 L 2.056,14.044 L 4.232,10.809 C 4.390,10.560 4.392,10.249 4.237,9.998 Z M 3.102,5.411 C 2.968,5.638 2.966,5.919 3.099,6.147 L 7.675,14.044 L 9.860,10.384 C 10.029,10.102 10.031,9.751 9.866,9.466 L 5.327,1.645 L 3.102,5.411 Z M 11.339,1.645 L 15.878,9.466 C 16.043,9.751 16.041,10.102 15.872,10.384 L 13.687,14.044 L 9.110,6.147 C 8.978,5.919 8.979,5.638 9.114,5.411 L 11.339,1.645 Z";
        /// <summary>
        /// Parsed once and frozen.
        /// </summary>
        private static Geometry _tabIconGeometry;
        /// <summary>
        /// Weak references, so these static fields do not keep an icon or ribbon alive.
        /// </summary>
        private static WeakReference<Path> _tabIconRef;
        private static WeakReference<RibbonControl> _tabIconWatchedRibbon;
        /// <summary>
        /// Keeps at most one retry scheduled at a time.
        /// </summary>
        private static bool _tabIconRetryPending;

        /// <summary>
        /// Cache of the configured mode, filled on first read.
        /// </summary>
        private static TabHeaderMode? _tabHeaderMode;
        /// <summary>
        /// The header panel's original orientation and alignment, captured on the first injection
        /// and restored by ResetTabHeader.
        /// </summary>
        private static Orientation? _tabPanelOrientation;
        private static HorizontalAlignment? _tabPanelAlignment;
        /// <summary>
        /// The mode last applied to the header, compared in ApplyTabHeader to skip repeated work.
        /// </summary>
        private static TabHeaderMode? _appliedTabHeaderMode;

        /// <summary>
        /// Режим отображения вкладки ModPlus
        /// </summary>
        internal static TabHeaderMode TabHeaderDisplayMode
        {
            // Read from the config on first use. The setter stores and saves the value without
            // touching the ribbon.
            get => _tabHeaderMode ?? (_tabHeaderMode = ReadTabHeaderMode()).Value;
            set
            {
                _tabHeaderMode = value;
                UserConfigFile.SetValue(ConfigSection, TabHeaderModeConfigKey, value.ToString(), true);
            }
        }

        /// <summary>
        /// IconAndTitle shows both parts, Title hides the icon, and Icon hides the title.
        /// </summary>
        private static bool IsTabIconVisible => TabHeaderDisplayMode != TabHeaderMode.Title;

        private static bool IsTabTitleVisible => TabHeaderDisplayMode != TabHeaderMode.Icon;

        private static TabHeaderMode ReadTabHeaderMode()
        {
            string value = UserConfigFile.GetValue(ConfigSection, TabHeaderModeConfigKey);
            // Enum.TryParse also accepts numbers such as "7", so IsDefined rejects values outside
            // the enum. Missing or invalid values give IconAndTitle.
            return Enum.TryParse(value, out TabHeaderMode mode) && Enum.IsDefined(typeof(TabHeaderMode), mode)
                ? mode
                : TabHeaderMode.IconAndTitle;
        }

        internal static void ApplyTabHeader() => ApplyTabHeader(TabName);

        internal static void ApplyTabHeader(string tabName)
        {
            // A blank tab name is ignored.
            if (string.IsNullOrWhiteSpace(tabName))
                return;

            // Title-only mode removes any injected icon and restores the header.
            if (!IsTabIconVisible)
            {
                ResetTabHeader();
                return;
            }

            // Nothing to do when the same mode is applied and its icon is still shown.
            if (_appliedTabHeaderMode == TabHeaderDisplayMode && IsTabIconAlive())
                return;

            TryApplyTabHeader(tabName, 0);
        }

        /// <summary>
        /// Обновляет цвет иконки вкладки или применяет заголовок вкладки заново
        /// </summary>
        internal static void RefreshTabIcon()
        {
            // A live icon only has its fill recolored. A detached icon is forgotten, and the
            // header is applied again.
            if (_tabIconRef != null && _tabIconRef.TryGetTarget(out Path icon))
            {
                if (PresentationSource.FromVisual(icon) != null)
                {
                    icon.Fill = CreateTabIconBrush();
                    return;
                }

                _tabIconRef = null;
            }

            ApplyTabHeader();
        }

        internal static void ResetTabHeader()
        {
            try
            {
                // Removes the tracked icon and any tagged paths still in the header panel,
                // restores the saved orientation and alignment, and shows the title again.
                if (_tabIconRef != null && _tabIconRef.TryGetTarget(out Path icon))
                    DetachTabIcon(icon);

                _tabIconRef = null;
                // Recording Title as applied means a later ApplyTabHeader in an icon mode does not
                // take its early return.
                _appliedTabHeaderMode = TabHeaderMode.Title;

                Panel panel = FindTabHeaderPanel(TabName);
                if (panel == null)
                    return;

                foreach (Path item in panel.Children.OfType<Path>().Where(x => Equals(x.Tag, TabIconTag)).ToList())
                    DetachTabIcon(item);

                if (panel is StackPanel stackPanel && _tabPanelOrientation.HasValue)
                    stackPanel.Orientation = _tabPanelOrientation.Value;

                if (_tabPanelAlignment.HasValue)
                    panel.HorizontalAlignment = _tabPanelAlignment.Value;

                SetTabTitleVisibility(panel, true);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Unloaded is unhooked before removal, so taking the icon out does not trigger the retry
        /// in TabIconOnUnloaded.
        /// </summary>
        private static void DetachTabIcon(Path icon)
        {
            icon.Unloaded -= TabIconOnUnloaded;
            if (icon.Parent is Panel parent)
                parent.Children.Remove(icon);
        }

        /// <summary>
        /// An icon counts as alive only while it is connected to a PresentationSource. A dead
        /// reference is cleared.
        /// </summary>
        private static bool IsTabIconAlive()
        {
            if (_tabIconRef != null && _tabIconRef.TryGetTarget(out Path icon))
            {
                if (PresentationSource.FromVisual(icon) != null)
                    return true;

                _tabIconRef = null;
            }

            return false;
        }

        /// <summary>
        /// Each failure to find the header panel schedules the next attempt, up to
        /// TabIconMaxAttempts. Exceptions are ignored.
        /// </summary>
        private static void TryApplyTabHeader(string tabName, int attempt)
        {
            try
            {
                if (!IsTabIconVisible)
                    return;

                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                    return;

                // Ribbon size changes schedule a retry whenever the icon is gone.
                WatchRibbonForTabIcon(ribbon);

                Panel panel = FindTabHeaderPanel(tabName);
                // The tab button may not be in the visual tree yet, so the next attempt is
                // scheduled.
                if (panel == null)
                {
                    ScheduleTabIconRetry(ribbon.Dispatcher, tabName, attempt + 1);
                    return;
                }

                InjectTabIcon(panel);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Null when the tab or its header button cannot be found.
        /// </summary>
        private static Panel FindTabHeaderPanel(string tabName)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            RibbonTab tab = ribbon?.Tabs.FirstOrDefault(t => t.Name == tabName);
            if (tab == null)
                return null;

            FrameworkElement button = FindTabIconButton(ribbon, tab, tabName);
            return button == null ? null : FindTabIconContentPanel(button);
        }

        /// <summary>
        /// Subscribes once per ribbon instance. The -= before += prevents a double subscription on
        /// the same ribbon.
        /// </summary>
        private static void WatchRibbonForTabIcon(RibbonControl ribbon)
        {
            if (_tabIconWatchedRibbon != null && _tabIconWatchedRibbon.TryGetTarget(out RibbonControl watched)
                && ReferenceEquals(watched, ribbon))
            {
                return;
            }

            ribbon.SizeChanged -= RibbonOnSizeChangedForTabIcon;
            ribbon.SizeChanged += RibbonOnSizeChangedForTabIcon;
            _tabIconWatchedRibbon = new WeakReference<RibbonControl>(ribbon);
        }

        /// <summary>
        /// Only acts when the icon should be shown and is currently missing. It then starts from
        /// the timed retries.
        /// </summary>
        private static void RibbonOnSizeChangedForTabIcon(object sender, SizeChangedEventArgs e)
        {
            if (!IsTabIconVisible || IsTabIconAlive())
                return;

            ScheduleTabIconRetry(((RibbonControl)sender).Dispatcher, TabName, TabIconTimerRetryFrom);
        }

        /// <summary>
        /// Example: attempts 0 and 1 run on the next Background pass, and attempts 2 to 12 each
        /// wait 120 ms. That gives at most 11 timed waits, about 1.3 s, before giving up.
        /// </summary>
        private static void ScheduleTabIconRetry(Dispatcher dispatcher, string tabName, int attempt)
        {
            if (attempt > TabIconMaxAttempts || dispatcher == null || _tabIconRetryPending)
                return;

            _tabIconRetryPending = true;

            // Early attempts go through the dispatcher queue without a delay.
            if (attempt < TabIconTimerRetryFrom)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _tabIconRetryPending = false;
                    TryApplyTabHeader(tabName, attempt);
                }));

                return;
            }

            var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TabIconRetryDelay
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _tabIconRetryPending = false;
                // A timed retry is dropped when the icon was restored meanwhile.
                if (IsTabIconAlive())
                    return;

                TryApplyTabHeader(tabName, attempt);
            };
            timer.Start();
        }

        /// <summary>
        /// Добавляет иконку и оптимизирует выравнивание и ориентацию контента кнопки 
        /// вкладки для компактного размещения
        /// </summary>
        /// <param name="panel">Содержимое кнопки вкладки</param>
        private static void InjectTabIcon(Panel panel)
        {
            // The applied mode is recorded before the panel changes, so a later ApplyTabHeader
            // with a live icon returns early.
            bool hideTitle = !IsTabTitleVisible;
            _appliedTabHeaderMode = TabHeaderDisplayMode;

            // The original alignment and orientation are captured only once (??=), so later calls
            // never overwrite them with values this method has set.
            _tabPanelAlignment ??= panel.HorizontalAlignment;

            if (panel is StackPanel stackPanel)
            {
                _tabPanelOrientation ??= stackPanel.Orientation;
                stackPanel.Orientation = Orientation.Horizontal;
            }

            // Centered when only the icon shows, otherwise the original alignment.
            panel.HorizontalAlignment = hideTitle
                ? HorizontalAlignment.Center
                : _tabPanelAlignment.Value;

            SetTabTitleVisibility(panel, !hideTitle);

            foreach (FrameworkElement child in panel.Children.OfType<FrameworkElement>())
                child.VerticalAlignment = VerticalAlignment.Center;

            // The gap is added only when the title follows the icon.
            var iconMargin = hideTitle
                ? new Thickness(0)
                : new Thickness(0, 0, TabIconTitleGap, 0);

            // An icon already in the panel is updated in place instead of being added again.
            var existing = panel.Children.OfType<Path>().FirstOrDefault(x => Equals(x.Tag, TabIconTag));
            if (existing != null)
            {
                existing.Fill = CreateTabIconBrush();
                existing.Margin = iconMargin;
                TrackTabIcon(existing);
                return;
            }

            // The cached frozen geometry is shared by every icon instance.
            Geometry geometry = GetTabIconGeometry();
            Rect bounds = geometry.Bounds;
            // Width is fixed at 16, and the height follows the geometry's aspect ratio: bounds
            // twice as wide as they are high give a height of 8. The icon takes no hit testing or
            // focus, so clicks reach the tab button.
            var icon = new Path
            {
                Data = geometry,
                Stretch = Stretch.Uniform,
                Width = TabIconWidth,
                Height = TabIconWidth * bounds.Height / bounds.Width,
                Fill = CreateTabIconBrush(),
                Margin = iconMargin,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Focusable = false,
                IsHitTestVisible = false,
                Tag = TabIconTag
            };

            // Inserted first, so it sits before the title.
            panel.Children.Insert(0, icon);
            TrackTabIcon(icon);
        }

        /// <summary>
        /// Показывает или скрывает имя вкладки в заголовке
        /// </summary>
        /// <param name="panel">Панель с заголовком вкладки на ленте Revit</param>
        /// <param name="visible">Отображать имя вкладки</param>
        private static void SetTabTitleVisibility(Panel panel, bool visible)
        {
            // Prefers the TextBlock named mContent, otherwise the first TextBlock found
            // depth-first. Nothing changes when there is none.
            TextBlock content = FindTabIconDescendant<TextBlock>(panel, "mContent")
                                ?? FindTabIconDescendant<TextBlock>(panel, null);
            if (content != null)
                content.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The -= before += keeps a single subscription even when the same icon is tracked again.
        /// </summary>
        private static void TrackTabIcon(Path icon)
        {
            _tabIconRef = new WeakReference<Path>(icon);
            icon.Unloaded -= TabIconOnUnloaded;
            icon.Unloaded += TabIconOnUnloaded;
        }

        /// <summary>
        /// When the icon leaves the tree, the tracked reference is cleared and a timed retry is
        /// scheduled.
        /// </summary>
        private static void TabIconOnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Path icon)
                return;

            icon.Unloaded -= TabIconOnUnloaded;
            if (_tabIconRef != null && _tabIconRef.TryGetTarget(out Path tracked)
                                   && ReferenceEquals(tracked, icon))
            {
                _tabIconRef = null;
            }

            ScheduleTabIconRetry(icon.Dispatcher, TabName, TabIconTimerRetryFrom);
        }

        /// <summary>
        /// Parsed from TabIconPathData on first use, then reused.
        /// </summary>
        private static Geometry GetTabIconGeometry()
        {
            if (_tabIconGeometry != null)
                return _tabIconGeometry;

            Geometry geometry = Geometry.Parse(TabIconPathData);
            geometry.Freeze();
            _tabIconGeometry = geometry;
            return geometry;
        }

        /// <summary>
        /// A new frozen brush per call, in the color matching the current theme.
        /// </summary>
        private static Brush CreateTabIconBrush()
        {
            var brush = new SolidColorBrush(IsDarkThemeForTabIcon()
                ? TabIconDarkThemeColor
                : TabIconLightThemeColor);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Also decides the search popup's theme and the clear cross color.
        /// </summary>
        private static bool IsDarkThemeForTabIcon()
        {
            return UIThemeManager.CurrentTheme == UITheme.Dark;
        }

        /// <summary>
        /// Breadth-first search for elements whose runtime type name is RibbonTabButton. A
        /// DataContext equal to the tab returns at once. Otherwise the first button whose mContent
        /// text equals the tab name exactly is returned.
        /// </summary>
        private static FrameworkElement FindTabIconButton(
            DependencyObject root,
            RibbonTab tab,
            string tabName)
        {
            FrameworkElement titleMatch = null;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                // Matched by type name.
                if (current is FrameworkElement fe && fe.GetType().Name == "RibbonTabButton")
                {
                    if (ReferenceEquals(fe.DataContext, tab))
                        return fe;

                    // Only the first title match is kept, and the search goes on for a DataContext
                    // match.
                    if (titleMatch == null
                        && FindTabIconDescendant<TextBlock>(fe, "mContent") is { } textBlock
                        && string.Equals(textBlock.Text, tabName, StringComparison.Ordinal))
                    {
                        titleMatch = fe;
                    }
                }

                if (current is Visual || current is Visual3D)
                {
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int i = 0; i < count; i++)
                        queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }

            return titleMatch;
        }

        /// <summary>
        /// Prefers the StackPanel named mStackPanel, otherwise the parent of the title TextBlock
        /// when that parent is a Panel.
        /// </summary>
        private static Panel FindTabIconContentPanel(DependencyObject tabButton)
        {
            if (FindTabIconDescendant<StackPanel>(tabButton, "mStackPanel") is { } named)
                return named;

            TextBlock content = FindTabIconDescendant<TextBlock>(tabButton, "mContent")
                                ?? FindTabIconDescendant<TextBlock>(tabButton, null);
            return VisualTreeHelper.GetParent(content) as Panel;
        }

        /// <summary>
        /// Depth-first, checking the root itself first. A null name accepts any element of type T.
        /// </summary>
        private static T FindTabIconDescendant<T>(DependencyObject root, string name)
            where T : FrameworkElement
        {
            if (root == null)
                return null;

            if (root is T typed && (name == null || typed.Name == name))
                return typed;

            if (root is not Visual && root is not Visual3D)
                return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                T match = FindTabIconDescendant<T>(child, name);
                if (match != null)
                    return match;
            }

            return null;
        }
        #endregion
    }
}
