/*
 * Adds multi-row layout, sorting, per-document grouping, colouring and a custom context menu to
 * Revit's document tabs, all inside the AvalonDock DockingManager that hosts them. The constructor
 * captures Revit's own pane style, builds light and dark multi-row variants from it, and hooks the
 * document, view, theme and mouse events. Initialize must run first because it loads Settings,
 * which most other members read. After that, each hooked event queues a single Idling pass. That
 * pass refreshes the cached document titles, regroups the tabs, and schedules Colorize and
 * BuildContextMenu on the UI dispatcher. Colour rules are cached per document pointer in
 * _cachedColorRules, and that cache is cleared on Initialize, on a theme change and per document
 * on closing.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using global::ModPlus.GongSolutions.Wpf.DragDrop.Utilities;
    using ModPlusAPI;
    using ModPlusAPI.IO;
    using ModPlusAPI.Services;
    using RenbeRia.Enums;
    using RenbeRia.Models.Internal;
    using RenbeRia.View.Internal;
    using UIFramework;
    using Xceed.Wpf.AvalonDock;
    using Xceed.Wpf.AvalonDock.Controls;
    using Xceed.Wpf.AvalonDock.Layout;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using Color = System.Windows.Media.Color;
    using Control = System.Windows.Controls.Control;
    using Matrix = System.Windows.Media.Matrix;
    using Size = System.Windows.Size;

    /// <inheritdoc />
    internal class TabsService : BaseTabsService
    {
        /// <summary>
        /// Localization section passed to Language.GetItem for every context menu header and
        /// tooltip; the tcmN values are item keys within it.
        /// </summary>
        private const string RevitDlls = "RevitDlls";

        /// <summary>
        /// Маркер имени цветовой схемы, обозначающий схему для тёмной темы.
        /// Используется автоматической синхронизацией цветовой схемы с темой Revit.
        /// </summary>
        private const string DarkColorizeSchemeMarker = "(Dark Theme)";

        /// <summary>
        /// Имя цветовой схемы по умолчанию для светлой темы Revit
        /// </summary>
        private const string DefaultLightColorizeSchemeName = "Rainbow Pastels";

        /// <summary>
        /// The DockingManager returned by GetDockingManager; every pane-style swap and the mouse-up
        /// hook target this one instance.
        /// </summary>
        private readonly DockingManager _dockingManager;
        /// <summary>
        /// Revit's own pane style, read in the constructor before anything changes it. It is the
        /// BasedOn parent of both multi-row styles and the value put back when multi-row is turned
        /// off.
        /// </summary>
        private readonly Style _documentPaneControlSourceStyle;
        /// <summary>
        /// Built by CreateStyles. If building fails these stay null, and ChangeMultiRowState checks
        /// for null before assigning them.
        /// </summary>
        private Style _documentPaneControlMultiRowLightStyle;
        private Style _documentPaneControlMultiRowDarkStyle;
        /// <summary>
        /// Mirrors Revit's current theme. It is set in the constructor and in
        /// UiApplicationOnThemeChanged, and picks the multi-row variant, the default tab brushes
        /// and the scheme sync direction.
        /// </summary>
        private bool _isDarkTheme;

        /// <summary>
        /// Dispatcher of Revit's main window, or of the constructing thread as a fallback; it may
        /// be null, hence the null-conditional BeginInvoke calls.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Becomes true on the first ViewActivated and stays true, so the sort order is applied
        /// from that handler only once; later sorting comes from Initialize.
        /// </summary>
        private bool _firstViewActivated;

        /// <summary>
        /// Кэшированные цветовые правила по указателю документа
        /// </summary>
        private readonly Dictionary<long, ColorRule> _cachedColorRules;

        /// <summary>
        /// Style элемента управления закрытием вкладки до нашего изменения. Применяется для колоризации вкладок
        /// </summary>
        private Style _tabCloseButtonDefaultStyle;

        /// <summary>
        /// Название документа. Key - IntPtr (long) указатель на документ (для сравнения вкладок)
        /// </summary>
        private readonly Dictionary<long, string> _documentTitles = new Dictionary<long, string>();
        /// <summary>
        /// Reads and writes TabsSettings under the "RevitTabsSettings" key via LoadSettings and
        /// SaveSettings.
        /// </summary>
        private readonly UserSettingsService _userSettingsService;
        /// <summary>
        /// Ascending sort on the tab ToolTip, used when the tab collection view is not a
        /// ListCollectionView and so cannot take _tabComparer.
        /// </summary>
        private readonly SortDescription _sortDescription;
        /// <summary>
        /// Compares tabs by ToolTip text; it is set as CustomSort on ListCollectionView tab
        /// collections when sorting by document name is on.
        /// </summary>
        private readonly IComparer _tabComparer;

        // Светлая схема цветов для вкладок
        private readonly SolidColorBrush _lightThemeActiveTabBackground = Brushes.White;
        /// <summary>
        /// Theme default brushes are used only for the border colouring zones: the tab keeps a
        /// neutral background and text while the rule colour goes to the border.
        /// </summary>
        private readonly SolidColorBrush _lightThemeInactiveTabBackground = (SolidColorBrush)new BrushConverter().ConvertFromString("#cccccc");
        private readonly SolidColorBrush _lightThemeTabTextColor = Brushes.Black;

        // Тёмная цветовая схема
        private readonly SolidColorBrush _darkThemeActiveTabBackground = (SolidColorBrush)new BrushConverter().ConvertFromString("#222933");
        /// <summary>
        /// Dark theme counterparts, chosen by the Get...Default... helpers whenever _isDarkTheme is
        /// true.
        /// </summary>
        private readonly SolidColorBrush _darkThemeInactiveTabBackground = (SolidColorBrush)new BrushConverter().ConvertFromString("#454f61");
        private readonly SolidColorBrush _darkThemeTabTextColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#f5f5f5");

        /// <summary>
        /// Был ли хоть раз активирован функционал окрашивания вкладок
        /// </summary>
        private bool _coloringWasActivated;

        // Стили размеров вкладок.
        // Кэшируются по (активная увеличена, непрозрачность неактивных)
        private readonly Dictionary<(bool Resized, double Opacity), Style> _tabSizeStyleCache =
            new Dictionary<(bool Resized, double Opacity), Style>();

        /// <summary>
        /// The TabItem style in force before any size style was applied. It is captured once, from
        /// the first tab that passes through CaptureOriginalTabItemStyle.
        /// </summary>
        private Style _originalTabItemStyle;
        /// <summary>
        /// Guards the one-time capture so later tabs, which already carry the size style, do not
        /// overwrite the original.
        /// </summary>
        private bool _originalTabItemStyleCaptured;
        /// <summary>
        /// True when the original was a local Style value, which then has to be put back; false
        /// when it came from an implicit resource, so clearing the local value restores it.
        /// </summary>
        private bool _originalTabItemStyleWasLocal;

        /// <summary>
        /// Initializes a new instance of the <see cref="TabsService"/> class
        /// </summary>
        /// <param name="uiApplication"><see cref="UIApplication"/></param>
        /// <param name="uiControlledApplication"><see cref="UIControlledApplication"/></param>
        public TabsService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
            : base(uiApplication, uiControlledApplication)
        {
            // Settings storage must exist before Initialize calls LoadSettings.
            _userSettingsService = new UserSettingsService("RevitTabsSettings");
            // Takes the dispatcher of Revit's main window when an HwndSource can be found for it;
            // otherwise uses the current thread's dispatcher, which may be null.
            _dispatcher = System.Windows.Interop.HwndSource.FromHwnd(
                Autodesk.Windows.ComponentManager.ApplicationWindow)?.Dispatcher
                          ?? Dispatcher.FromThread(Thread.CurrentThread);
            // The docking manager and its current style are read before any style change, so
            // _documentPaneControlSourceStyle holds Revit's unmodified pane style.
            _dockingManager = GetDockingManager();
            _documentPaneControlSourceStyle = _dockingManager.DocumentPaneControlStyle;
            // A tab drag or click inside the docking manager can reorder tabs, so a mouse-up
            // schedules regrouping.
            _dockingManager.PreviewMouseLeftButtonUp += DockingManagerOnPreviewMouseLeftButtonUp;

            // При проекте, добавленном любым другим способом
            UiApplication.ViewActivated += UiApplicationOnViewActivated;
            // Opening, creating and saving a document can add tabs or change titles. Each of these
            // events queues one Idling pass instead of doing the work inside the event. The
            // lambdas cannot be unsubscribed later.
            UiApplication.Application.DocumentOpened += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            UiApplication.Application.DocumentCreated += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            UiApplication.Application.DocumentSaving += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            UiApplication.Application.DocumentSavingAs += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            UiApplication.Application.DocumentSavedAs += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            UiApplication.Application.DocumentSaved += (_, _) => UiControlledApplication.Idling += UiControlledApplicationOnIdling;
            // Closing is handled at once so that the cached rule and title for the closing
            // document's pointer are dropped.
            UiApplication.Application.DocumentClosing += ApplicationOnDocumentClosing;

            UiApplication.ThemeChanged += UiApplicationOnThemeChanged;
            // The initial theme is read here because CreateStyles and later style choices depend
            // on it.
            _isDarkTheme = UIThemeManager.CurrentTheme == UITheme.Dark;

            _cachedColorRules = new Dictionary<long, ColorRule>();

            // Runs after _documentPaneControlSourceStyle is set, because both multi-row styles are
            // derived from it.
            CreateStyles();

            // Both sort objects are created once so SetSortOrder can compare by reference to tell
            // whether its own sort is already installed.
            _sortDescription = new SortDescription("ToolTip", ListSortDirection.Ascending);
            _tabComparer = new TabToolTipComparer(new OrdinalStringComparer());
        }

        /// <summary>
        /// Tabs service settings
        /// </summary>
        public TabsSettings Settings { get; private set; }

        /// <summary>
        /// Используется ли тёмная тема Revit
        /// </summary>
        public bool IsDarkTheme => _isDarkTheme;

        /// <summary>
        /// Получение названия документа по указателю на него. Используется чтобы определить,
        /// изменилось ли наименование вкладки и требуется ли новый расчет.
        /// Если документ (его указатель) отсутствует, то считается, что наименование документа изменилось,
        /// и будет сделан новый расчет для этого документа.
        /// </summary>
        /// <param name="documentPointer">Указатель на документ</param>
        public string GetDocumentTitle(long documentPointer)
        {
            // Returns null for an unknown pointer, which callers treat as a changed title.
            // Example: after a document closes its pointer is removed, so a lookup returns null.
            return _documentTitles.TryGetValue(documentPointer, out string title) ? title : null;
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        public void Initialize()
        {
            // Order matters: Settings must be loaded before every following call, since each reads
            // it.
            Settings = LoadSettings();
            RefreshDocumentTitles();
            ChangeMultiRowState();
            SetSortOrder();
            GroupTabsByDocument();
            // When the custom menu is off, menus left over from an earlier build are removed; when
            // it is on, they are rebuilt on the next Idling pass.
            if (!Settings.ActiveTabContextMenu)
            {
                ResetTabsContextMenu();
            }

            // The flag is only ever set, never cleared. After colouring has been on once, Colorize
            // keeps running even if ColorizeTabs is later turned off, so its else branch can
            // restore the default colours.
            if (Settings.ColorizeTabs)
                _coloringWasActivated = true;

            // Settings may have changed the scheme or mode, so every document's rule is
            // recalculated. Colorize is queued at Render priority on the UI dispatcher rather than
            // run inline.
            _cachedColorRules.Clear();
            _dispatcher?.BeginInvoke(new Action(Colorize), DispatcherPriority.Render);
        }

        /// <summary>
        /// Load settings
        /// </summary>
        /// <returns></returns>
        public TabsSettings LoadSettings()
        {
            // Any failure reading stored settings, such as missing or unreadable data, falls back
            // to a default TabsSettings instead of propagating.
            try
            {
                return _userSettingsService.Get<TabsSettings>();
            }
            catch (Exception)
            {
                return new TabsSettings();
            }
        }

        /// <summary>
        /// Save settings
        /// </summary>
        /// <param name="settings"><see cref="TabsSettings"/></param>
        public void SaveSettings(TabsSettings settings)
        {
            // Custom colour schemes are saved by the settings object first; then the whole object
            // is stored through SafeExecute.Execute.
            settings.SaveCustomColorSchemes();
            SafeExecute.Execute(() => _userSettingsService.Set(settings));
        }

        /// <summary>
        /// Builds the two multi-row pane styles from Revit's style by round-tripping it through
        /// XAML text. _documentPaneControlSourceStyle must already be set.
        /// </summary>
        private void CreateStyles()
        {
            SafeExecute.Execute(() =>
            {
                #region Multi-row

                // XamlWriter turns the live style into XAML text so its template can be edited as
                // XML.
                string styleXaml = XamlWriter.Save(_documentPaneControlSourceStyle);

                XElement original = XElement.Parse(styleXaml);
                // Declares the mpcontrols prefix so the rewritten XAML can refer to
                // MultiRowDocumentPaneTabPanel in this namespace and the assembly named in the
                // string.
                original.SetAttributeValue(XNamespace.Xmlns + "mpcontrols", "clr-namespace:RenbeRia.Services.Internal;assembly=RenbeRia_2024");
                // The element named mMenuDropDownButton, if present, is collapsed in both
                // variants.
                var hiddenButton = original.Descendants().FirstOrDefault(e => e.Attribute("Name")?.Value == "mMenuDropDownButton");
                hiddenButton?.SetAttributeValue("Visibility", "Collapsed");
                styleXaml = original.ToString();
                // The template's tab panel type is swapped for the multi-row panel by plain text
                // replacement on the serialized XAML.
                styleXaml = styleXaml.Replace("xcad:DocumentPaneTabPanel", "mpcontrols:MultiRowDocumentPaneTabPanel");
                // The two colour literals are swapped in opposite directions, so the dark variant
                // holds only one of them and the light variant only the other. The dark text is
                // taken before the light replacement changes styleXaml.
                string darkStyleXaml = styleXaml.Replace("#663C3C3C", "#66F5F5F5");
                styleXaml = styleXaml.Replace("#66F5F5F5", "#663C3C3C");

                // The parsed light style is used only as a source for its Template value; the
                // style actually applied is built below.
                var multiRowLight = (Style)XamlReader.Parse(styleXaml);
                // The new style is based on Revit's style and copies each of its setters. Only the
                // Template setter's value is taken from the parsed multi-row variant, so every
                // other setter value stays the original object.
                _documentPaneControlMultiRowLightStyle = new Style(typeof(LayoutDocumentPaneControl))
                {
                    BasedOn = _documentPaneControlSourceStyle,
                };
                foreach (var setter in _documentPaneControlSourceStyle.Setters.OfType<Setter>())
                {
                    object value = setter.Value;
                    if (setter.Property.Equals(Control.TemplateProperty))
                    {
                        // First throws if the parsed style has no setter for the Template
                        // property; that aborts the rest of this build.
                        value = multiRowLight.Setters.OfType<Setter>().First(s => s.Property.Equals(setter.Property)).Value;
                    }

                    _documentPaneControlMultiRowLightStyle.Setters.Add(new Setter(setter.Property, value, setter.TargetName));
                }

                // Same construction for the dark variant, using the XAML with the dark colour
                // replacement.
                var multiRowDark = (Style)XamlReader.Parse(darkStyleXaml);
                _documentPaneControlMultiRowDarkStyle = new Style(typeof(LayoutDocumentPaneControl))
                {
                    BasedOn = _documentPaneControlSourceStyle,
                };
                foreach (var setter in _documentPaneControlSourceStyle.Setters.OfType<Setter>())
                {
                    object value = setter.Value;
                    if (setter.Property.Equals(Control.TemplateProperty))
                    {
                        value = multiRowDark.Setters.OfType<Setter>().First(s => s.Property.Equals(setter.Property)).Value;
                    }

                    _documentPaneControlMultiRowDarkStyle.Setters.Add(new Setter(setter.Property, value, setter.TargetName));
                }
                #endregion
            });
        }

        /// <summary>
        /// Applies the multi-row style that matches the current theme, or restores Revit's style,
        /// assigning DocumentPaneControlStyle only when the value actually differs.
        /// </summary>
        private void ChangeMultiRowState()
        {
            if (Settings.MultiRow)
            {
                if (_isDarkTheme)
                {
                    // A null style means CreateStyles failed, and the pane style is then left as
                    // it is.
                    if (_documentPaneControlMultiRowDarkStyle != null && _dockingManager.DocumentPaneControlStyle != _documentPaneControlMultiRowDarkStyle)
                    {
                        _dockingManager.DocumentPaneControlStyle = _documentPaneControlMultiRowDarkStyle;
                    }
                }
                else
                {
                    if (_documentPaneControlMultiRowLightStyle != null && _dockingManager.DocumentPaneControlStyle != _documentPaneControlMultiRowLightStyle)
                    {
                        _dockingManager.DocumentPaneControlStyle = _documentPaneControlMultiRowLightStyle;
                    }
                }

                // The layout is refreshed even when the style did not change, so panels measure
                // again after a theme or setting change.
                RefreshDocumentTabLayout();
            }
            else
            {
                // With multi-row off, the original style captured in the constructor is
                // reinstated.
                if (_dockingManager.DocumentPaneControlStyle != _documentPaneControlSourceStyle)
                {
                    _dockingManager.DocumentPaneControlStyle = _documentPaneControlSourceStyle;
                }
            }
        }

        /// <summary>
        /// Queues a re-measure, re-arrange and redraw of every multi-row tab panel at Render
        /// priority, so the panels lay out again after titles or styles change.
        /// </summary>
        private void RefreshDocumentTabLayout()
        {
            _dockingManager?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var panel in GetMultiRowDocumentPaneTabPanels())
                {
                    panel.InvalidateMeasure();
                    panel.InvalidateArrange();
                    panel.InvalidateVisual();
                }
            }), DispatcherPriority.Render);
        }

        // удаление из списка кэширования при закрытии документа
        private void ApplicationOnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // Removes the closing document's cached rule and title. The layout is refreshed only
            // if a title entry actually existed, which skips documents that were never recorded,
            // such as linked ones.
            var documentPointer = GetDocumentPointer(e.Document);
            if (_cachedColorRules.ContainsKey(documentPointer))
                _cachedColorRules.Remove(documentPointer);
            if (_documentTitles.Remove(documentPointer))
                RefreshDocumentTabLayout();
        }

        /// <summary>
        /// Rebuilds the pointer-to-title map for all non-linked documents and refreshes tab layout
        /// only on a real change. A document whose pointer or Title throws is left out of the new
        /// map.
        /// </summary>
        private void RefreshDocumentTitles()
        {
            SafeExecute.Execute(() =>
            {
                var current = new Dictionary<long, string>();
                foreach (Document document in UiApplication.Application.Documents)
                {
                    if (document.IsLinked)
                        continue;
                    try
                    {
                        current[GetDocumentPointer(document)] = document.Title;
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Пересчёт и обновление вкладок, только если состав открытых документов
                // или их Title с прошлого раза действительно изменились
                var changed = current.Count != _documentTitles.Count
                              || current.Any(kv => !_documentTitles.TryGetValue(kv.Key, out string title) || title != kv.Value);
                if (!changed)
                    return;

                // The existing dictionary is cleared and refilled rather than replaced, because
                // the readonly field holds the instance GetDocumentTitle reads.
                _documentTitles.Clear();
                foreach (KeyValuePair<long, string> kv in current)
                {
                    _documentTitles[kv.Key] = kv.Value;
                }

                RefreshDocumentTabLayout();
            });
        }

        /// <summary>
        /// Runs once per subscription: each run does the queued tab work and then removes one
        /// Idling subscription in finally, even when a step throws.
        /// </summary>
        private void UiControlledApplicationOnIdling(object sender, IdlingEventArgs e)
        {
            try
            {
                RefreshDocumentTitles();

                // Grouping runs inline, while colouring and menu building are queued at Render
                // priority on the dispatcher and so run after this handler returns.
                GroupTabsByDocument();
                _dispatcher?.BeginInvoke(new Action(Colorize), DispatcherPriority.Render);

                // Menus are built only when the setting is on; Settings must already be loaded or
                // this line throws.
                if (Settings.ActiveTabContextMenu)
                {
                    _dispatcher?.BeginInvoke(new Action(BuildContextMenu), DispatcherPriority.Render);
                }
            }
            finally
            {
                UiControlledApplication.Idling -= UiControlledApplicationOnIdling;
            }
        }

        /// <summary>
        /// Switching views can change the active tab, so an Idling pass is queued to regroup,
        /// recolour and rebuild the menu for the newly selected tab.
        /// </summary>
        private void UiApplicationOnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // При первом запуске revit, SetSortOrder ничего не делает так как нет UiDocument
            if (!_firstViewActivated)
                SetSortOrder();

            _firstViewActivated = true;

            UiControlledApplication.Idling += UiControlledApplicationOnIdling;
        }

        private void UiApplicationOnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            // The new theme is read before ChangeMultiRowState so the matching multi-row variant
            // is chosen.
            _isDarkTheme = UIThemeManager.CurrentTheme == UITheme.Dark;
            ChangeMultiRowState();

            // Автоматически переключаем цветовую схему на версию для новой темы,
            // только если используется стандартная схема (IsEnabledToModify == false)
            if (!ModPlus.IsSettingsApplied)
                SyncColorizeSchemeWithRevitTheme();

            // Cached rules are cleared so every document gets its rule recalculated under the new
            // theme or scheme on the queued Idling pass.
            _cachedColorRules.Clear();
            UiControlledApplication.Idling += UiControlledApplicationOnIdling;
        }

        /// <summary>
        /// Переключает выбранную цветовую схему на версию для текущей темы Revit (темная или светлая),
        /// если используется стандартная схема (IsEnabledToModify == false)
        /// </summary>
        private void SyncColorizeSchemeWithRevitTheme()
        {
            // Only a built-in scheme, one with IsEnabledToModify false, is switched; a null or
            // user-editable selection is left alone.
            ColorizeScheme current = Settings?.SelectedColorizeScheme;
            if (current == null || current.IsEnabledToModify)
                return;

            // Whether a scheme belongs to the dark theme is decided only by the marker text in its
            // name. If the selection already matches the theme, nothing changes.
            bool isDarkSelected = current.Name.Contains(DarkColorizeSchemeMarker);
            if (isDarkSelected == _isDarkTheme)
                return;

            // Example: with a scheme whose name contains "(Dark Theme)" selected and Revit turning
            // light, the counterpart is the scheme named "Rainbow Pastels". Going dark picks the
            // first scheme whose name has the marker. If none is found, the selection stays.
            ColorizeScheme counterpart = _isDarkTheme
                ? Settings.ColorizeSchemes.FirstOrDefault(s => s.Name.Contains(DarkColorizeSchemeMarker))
                : Settings.ColorizeSchemes.FirstOrDefault(s => s.Name == DefaultLightColorizeSchemeName);

            if (counterpart == null)
                return;

            // The new selection is written to storage at once, so it persists without the settings
            // window.
            Settings.SelectedColorizeScheme = counterpart;
            SaveSettings(Settings);
        }

        /// <summary>
        /// Installs or removes the by-document-name sort on every pane's tab collection, checking
        /// first so an existing sort is not added twice.
        /// </summary>
        private void SetSortOrder()
        {
            foreach (LayoutDocumentPaneControl layoutDocumentPaneControl in GetLayoutDocumentPaneControls())
            {
                // Without an ItemsSource the control's own Items collection view is sorted;
                // otherwise the default view of the bound source is sorted.
                ICollectionView collectionView = layoutDocumentPaneControl.ItemsSource == null
                    ? layoutDocumentPaneControl.Items
                    : CollectionViewSource.GetDefaultView(layoutDocumentPaneControl.ItemsSource);

                if (Settings.SortByDocumentName)
                {
                    if (collectionView is ListCollectionView listCollectionView)
                    {
                        // For a ListCollectionView the custom comparer is used, and
                        // SortDescriptions are cleared first so only the comparer orders the tabs.
                        if (listCollectionView.CustomSort != _tabComparer)
                        {
                            if (listCollectionView.SortDescriptions.Count > 0)
                                listCollectionView.SortDescriptions.Clear();
                            listCollectionView.CustomSort = _tabComparer;
                        }
                    }
                    else if (!collectionView.SortDescriptions.Contains(_sortDescription))
                    {
                        collectionView.SortDescriptions.Add(_sortDescription);
                        collectionView.Refresh();
                    }
                }
                else
                {
                    // Turning sorting off removes both kinds of sort this method may have
                    // installed: any CustomSort, and the ToolTip SortDescription.
                    if (collectionView is ListCollectionView { CustomSort: { } } listCollectionView)
                        listCollectionView.CustomSort = null;

                    if (collectionView.SortDescriptions.Contains(_sortDescription))
                    {
                        collectionView.SortDescriptions.Remove(_sortDescription);
                        collectionView.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Background priority runs the regrouping after the docking manager has finished
        /// processing the mouse release, for example after a tab was dropped.
        /// </summary>
        private void DockingManagerOnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dispatcher?.BeginInvoke(new Action(GroupTabsByDocument), DispatcherPriority.Background);
        }

        // Перенос вкладок документа на новую строку
        // Придется это сделать через упорядочивание списка
        private void GroupTabsByDocument()
        {
            SafeExecute.Execute(() =>
            {
                // Grouping needs both multi-row and one-row-per-document. A null Settings also
                // fails this pattern, so it returns.
                if (Settings is not { MultiRow: true, EachDocumentOnNewRow: true })
                    return;

                // When tabs are sorted by name that order wins, and grouping would fight it.
                if (Settings.SortByDocumentName)
                    return;

                foreach (LayoutDocumentPaneControl documentPaneControl in GetLayoutDocumentPaneControls())
                {
                    // The pane is found through the first tab whose content has a
                    // LayoutDocumentPane parent; panes without such a tab are skipped.
                    var pane = GetDocumentTabs(documentPaneControl).Select(tabItem => (tabItem.Content as LayoutContent)?.Parent as LayoutDocumentPane)
                        .FirstOrDefault(layoutDocumentPane => layoutDocumentPane != null);
                    if (pane != null)
                        GroupPaneChildren(pane);
                }
            });
        }

        /// <summary>
        /// Reorders a pane's children so tabs of the same document sit next to each other, keeping
        /// the order in which each document first appears.
        /// </summary>
        private void GroupPaneChildren(LayoutDocumentPane pane)
        {
            var originalChildren = pane.Children.ToList();
            // With fewer than three tabs, at most two, no reordering can bring tabs closer
            // together, so nothing is done.
            if (originalChildren.Count < 3)
                return;

            var groups = new Dictionary<long, List<LayoutContent>>();
            var groupOrder = new List<long>();
            foreach (LayoutContent child in originalChildren)
            {
                // Tabs whose document cannot be read all get -1 and are grouped together as one
                // more group.
                long documentId = GetLayoutContentDocumentId(child);
                if (!groups.TryGetValue(documentId, out var group))
                {
                    group = new List<LayoutContent>();
                    groups[documentId] = group;
                    groupOrder.Add(documentId);
                }

                group.Add(child);
            }

            // Example: children A1, B1, A2, B2 group into A:[A1, A2] and B:[B1, B2], with groups
            // in first-seen order A then B, giving A1, A2, B1, B2. If that equals the current
            // order, the pane is not touched.
            var orderedChildren = groupOrder.SelectMany(documentId => groups[documentId]).ToList();
            if (orderedChildren.SequenceEqual(originalChildren))
                return;

            // Moves each target item forward into position. Earlier positions are already settled,
            // so an item is only ever found at or after its index. In the example above, A2 sits
            // at 2 for index 1, and MoveChild(2, 1) gives A1, A2, B1, B2.
            for (int index = 0; index < orderedChildren.Count; index++)
            {
                int currentIndex = pane.Children.IndexOf(orderedChildren[index]);
                if (currentIndex > index)
                    pane.MoveChild(currentIndex, index);
            }
        }

        /// <summary>
        /// Reads the native document pointer from Revit's frame host inside the tab content. It
        /// returns -1 when the content has another shape or reading it throws, so the value matches
        /// no real document pointer.
        /// </summary>
        private static long GetLayoutContentDocumentId(LayoutContent layoutContent)
        {
            try
            {
                if (layoutContent?.Content is MFCMDIChildFrameControl child &&
                    child.Content is MFCMDIFrameHost host)
                {
                    return host.document.ToInt64();
                }
            }
            catch
            {
                // ignore
            }

            return -1L;
        }

        // Сборка контекстного меню вкладок
        private void BuildContextMenu()
        {
            SafeExecute.Execute(() =>
            {
                // Контекстное меню строится для всех открытых документов одновременно
                var layoutDocumentPaneControls = GetLayoutDocumentPaneControls().ToList();
                if (layoutDocumentPaneControls.Count == 0)
                    return;

                foreach (Document document in UiApplication.Application.Documents)
                {
                    if (document.IsLinked)
                        continue;

                    long documentPointer = GetDocumentPointer(document);

                    foreach (LayoutDocumentPaneControl layoutDocumentPaneControl in layoutDocumentPaneControls)
                    {
                        var tabs = GetDocumentTabs(layoutDocumentPaneControl).ToList();

                        // Меню получает только выбранная вкладка, у остальных вкладок документа оно сбрасывается
                        object selectedTab = layoutDocumentPaneControl.SelectedItem;
                        // GetTabDocumentId links each tab to the document whose pointer is being
                        // processed.
                        foreach (TabItem tabItem in tabs.Where(p => GetTabDocumentId(p) == documentPointer))
                        {
                            // A tab that is not the pane's selected item has its menu removed, so
                            // a stale menu from an earlier build is not kept.
                            if (tabItem.Content != selectedTab)
                            {
                                tabItem.ContextMenu = null;
                                continue;
                            }

                            // Without an active UI document the selected tab keeps whatever menu
                            // it already has.
                            if (UiApplication.ActiveUIDocument == null)
                                continue;

                            // Вид и открытые виды берутся у документа вкладки, а не у активного документа
                            var uiDocument = new UIDocument(document);
                            // The view is read once when the menu is built; the click handlers
                            // below use this value, not the view at click time.
                            View activeGraphicalView = uiDocument.ActiveGraphicalView;

                            var contextMenu = new ContextMenu();

                            // Создать
                            try
                            {
                                // Each item is built in its own try, so one item failing leaves
                                // the rest of the menu intact.
                                var createMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm3") };
                                // Posts Revit's Create command; it runs after the click handler
                                // returns.
                                createMenuItem.Click += (_, _) => SafeExecute.Execute(() => UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Create)));
                                contextMenu.Items.Add(createMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            // Расположить на листах
                            try
                            {
                                var onSheetsMenuItem = new MenuItem
                                {
                                    Header = Language.GetItem(RevitDlls, "tcm4"),
                                    ToolTip = Language.GetItem(RevitDlls, "tcm5"),
                                };
                                // The tooltip also shows on the disabled item, so it can be read
                                // when the view is on no sheet.
                                onSheetsMenuItem.SetValue(ToolTipService.InitialShowDelayProperty, 200);
                                onSheetsMenuItem.SetValue(ToolTipService.ShowOnDisabledProperty, true);

                                List<Sheet> sheets;

                                // Вид
                                if (activeGraphicalView.ViewType != ViewType.Schedule)
                                {
                                    sheets = new FilteredElementCollector(document)
                                            .WhereElementIsNotElementType()
                                            .OfClass(typeof(Viewport))
                                            .OfType<Viewport>()
                                            .Where(v => v.ViewId != null && v.ViewId == activeGraphicalView.Id)
                                            .Select(v => v.Document.GetElement(v.SheetId))
                                            .OfType<ViewSheet>()
                                            .Select(v => new Sheet(v))
                                            .ToList();
                                }
                                else
                                {
                                    sheets = new FilteredElementCollector(document)
                                            .WhereElementIsNotElementType()
                                            .OfClass(typeof(ScheduleSheetInstance))
                                            .OfType<ScheduleSheetInstance>()
                                            .Where(s => s.ScheduleId != null && s.ScheduleId == activeGraphicalView.Id)
                                            .Select(s => s.Document.GetElement(s.OwnerViewId))
                                            .OfType<ViewSheet>()
                                            .Select(v => new Sheet(v))
                                            .ToList();
                                }

                                // The sheet list is built when the menu is built, so sheets placed
                                // later appear only after the next rebuild.
                                if (sheets.Any())
                                {
                                    onSheetsMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                    {
                                        List<ElementId> sheetIds = new List<ElementId>();
                                        // One sheet opens directly. Several show a modal picker,
                                        // and only a true dialog result adds the chosen sheets.
                                        if (sheets.Count == 1)
                                        {
                                            sheetIds.Add(sheets.First().Id);
                                        }
                                        else
                                        {
                                            var selectSheetWindow = new SelectSheetWindow(sheets);
                                            if (ModPlus.ShowModal(selectSheetWindow) == true)
                                                sheetIds.AddRange(selectSheetWindow.LbSheets.SelectedItems.OfType<Sheet>().Select(s => s.Id));
                                        }

                                        // Each chosen sheet is activated in turn, so the last one
                                        // in the selection ends up as the active view.
                                        foreach (ElementId sheetId in sheetIds)
                                        {
                                            uiDocument.ActiveView = (ViewSheet)document.GetElement(sheetId);
                                        }
                                    });
                                }
                                else
                                {
                                    // A view placed on no sheet leaves the item disabled instead
                                    // of doing nothing on click.
                                    onSheetsMenuItem.IsEnabled = false;
                                }

                                contextMenu.Items.Add(onSheetsMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            contextMenu.Items.Add(new Separator());

                            // Расположение файла -> Показать в проводнике
                            try
                            {
                                var showInExplorerMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm6") };
                                // File.Exists is checked on every opening, so an unsaved document
                                // or a deleted file disables both path items. The path is read at
                                // click time.
                                contextMenu.Opened += (_, _) => showInExplorerMenuItem.IsEnabled = File.Exists(document.PathName);
                                showInExplorerMenuItem.Click += (_, _) => SafeExecute.Execute(() => FileSystemHelper.OpenExplorerAndSelectFile(document.PathName));
                                contextMenu.Items.Add(showInExplorerMenuItem);

                                MenuItem copyPathMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm7") };
                                contextMenu.Opened += (_, _) => copyPathMenuItem.IsEnabled = File.Exists(document.PathName);
                                copyPathMenuItem.Click += (_, _) => SafeExecute.Execute(() => Clipboard.SetText(document.PathName));
                                contextMenu.Items.Add(copyPathMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            // Копировать в буфер обмена путь к центральной модели
                            try
                            {
                                var copyFullPathMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm8") };

                                // The central path comes from the worksharing path or, if that is
                                // null, the cloud path. A document that is not workshared, or an
                                // empty path, disables the item.
                                ModelPath centralModelPath = document.IsWorkshared
                                                                 ? document.GetWorksharingCentralModelPath() ?? document.GetCloudModelPath()
                                                                 : null;
                                if (centralModelPath != null && !centralModelPath.Empty)
                                {
                                    copyFullPathMenuItem.Click += (_, _) => SafeExecute.Execute(() => Clipboard.SetText(ModelPathUtils.ConvertModelPathToUserVisiblePath(centralModelPath)));
                                }
                                else
                                {
                                    copyFullPathMenuItem.IsEnabled = false;
                                }

                                contextMenu.Items.Add(copyFullPathMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            contextMenu.Items.Add(new Separator());

                            // Закрыть все виды
                            try
                            {
                                var closeAllViewsMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm9") };
                                // Closes every open view of the tab's document except the active
                                // graphical view captured at build time. It then invokes the tab's
                                // own close button command to close that last view. Views that
                                // fail to close are skipped.
                                closeAllViewsMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    ElementId currentViewId = activeGraphicalView.Id;
                                    foreach (UIView item in uiDocument.GetOpenUIViews())
                                    {
                                        if (item.ViewId == currentViewId)
                                            continue;
                                        try
                                        {
                                            item.Close();
                                        }
                                        catch
                                        {
                                            // ignore
                                        }
                                    }

                                    // The close button is looked up in the tab's visual tree at
                                    // click time; without a button or command the current view
                                    // stays open.
                                    Button button = tabItem.GetVisualDescendents<Button>().FirstOrDefault(i => i.Name == "mDocumentCloseButton");
                                    if (button != null && button.Command != null)
                                    {
                                        button.Command.Execute(null);
                                    }
                                });
                                contextMenu.Items.Add(closeAllViewsMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            // Закрыть другие виды
                            try
                            {
                                var closeInactiveViewsMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm11") };
                                contextMenu.Opened += (_, _) =>
                                {
                                    // Enabled only while the document has more than one open UI
                                    // view, checked on each opening.
                                    closeInactiveViewsMenuItem.IsEnabled = uiDocument.GetOpenUIViews().Count > 1;
                                };
                                // Same loop as "close all views" but without closing the current
                                // view afterwards.
                                closeInactiveViewsMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    ElementId currentViewId = activeGraphicalView.Id;
                                    foreach (UIView item in uiDocument.GetOpenUIViews())
                                    {
                                        if (item.ViewId == currentViewId)
                                            continue;
                                        try
                                        {
                                            item.Close();
                                        }
                                        catch
                                        {
                                            // ignore
                                        }
                                    }
                                });
                                contextMenu.Items.Add(closeInactiveViewsMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            // Закрыть
                            try
                            {
                                var closeMenuItem = new MenuItem
                                {
                                    Header = Language.GetItem(RevitDlls, "tcm10"),
                                };

                                // The button is searched once, on the first opening, and kept in
                                // the closure. The item is enabled only if the button and its
                                // command exist.
                                Button closeButton = null;
                                contextMenu.Opened += (_, _) =>
                                {
                                    if (closeButton == null)
                                        closeButton = tabItem.GetVisualDescendents<Button>().FirstOrDefault(c => c.Name == "mDocumentCloseButton");
                                    closeMenuItem.IsEnabled = closeButton != null && closeButton.Command != null;
                                };
                                closeMenuItem.Click += (_, _) => SafeExecute.Execute(() => closeButton.Command.Execute(null));
                                contextMenu.Items.Add(closeMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            contextMenu.Items.Add(new Separator());

                            // Сохранить и закрыть все
                            try
                            {
                                var saveAndCloseAllMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm12") };
                                // Saves and closes every non-linked document except the active
                                // one, then posts CloseInactiveViews. The active document is read
                                // at click time.
                                saveAndCloseAllMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    Document activeDocument = UiApplication.ActiveUIDocument.Document;
                                    foreach (Document doc in UiApplication.Application.Documents.OfType<Document>().ToList())
                                    {
                                        if (doc.Equals(activeDocument) || doc.IsLinked)
                                            continue;
                                        new UIDocument(doc).SaveAndClose();
                                    }

                                    UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CloseInactiveViews));
                                });
                                contextMenu.Items.Add(saveAndCloseAllMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            try
                            {
                                // Сохранить и закрыть все, кроме текущего
                                MenuItem saveAndCloseOtherMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm13") };

                                // The "other documents" items are enabled only when the
                                // application reports more than one document.
                                contextMenu.Opened += (_, _) =>
                                {
                                    saveAndCloseOtherMenuItem.IsEnabled = UiApplication.Application.Documents.Size > 1;
                                };

                                // Same as the item above but without posting CloseInactiveViews
                                // afterwards.
                                saveAndCloseOtherMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    Document activeDocument = UiApplication.ActiveUIDocument.Document;
                                    foreach (Document doc in UiApplication.Application.Documents.OfType<Document>().ToList())
                                    {
                                        if (doc.Equals(activeDocument) || doc.IsLinked)
                                            continue;
                                        new UIDocument(doc).SaveAndClose();
                                    }
                                });
                                contextMenu.Items.Add(saveAndCloseOtherMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            try
                            {
                                // Закрыть без сохранения всё
                                var closeWithoutSavingAllMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm14") };
                                // Closes every non-linked document except the active one with
                                // Close(false), which discards unsaved changes, then posts
                                // CloseInactiveViews.
                                closeWithoutSavingAllMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    Document activeDocument = UiApplication.ActiveUIDocument.Document;
                                    foreach (Document doc in UiApplication.Application.Documents.OfType<Document>().ToList())
                                    {
                                        if (doc.Equals(activeDocument) || doc.IsLinked)
                                            continue;
                                        doc.Close(false);
                                    }

                                    UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CloseInactiveViews));
                                });
                                contextMenu.Items.Add(closeWithoutSavingAllMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            try
                            {
                                // Закрыть без сохранения все, кроме текущего
                                MenuItem otherCloseWithoutSavingAllMenuItem = new MenuItem { Header = Language.GetItem(RevitDlls, "tcm15") };

                                contextMenu.Opened += (_, _) =>
                                {
                                    otherCloseWithoutSavingAllMenuItem.IsEnabled = UiApplication.Application.Documents.Size > 1;
                                };

                                // Same as the item above but without posting CloseInactiveViews
                                // afterwards.
                                otherCloseWithoutSavingAllMenuItem.Click += (_, _) => SafeExecute.Execute(() =>
                                {
                                    Document activeDocument = UiApplication.ActiveUIDocument.Document;
                                    foreach (Document doc in UiApplication.Application.Documents.OfType<Document>().ToList())
                                    {
                                        if (doc.Equals(activeDocument) || doc.IsLinked)
                                            continue;
                                        doc.Close(false);
                                    }
                                });
                                contextMenu.Items.Add(otherCloseWithoutSavingAllMenuItem);
                            }
                            catch
                            {
                                // Ignore
                            }

                            // The finished menu replaces any earlier one on the selected tab.
                            tabItem.ContextMenu = contextMenu;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Removes every tab's context menu across all panes. Initialize calls it when the custom
        /// menu is turned off.
        /// </summary>
        private void ResetTabsContextMenu()
        {
            foreach (LayoutDocumentPaneControl layoutDocumentPaneControl in GetLayoutDocumentPaneControls())
            {
                List<TabItem> tabs = GetDocumentTabs(layoutDocumentPaneControl).ToList();
                foreach (TabItem tabItem in tabs)
                {
                    tabItem.ContextMenu = null;
                }
            }
        }

        // Окрашивание вкладок
        private void Colorize()
        {
            // Пока функционал окраски не был активирован, перекрашивать нечего
            if (!_coloringWasActivated)
                return;

            // Colorize runs on the dispatcher, so panes are read fresh here; with none there is
            // nothing to paint.
            var layoutDocumentPaneControls = GetLayoutDocumentPaneControls().ToList();

            if (layoutDocumentPaneControls.Count == 0)
                return;

            // Для каждого документа независимо определяется своя схема раскраски
            foreach (Document document in UiApplication.Application.Documents)
            {
                if (document.IsLinked)
                    continue;
                var documentPointer = GetDocumentPointer(document);

                // With colouring off, the else branch below restores defaults for this document's
                // tabs. That is why the method keeps running after colouring was once enabled.
                if (Settings.ColorizeTabs)
                {
                    // Для обычных документов - настройки проекта, для семейств - настройки семейств
                    // (или настройки проекта, если настроено "Использовать настройки проекта для семейств")
                    bool colorizeByDocumentMask = Settings.ColorizeByDocumentMask;
                    bool colorizeByViewMask = Settings.ColorizeByViewMask;
                    ColorizeScheme selectedColorizeScheme = Settings.SelectedColorizeScheme;
                    bool isFamilyContext = false;
                    // Family documents use the family options unless the project settings are set
                    // to apply to families too; isFamilyContext is passed on to the scheme
                    // matching.
                    if (document.IsFamilyDocument && !Settings.UseProjectSettingsForFamilyTabs)
                    {
                        isFamilyContext = true;
                        colorizeByDocumentMask = Settings.FamilyColorizeByDocumentMask;
                        colorizeByViewMask = Settings.FamilyColorizeByViewMask;
                        selectedColorizeScheme = Settings.FamilySelectedColorizeScheme;
                    }

                    // Кэшируемое значение или новое
                    // Для видов правило документа не определяется - оно берётся для каждой вкладки ниже
                    ColorRule colorRule = null;
                    // Document-mask mode caches a rule only when the title matches. A non-matching
                    // document is checked again on every pass and gets default colours.
                    if (colorizeByDocumentMask)
                    {
                        if (!_cachedColorRules.TryGetValue(documentPointer, out ColorRule cachedColorRule))
                        {
                            if (selectedColorizeScheme.IsValidDocumentTitle(document.Title, isFamilyContext, out ColorRule newColorRule))
                            {
                                cachedColorRule = newColorRule;
                                _cachedColorRules[documentPointer] = newColorRule;
                            }
                        }

                        colorRule = cachedColorRule;
                    }
                    else if (!colorizeByViewMask)
                    {
                        if (!_cachedColorRules.TryGetValue(documentPointer, out ColorRule documentColorRule))
                        {
                            // Берём первое цветовое правило, которое ещё не используется другими документами
                            documentColorRule = selectedColorizeScheme.ColorRules.FirstOrDefault(r => !_cachedColorRules.Any(c => c.Value.Match(r)));
                            if (documentColorRule != null)
                            {
                                // Запись в кэше цветового правила для найденного документа
                                _cachedColorRules[documentPointer] = documentColorRule;
                            }
                        }

                        colorRule = documentColorRule;
                    }

                    // Перебор всех панелей с документами
                    foreach (LayoutDocumentPaneControl layoutDocumentPaneControl in layoutDocumentPaneControls)
                    {
                        IEnumerable<TabItem> tabs = GetDocumentTabs(layoutDocumentPaneControl);
                        // Only tabs that belong to the current document are painted; other
                        // documents' tabs are handled on their own iterations.
                        foreach (TabItem tabItem in tabs.Where(tabItem => GetTabDocumentId(tabItem) == documentPointer))
                        {
                            // Кэширование стиля кнопки закрытия
                            CacheTabCloseButtonStyle(tabItem);

                            // Колоризация по видам
                            if (colorizeByViewMask)
                            {
                                // In view-mask mode each tab is matched by its ToolTip text, and a
                                // tab matching no rule falls back to default colours.
                                if (selectedColorizeScheme.IsValidViewTabToolTip(tabItem.ToolTip.ToString(), isFamilyContext, out ColorRule viewColorRule))
                                {
                                    ColorizeTab(tabItem, viewColorRule, document.IsFamilyDocument);
                                }
                                else
                                {
                                    SetDefaultTabColors(tabItem);
                                }
                            }
                            else if (colorRule != null)
                            {
                                // Цвета вкладки - по правилу документа
                                ColorizeTab(tabItem, colorRule, document.IsFamilyDocument);
                            }
                            else
                            {
                                SetDefaultTabColors(tabItem);
                            }
                        }
                    }
                }
                else
                {
                    // По каждой панели документов - восстановление цветов по умолчанию
                    foreach (LayoutDocumentPaneControl layoutDocumentPaneControl in layoutDocumentPaneControls)
                    {
                        var tabItems = GetDocumentTabs(layoutDocumentPaneControl);
                        foreach (TabItem tabItem in tabItems.Where(tabItem => GetTabDocumentId(tabItem) == documentPointer))
                        {
                            SetDefaultTabColors(tabItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Undoes everything ColorizeTab sets: the style goes back to the original, local brush and
        /// border values are cleared, and the close button gets its cached style back.
        /// </summary>
        private void SetDefaultTabColors(TabItem tabItem)
        {
            RestoreOriginalTabItemStyle(tabItem);

            tabItem.ClearValue(Control.BackgroundProperty);
            tabItem.ClearValue(Control.ForegroundProperty);
            tabItem.ClearValue(Control.BorderBrushProperty);
            tabItem.ClearValue(Control.BorderThicknessProperty);
            // Clearing the local values lets the restored style and template supply the default
            // brushes again.
            tabItem.ClearValue(UIElement.OpacityMaskProperty);

            // Without a cached default style, the close button keeps whatever style it has.
            if (_tabCloseButtonDefaultStyle != null &&
                GetCloseButton(tabItem) is { } button)
            {
                button.Style = _tabCloseButtonDefaultStyle;
            }
        }

        /// <summary>
        /// Paints one tab from a colour rule. The zone setting chooses between a filled background
        /// and a coloured border on one side, or all sides, over the theme's default background.
        /// </summary>
        private void ColorizeTab(TabItem tabItem, ColorRule colorRule, bool isFamilyDocument)
        {
            // Параметры колоризации (для семейств - свой раздел настроек)
            RenbeRia.Enums.TabColorizeZone tabColorizeZone = Settings.ColorizeTabsZone;
            int activeBorderThickness = Settings.ActiveBorderThickness;
            Color activeBorderColor = Settings.ActiveBorderColor;
            int inactiveBorderThickness = Settings.InactiveBorderThickness;
            Color inactiveBorderColor = Settings.InactiveBorderColor;
            int colorizeTabsBorderThickness = Settings.ColorizeTabsBorderThickness;
            bool resizeActiveTab = Settings.ResizeActiveTab;
            // Opacity is stored as a percentage; for example 60 becomes 0.6, used for unselected
            // tabs in the size style.
            double inactiveTabsOpacity = Settings.InactiveTabsOpacity / 100d;
            if (isFamilyDocument && !Settings.UseProjectSettingsForFamilyTabs)
            {
                tabColorizeZone = Settings.FamilyColorizeTabsZone;
                activeBorderThickness = Settings.FamilyActiveBorderThickness;
                activeBorderColor = Settings.FamilyActiveBorderColor;
                inactiveBorderThickness = Settings.FamilyInactiveBorderThickness;
                inactiveBorderColor = Settings.FamilyInactiveBorderColor;
                colorizeTabsBorderThickness = Settings.FamilyColorizeTabsBorderThickness;
                resizeActiveTab = Settings.FamilyResizeActiveTab;
                inactiveTabsOpacity = Settings.FamilyInactiveTabsOpacity / 100d;
            }

            // Background zone: the rule brush fills the background and opacity mask. The border
            // thickness and colour then come from the active or inactive settings, chosen by
            // selection at the time of this pass.
            if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.Background)
            {
                tabItem.BorderBrush = colorRule.Brush;
                tabItem.Background = colorRule.Brush;
                tabItem.OpacityMask = colorRule.Brush;

                if (tabItem.IsSelected)
                {
                    tabItem.BorderThickness = new Thickness(activeBorderThickness);
                    tabItem.BorderBrush = new SolidColorBrush(activeBorderColor);
                }
                else
                {
                    tabItem.BorderThickness = new Thickness(inactiveBorderThickness);
                    tabItem.BorderBrush = new SolidColorBrush(inactiveBorderColor);
                }

                tabItem.Foreground = colorRule.TextBrush;
            }
            else
            {
                // Border zones keep a theme-default background and put the rule colour only on the
                // border.
                if (tabItem.IsSelected)
                {
                    tabItem.Background = GetActiveTabDefaultBackground();
                    tabItem.OpacityMask = GetActiveTabDefaultBackground();
                }
                else
                {
                    tabItem.Background = GetInactiveTabDefaultBackground();
                    tabItem.OpacityMask = GetInactiveTabDefaultBackground();
                }

                // A zone value that matches none of these branches leaves BorderThickness
                // unchanged.
                if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.BorderLeft)
                    tabItem.BorderThickness = new Thickness(colorizeTabsBorderThickness, 0, 0, 0);
                else if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.BorderBottom)
                    tabItem.BorderThickness = new Thickness(0, 0, 0, colorizeTabsBorderThickness);
                else if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.BorderTop)
                    tabItem.BorderThickness = new Thickness(0, colorizeTabsBorderThickness, 0, 0);
                else if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.BorderRight)
                    tabItem.BorderThickness = new Thickness(0, 0, colorizeTabsBorderThickness, 0);
                else if (tabColorizeZone == RenbeRia.Enums.TabColorizeZone.BorderAll)
                    tabItem.BorderThickness = new Thickness(colorizeTabsBorderThickness);

                tabItem.BorderBrush = colorRule.Brush;
                tabItem.Foreground = GetTabDefaultTextColor();
            }

            // Foreground was set just above in both branches; its colour drives the close button
            // style.
            ApplyTabSizeStyle(tabItem, resizeActiveTab, inactiveTabsOpacity);
            ApplyCloseButtonStyle(tabItem, ((SolidColorBrush)tabItem.Foreground).Color);
        }

        /// <summary>
        /// Кэширует исходное состояние TabItem.Style - один раз, чтобы восстановить его
        /// при возврате вкладки к цветам по умолчанию
        /// </summary>
        private void CaptureOriginalTabItemStyle(TabItem tabItem)
        {
            // Captures once, from the first tab passed in, before ApplyTabSizeStyle replaces its
            // style.
            if (_originalTabItemStyleCaptured)
                return;

            // ReadLocalValue tells a style set directly on the tab apart from one coming from
            // resources; only a local Style counts as local.
            object localValue = tabItem.ReadLocalValue(FrameworkElement.StyleProperty);
            if (localValue is Style local)
            {
                _originalTabItemStyle = local;
                _originalTabItemStyleWasLocal = true;
            }
            else
            {
                // Without a local style, the implicit TabItem style is looked up from the tab's
                // resources; it may be null.
                _originalTabItemStyle = tabItem.TryFindResource(typeof(TabItem)) as Style;
                _originalTabItemStyleWasLocal = false;
            }

            _originalTabItemStyleCaptured = true;
        }

        /// <summary>
        /// Задает высоту и непрозрачность TabItem через свой Style, основанный на исходном стиле вкладки
        /// </summary>
        private void ApplyTabSizeStyle(TabItem tabItem, bool resizeActiveTab, double inactiveOpacity)
        {
            CaptureOriginalTabItemStyle(tabItem);

            // Styles are cached per (resize, opacity) pair, so tabs with equal settings share one
            // Style instance and reassignment is skipped when it is already applied.
            var key = (resizeActiveTab, inactiveOpacity);
            if (!_tabSizeStyleCache.TryGetValue(key, out Style style))
            {
                style = new Style(typeof(TabItem), _originalTabItemStyle);

                // Unselected tabs are 20 high, use the inactive opacity and are bottom-aligned, so
                // a taller selected tab grows upward.
                style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 20d));
                style.Setters.Add(new Setter(UIElement.OpacityProperty, inactiveOpacity));
                style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom));

                var trigger = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
                // Selected tabs are 26 high when resizing is on, else 20, and are always fully
                // opaque. Example: opacity 0.6 gives unselected tabs 0.6 and the selected one 1.
                trigger.Setters.Add(new Setter(FrameworkElement.HeightProperty, resizeActiveTab ? 26d : 20d));
                trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1d));
                style.Triggers.Add(trigger);

                _tabSizeStyleCache[key] = style;
            }

            if (tabItem.Style != style)
                tabItem.Style = style;
        }

        /// <summary>
        /// Reverts the tab to the style captured by CaptureOriginalTabItemStyle, capturing it first
        /// if that has not happened yet.
        /// </summary>
        private void RestoreOriginalTabItemStyle(TabItem tabItem)
        {
            CaptureOriginalTabItemStyle(tabItem);
            if (_originalTabItemStyleWasLocal)
            {
                if (tabItem.Style != _originalTabItemStyle)
                    tabItem.Style = _originalTabItemStyle;
            }
            else
            {
                // An original that came from resources is restored by clearing the local value, so
                // the implicit style applies again.
                tabItem.ClearValue(FrameworkElement.StyleProperty);
            }
        }

        /// <summary>
        /// Colours the tab's close button to match the tab text. It does nothing when the tab has
        /// no close button in its visual tree.
        /// </summary>
        private void ApplyCloseButtonStyle(TabItem tabItem, Color textColor)
        {
            var button = GetCloseButton(tabItem);
            if (button == null)
                return;

            // Цвет кнопки закрытия = цвету текста вкладки + подсветка при наведении
            var normalBrush = new SolidColorBrush(textColor);
            // The hover colour is derived from the text colour, so it contrasts for both light and
            // dark text.
            var hoverColor = GetHoverColor(textColor);
            var hoverBrush = new SolidColorBrush(hoverColor);

            // Создаём триггер при наведении
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, hoverBrush));

            // Создаём стиль, наследующий базовый стиль
            var customStyle = new Style(typeof(Button), _tabCloseButtonDefaultStyle);

            // Добавляем свои сеттеры
            customStyle.Setters.Add(new Setter(Control.ForegroundProperty, normalBrush));

            // Добавляем свои триггеры
            customStyle.Triggers.Add(trigger);

            // Применяем стиль к кнопке
            button.Style = customStyle;
        }

        /// <summary>
        /// Определяет цвет при наведении в зависимости от яркости основного цвета
        /// </summary>
        /// <param name="color">Основной цвет</param>
        private Color GetHoverColor(Color color)
        {
            // The hover colour moves toward the opposite end of brightness, by 40 percent of the
            // distance to black or white.
            double luminance = GetLuminance(color);

            // Example: mid grey (128,128,128) has luminance about 0.216, above 0.18, so it darkens
            // to 128 × 0.6 = 76.8, truncated to 76. Black has luminance 0 and lightens to 0 + 255
            // × 0.4 = 102.
            if (luminance > 0.18)
            {
                // Для светлых - чуть темнее
                return DarkenColor(color, 0.4);
            }
            else
            {
                // Для тёмных - чуть светлее
                return LightenColor(color, 0.4);
            }
        }

        /// <summary>
        /// Расчет яркости
        /// </summary>
        /// <param name="color">Цвет</param>
        private double GetLuminance(Color color)
        {
            // Нормализуем RGB значения к диапазону [0, 1]
            double r = color.R / 255.0;
            // Each channel is scaled to the range 0 to 1. Example: 128 becomes about 0.502.
            double g = color.G / 255.0;
            double b = color.B / 255.0;

            // Применяем гамма-коррекцию
            r = (r <= 0.04045) ? r / 12.92 : Math.Pow((r + 0.055) / 1.055, 2.4);
            // Low values are scaled linearly; higher ones use the power curve. Example: 0.502
            // becomes ((0.502 + 0.055) / 1.055) ^ 2.4, about 0.216, while 1 stays 1.
            g = (g <= 0.04045) ? g / 12.92 : Math.Pow((g + 0.055) / 1.055, 2.4);
            b = (b <= 0.04045) ? b / 12.92 : Math.Pow((b + 0.055) / 1.055, 2.4);

            // Относительная яркость sRGB
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        /// <summary>
        /// Метод для затемнения цвета
        /// </summary>
        /// <param name="color">Цвет</param>
        /// <param name="factor">На сколько процентов требуется затемнить цвет</param>
        private Color DarkenColor(Color color, double factor)
        {
            // Each channel is scaled by (1 - factor) and truncated by the byte cast; alpha is
            // kept. Example: factor 0.4 turns 255 into 153.
            return Color.FromArgb(
                color.A,
                (byte)(color.R * (1 - factor)),
                (byte)(color.G * (1 - factor)),
                (byte)(color.B * (1 - factor)));
        }

        /// <summary>
        /// Метод для осветления цвета
        /// </summary>
        /// <param name="color">Цвет</param>
        /// <param name="factor">На сколько процентов требуется осветлить цвет</param>
        private Color LightenColor(Color color, double factor)
        {
            // Each channel moves the given fraction of the way toward 255, truncated by the cast.
            // Example: factor 0.4 turns 100 into 100 + 155 × 0.4 = 162; alpha is kept.
            byte r = (byte)(color.R + (255 - color.R) * factor);
            byte g = (byte)(color.G + (255 - color.G) * factor);
            byte b = (byte)(color.B + (255 - color.B) * factor);
            return Color.FromArgb(color.A, r, g, b);
        }

        /// <summary>
        /// Метод для получения кнопки закрытия
        /// </summary>
        /// <param name="tabItem">Вкладка</param>
        private Button GetCloseButton(TabItem tabItem)
        {
            // Дочерний элемент вкладки, который отвечает за закрытие
            return tabItem
                .FindVisualChildren<Button>()
                .FirstOrDefault(b => b.Name == "mDocumentCloseButton");
        }

        /// <summary>
        /// Метод кэширования первичного вида элемента управления закрытием вкладки
        /// </summary>
        /// <param name="tabItem">Вкладка</param>
        private void CacheTabCloseButtonStyle(TabItem tabItem)
        {
            // Only the first captured style is kept, so later calls after colouring do not pick up
            // the custom style set by ApplyCloseButtonStyle.
            if (_tabCloseButtonDefaultStyle != null)
                return;

            // Дочерний элемент вкладки, который отвечает за закрытие
            var closeButton = GetCloseButton(tabItem);
            // A tab without a close button leaves the cache empty, and the next tab tried may fill
            // it.
            if (closeButton != null)
                _tabCloseButtonDefaultStyle = closeButton.Style;
        }

        // Активная вкладка - цвет фона в зависимости от темы Revit
        private SolidColorBrush GetActiveTabDefaultBackground() => _isDarkTheme
            ? _darkThemeActiveTabBackground
            : _lightThemeActiveTabBackground;

        // Неактивная - изменение цвета фона в зависимости от темы Revit
        private SolidColorBrush GetInactiveTabDefaultBackground() => _isDarkTheme
            ? _darkThemeInactiveTabBackground
            : _lightThemeInactiveTabBackground;

        /// <summary>
        /// Default text colour for border zones; its colour also feeds the close button style
        /// through ApplyCloseButtonStyle.
        /// </summary>
        private SolidColorBrush GetTabDefaultTextColor() => _isDarkTheme
            ? _darkThemeTabTextColor
            : _lightThemeTabTextColor;

        /// <summary>
        /// Orders tab items by ToolTip text through the string comparer passed in;
        /// ListCollectionView.CustomSort takes it as a non-generic IComparer.
        /// </summary>
        private sealed class TabToolTipComparer : IComparer
        {
            private readonly IComparer<string> _stringComparer;

            public TabToolTipComparer(IComparer<string> stringComparer)
            {
                _stringComparer = stringComparer;
            }

            public int Compare(object x, object y)
            {
                return _stringComparer.Compare(GetSortKey(x), GetSortKey(y));
            }

            private static string GetSortKey(object item)
            {
                // Items that are not LayoutContent, or have no ToolTip, sort as an empty string,
                // so they come before titled tabs under any comparer that puts the empty string
                // first.
                return (item as LayoutContent)?.ToolTip?.ToString() ?? string.Empty;
            }
        }
    }
}
