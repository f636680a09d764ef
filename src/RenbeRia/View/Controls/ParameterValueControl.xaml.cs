/*
 * Presents the distinct values of one parameter, grouped by the configured categories, in a popup
 * so that the user can pick one. Values are collected from the whole project, from the active view
 * or from loaded links, depending on the selected tab, and each source keeps its own cache.
 * Changing Categories, ParameterIdentifier or SupportSpecificParameters clears all caches. Opening
 * the popup checks the configuration, refreshes the link list and fills the category list, and
 * ChangeValuesAppearance then shows the values for the selected category and scope. Picking a
 * value sets ParameterValue, raises Selected and closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using RenbeRia.Models;
using RenbeRia.Utils;
using RenbeRia.Utils.Internal;
using ModPlusAPI;
using ModPlusAPI.IO;
using ModPlusAPI.Windows.Helpers;
using Autodesk.Revit.DB;
using RenbeRia.Models.Internal;
using ElementType = Autodesk.Revit.DB.ElementType;

namespace RenbeRia.View.Controls
{
    public partial class ParameterValueControl
    {
        /// <summary>
        /// Set only at the end of the constructor, so property callbacks and selection handlers
        /// that run while InitializeComponent builds the XAML return before touching named
        /// elements.
        /// </summary>
        private readonly bool _isInitialized;
        /// <summary>
        /// Values cached per link type id, stored with the link document they were read from, so a
        /// link that was reloaded or closed since then is detected in GetLinkItems and collected
        /// again.
        /// </summary>
        private readonly Dictionary<ElementId, (Document Document, List<CategoryParameterValuesItem> Items)> _linkItems = new();
        /// <summary>
        /// Project-wide values, where null means not collected yet. The popup always uses this list
        /// as the source of the category list, whatever the scope.
        /// </summary>
        private List<CategoryParameterValuesItem> _projectItems;
        /// <summary>
        /// Values for the active view only. Cleared when the popup opens on a different view than
        /// _cachedActiveViewId.
        /// </summary>
        private List<CategoryParameterValuesItem> _activeViewItems;
        private List<LinkSearchScopeItem> _linkScopeItems = new();
        /// <summary>
        /// Id of the view that _activeViewItems was built for. Compared on each popup open.
        /// </summary>
        private ElementId _cachedActiveViewId;
        /// <summary>
        /// Link type last chosen by the user, used to restore the selection after RefreshLinks
        /// rebuilds the combo box items.
        /// </summary>
        private ElementId _selectedLinkTypeId;
        /// <summary>
        /// True while RefreshLinks assigns the combo box source and selection, so
        /// CbLinks_OnSelectionChanged does not overwrite _selectedLinkTypeId with a programmatic
        /// change.
        /// </summary>
        private bool _isLinksRefreshing;

        /// <summary>
        /// Контрол выбора значений параметра выбранных элементов
        /// </summary>
        public ParameterValueControl()
        {
            InitializeComponent();
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
            ModPlusAPI.Language.SetLanguageProviderForResourceDictionary(Resources, "LangRevitDlls");
            ModPlusAPI.Language.SetLanguageProviderForResourceDictionary(Resources, "LangCommon");
            // Assigned last, so that callbacks raised during InitializeComponent and the resource
            // setup still see false.
            _isInitialized = true;
        }

        /// <summary>
        /// Событие при выборе значения
        /// </summary>
        public event EventHandler<string> Selected;

        /// <summary>
        /// Values follow the order of the tabs, but SelectedScope maps tabs by reference, not by
        /// these numbers.
        /// </summary>
        private enum SearchScope
        {
            Project = 0,
            ActiveView = 1,
            Links = 2
        }

        /// <summary>
        /// Категории, из которых осуществлять отбор значений параметра
        /// <para>Если в списке один элемент, выводятся все значения категории</para>
        /// <para>Если в списке несколько элементов - выводится пересечение значений всех категорий</para>
        /// </summary>
        public List<RevitBuiltInCategory> Categories
        {
            get => (List<RevitBuiltInCategory>)GetValue(CategoriesProperty);
            set => SetValue(CategoriesProperty, value);
        }

        /// <summary>
        /// Идентификатор выбранного параметра
        /// </summary>
        public string ParameterIdentifier
        {
            get => (string)GetValue(ParameterIdentifierProperty);
            set => SetValue(ParameterIdentifierProperty, value);
        }

        /// <summary>
        /// Выбранное значение
        /// </summary>
        public string ParameterValue
        {
            get => (string)GetValue(ParameterValueProperty);
            set => SetValue(ParameterValueProperty, value);
        }

        /// <summary>
        /// Подсказка
        /// </summary>
        public object Hint
        {
            get => GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        /// <summary>
        /// Если установлено в ТРУ - выбранное значение будет содержать запятую в качестве экранирующего символа
        /// <para>было Это выбранные элементы\Из группы,\ запятая экранированная</para>
        /// <para>стало Это выбранные элементы\\Из группы,\, запятая экранированная</para>
        /// </summary>
        public bool EscapeComma
        {
            get => (bool)GetValue(EscapeCommaProperty);
            set => SetValue(EscapeCommaProperty, value);
        }

        /// <summary>
        /// Видимость кнопки вызова списка
        /// </summary>
        public bool IsVisibleButton
        {
            get => (bool)GetValue(IsVisibleButtonProperty);
            set => SetValue(IsVisibleButtonProperty, value);
        }

        /// <summary>
        /// Support specific parameters selection
        /// <para>Categories have no effect if scope is set to "All Links"</para>
        /// </summary>
        public bool SupportSpecificParameters
        {
            get => (bool)GetValue(SupportSpecificParametersProperty);
            set => SetValue(SupportSpecificParametersProperty, value);
        }

        /// <summary>
        /// Requires all three conditions, so an empty identifier never reaches the helper, and
        /// specific handling stays off unless the host enables it.
        /// </summary>
        private bool IsSpecificParameter =>
            SupportSpecificParameters
            && !string.IsNullOrEmpty(ParameterIdentifier)
            && SpecificParameterHelper.IsSpecificParameter(ParameterIdentifier);

        /// <summary>
        /// Any tab other than the active view and links tabs, including no selection, counts as the
        /// project scope.
        /// </summary>
        private SearchScope SelectedScope =>
            TcSearchScope.SelectedItem == TiActiveView ? SearchScope.ActiveView
            : TcSearchScope.SelectedItem == TiLinks ? SearchScope.Links
            : SearchScope.Project;

        /// <summary>
        /// Changing the categories clears the caches, because the collected values are keyed by
        /// these categories.
        /// </summary>
        public static readonly DependencyProperty CategoriesProperty = DependencyProperty.Register(
            "Categories", typeof(List<RevitBuiltInCategory>), typeof(ParameterValueControl),
            new PropertyMetadata(null, CategoriesChangedCallback));

        public static readonly DependencyProperty ParameterIdentifierProperty = DependencyProperty.Register(
            "ParameterIdentifier", typeof(string), typeof(ParameterValueControl),
            new PropertyMetadata(null, ParameterNameChangedCallback));

        public static readonly DependencyProperty ParameterValueProperty = DependencyProperty.Register(
            "ParameterValue", typeof(string), typeof(ParameterValueControl), new PropertyMetadata(default(string)));

        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
            "Hint", typeof(object), typeof(ParameterValueControl), new PropertyMetadata(default(object)));

        public static readonly DependencyProperty EscapeCommaProperty = DependencyProperty.Register(
            "EscapeComma", typeof(bool), typeof(ParameterValueControl), new PropertyMetadata(false));

        public static readonly DependencyProperty IsVisibleButtonProperty = DependencyProperty.Register(
            "IsVisibleButton", typeof(bool), typeof(ParameterValueControl),
            new PropertyMetadata(true, IsVisibleButtonChangedCallback));

        public static readonly DependencyProperty SupportSpecificParametersProperty = DependencyProperty.Register(
            "SupportSpecificParameters", typeof(bool), typeof(ParameterValueControl),
            new PropertyMetadata(false, SupportSpecificParametersChangedCallback));

        internal void RaiseParameterSelected(string value)
        {
            Selected?.Invoke(this, value);
        }

        /// <summary>
        /// A value that is not exactly true, including null, collapses the button.
        /// </summary>
        private static void IsVisibleButtonChangedCallback(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterValueControl control)
                control.BtInputFieldButton.Visibility = e.NewValue is true ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void CategoriesChangedCallback(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterValueControl control)
            {
                control.ResetCache();
                control.ChangeMainAppearance();
            }
        }

        /// <summary>
        /// Registered for ParameterIdentifier, which controls which values are collected, so the
        /// cached values are dropped and the panel is re-evaluated.
        /// </summary>
        private static void ParameterNameChangedCallback(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterValueControl control)
            {
                control.ResetCache();
                control.ChangeMainAppearance();
            }
        }

        /// <summary>
        /// Switches between the specific-parameter helper and normal parameter lookup, so the
        /// cached values no longer apply.
        /// </summary>
        private static void SupportSpecificParametersChangedCallback(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is ParameterValueControl control)
            {
                control.ResetCache();
                control.ChangeMainAppearance();
            }
        }

        private void BtOpenClosePopup_OnClick(object sender, RoutedEventArgs e)
        {
            PopupParameterValues.IsOpen = !PopupParameterValues.IsOpen;
        }

        /// <summary>
        /// Only the value caches are cleared. The link list and the cached view id are rebuilt when
        /// the popup opens.
        /// </summary>
        private void ResetCache()
        {
            _projectItems = null;
            _activeViewItems = null;
            _linkItems.Clear();
        }

        /// <summary>
        /// Shows either the value lists or a single message. The order of the checks decides which
        /// message wins: an unsupported specific parameter first, then missing categories, then a
        /// missing parameter. For example, with no categories and no parameter, only the categories
        /// message is shown.
        /// </summary>
        private void ChangeMainAppearance()
        {
            if (!_isInitialized)
                return;

            // hide main
            TbDescription.Visibility = Visibility.Collapsed;
            DescriptionBorder.Visibility = Visibility.Collapsed;
            GridLists.Visibility = Visibility.Collapsed;
            TbNoDataMessage.Visibility = Visibility.Visible;
            if (IsSpecificParameter && !SpecificParameterHelper.IsValueSearchSupported(ParameterIdentifier))
            {
                TbNoDataMessage.Text = SpecificParameterHelper.GetValueSearchUnavailableDescription(ParameterIdentifier);
            }
            else if (Categories == null || Categories.Count == 0)
            {
                TbNoDataMessage.Text = ModPlusAPI.Language.GetItem("RevitDlls", "h194"); // не указаны категории
            }
            else if (string.IsNullOrEmpty(ParameterIdentifier))
            {
                TbNoDataMessage.Text = ModPlusAPI.Language.GetItem("RevitDlls", "h193"); // не указан параметр
            }
            else
            {
                // normal mode
                TbDescription.Visibility = Visibility.Visible;
                DescriptionBorder.Visibility = Visibility.Visible;
                GridLists.Visibility = Visibility.Visible;
                TbNoDataMessage.Visibility = Visibility.Collapsed;
                ChangeDescription();
            }
        }

        /// <summary>
        /// Chooses the description by two things, whether the parameter is specific and which scope
        /// is active. For specific parameters the text also receives the helper's description as a
        /// second format argument.
        /// </summary>
        private void ChangeDescription()
        {
            var scope = SelectedScope;
            var messageKey = IsSpecificParameter
                ? scope switch
                {
                    SearchScope.ActiveView => "h207",
                    SearchScope.Links => "h240",
                    _ => "h208"
                }
                : scope switch
                {
                    SearchScope.ActiveView => "h209",
                    SearchScope.Links => "h239",
                    _ => "h192"
                };

            TbDescription.Text = IsSpecificParameter
                ? string.Format(
                    ModPlusAPI.Language.GetItem("RevitDlls", messageKey),
                    ParameterIdentifier,
                    SpecificParameterHelper.GetDescription(ParameterIdentifier))
                : string.Format(
                    ModPlusAPI.Language.GetItem("RevitDlls", messageKey),
                    ParameterIdentifier);
        }

        /// <summary>
        /// Runs each time the popup opens, inside SafeExecute, so an error from the Revit API here
        /// does not escape the UI event.
        /// </summary>
        private void PopupParameterValues_OnOpened(object sender, EventArgs e) => SafeExecute.Execute(() =>
        {
            ChangeMainAppearance();

            // ChangeMainAppearance hides the lists when the configuration is incomplete, and then
            // there is nothing to collect.
            if (GridLists.Visibility != Visibility.Visible)
                return;

            // The static Equals also handles either id being null, for example when there is no
            // active document view.
            var activeViewId = ModPlus.UiApplication.ActiveUIDocument?.ActiveView?.Id;
            if (!Equals(_cachedActiveViewId, activeViewId))
            {
                _cachedActiveViewId = activeViewId;
                _activeViewItems = null;
            }

            // Runs before ChangeValuesAppearance, so the link combo box visibility and the links
            // scope use the current set of loaded links.
            RefreshLinks();

            // The category list always comes from project items. The other scopes are matched to
            // the selected entry by category in FindItemForCategory.
            if (_projectItems == null)
                _projectItems = CollectItems(ModPlus.UiApplication.ActiveUIDocument.Document, null);
            LbCategories.ItemsSource = _projectItems;
            // Selecting the first entry, which is the intersection item when there are several
            // categories, may raise LbCategories_OnSelectionChanged. The explicit call below
            // covers the case where the selection does not change and no event fires.
            if (_projectItems.Count > 0)
                LbCategories.SelectedIndex = 0;
            ChangeValuesAppearance();
        });

        /// <summary>
        /// Rebuilds the link choices from loaded link instances, with one entry per link type built
        /// from its first instance, sorted ordinally by display name. It prunes cached values for
        /// types that are gone, then restores the remembered selection or falls back to the first
        /// entry.
        /// </summary>
        private void RefreshLinks()
        {
            var doc = ModPlus.UiApplication.ActiveUIDocument.Document;
            var items = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .OfType<RevitLinkInstance>()
                .Where(i => GetLinkDocument(i) != null)
                .GroupBy(i => i.GetTypeId())
                .Select(g =>
                {
                    // Groups whose type id does not resolve to a RevitLinkType are dropped by the
                    // following Where.
                    if (doc.GetElement(g.Key) is not RevitLinkType linkType)
                        return null;
                    return new LinkSearchScopeItem(linkType, g.First());
                })
                .Where(i => i is not null)
                .OrderBy(i => i.DisplayName, new OrdinalStringComparer())
                .ToList();
            // The combined entry for all links is added only when at least one link is available,
            // so an empty list means there are no links.
            if (items.Count > 0)
                items.Insert(0, LinkSearchScopeItem.CreateAll());
            _linkScopeItems = items;

            var actualLinkTypeIds = new HashSet<ElementId>(
                items.Where(i => !i.IsAll).Select(i => i.LinkTypeId));
            // The keys are copied with ToList first, because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (var id in _linkItems.Keys.Where(id => !actualLinkTypeIds.Contains(id)).ToList())
            {
                _linkItems.Remove(id);
            }

            // The finally block resets the flag even if assigning the source throws, so later user
            // selections are still recorded.
            _isLinksRefreshing = true;
            try
            {
                CbLinks.ItemsSource = items;
                CbLinks.SelectedItem = items.FirstOrDefault(i => Equals(i.LinkTypeId, _selectedLinkTypeId))
                    ?? items.FirstOrDefault();
            }
            finally
            {
                _isLinksRefreshing = false;
            }
        }

        private void TcSearchScope_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the list boxes and the combo box inside the tabs,
            // so only events raised by the tab control itself count as a scope change.
            if (!_isInitialized || !ReferenceEquals(e.OriginalSource, TcSearchScope))
                return;

            ChangeDescription();
            ChangeValuesAppearance();
        }

        private void LbCategories_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
                return;

            ChangeValuesAppearance();
        }

        private void CbLinks_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized || _isLinksRefreshing)
                return;

            // Remembered so that the next RefreshLinks can re-select the same link type.
            _selectedLinkTypeId = (CbLinks.SelectedItem as LinkSearchScopeItem)?.LinkTypeId;
            ChangeValuesAppearance();
        }

        /// <summary>
        /// Resolves the values for the selected category in the current scope. It picks the list
        /// box and message block of that scope's tab, gets the scope's items (lazily collected and
        /// cached), matches the category and then shows either the values or an explanatory
        /// message.
        /// </summary>
        private void ChangeValuesAppearance() => SafeExecute.Execute(() =>
        {
            if (!_isInitialized || GridLists.Visibility != Visibility.Visible)
                return;

            var scope = SelectedScope;
            var noValuesTextBlock = scope switch
            {
                SearchScope.ActiveView => TbNoValuesActiveView,
                SearchScope.Links => TbNoValuesLinks,
                _ => TbNoValuesProject
            };
            var valuesListBox = scope switch
            {
                SearchScope.ActiveView => LbCategoryValuesActiveView,
                SearchScope.Links => LbCategoryValuesLinks,
                _ => LbCategoryValuesProject
            };

            noValuesTextBlock.Visibility = Visibility.Collapsed;
            valuesListBox.Visibility = Visibility.Visible;
            // The link selector is visible only when RefreshLinks found loaded links.
            CbLinks.Visibility = _linkScopeItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // With no category selected, for example when the category list is empty, the values
            // list is cleared.
            if (LbCategories.SelectedItem is not CategoryParameterValuesItem selectedItem)
            {
                valuesListBox.ItemsSource = null;
                return;
            }

            var doc = ModPlus.UiApplication.ActiveUIDocument.Document;
            List<CategoryParameterValuesItem> items;
            if (scope == SearchScope.ActiveView)
            {
                var view = ModPlus.UiApplication.ActiveUIDocument?.ActiveView;
                // Templates and a missing view cannot be searched, so a message replaces the list.
                if (view == null || view.IsTemplate)
                {
                    valuesListBox.ItemsSource = null;
                    valuesListBox.Visibility = Visibility.Collapsed;
                    noValuesTextBlock.Visibility = Visibility.Visible;
                    noValuesTextBlock.Text = ModPlusAPI.Language.GetItem("RevitDlls", "h210");
                    return;
                }

                // Collected once and reused until ResetCache runs or the active view changes.
                items = _activeViewItems ??= CollectItems(doc, view);
            }
            else if (scope == SearchScope.Links)
            {
                // With no loaded links there is nothing to search, so the scope shows a message
                // instead of an empty list.
                if (_linkScopeItems.Count == 0)
                {
                    valuesListBox.ItemsSource = null;
                    valuesListBox.Visibility = Visibility.Collapsed;
                    noValuesTextBlock.Visibility = Visibility.Visible;
                    noValuesTextBlock.Text = ModPlusAPI.Language.GetItem("RevitDlls", "h242");
                    return;
                }

                // Not cached here: the per-link values come from _linkItems, but the combined
                // result for all links is rebuilt on each call.
                items = GetLinksItems(doc, CbLinks.SelectedItem as LinkSearchScopeItem);
            }
            else
            {
                items = _projectItems ??= CollectItems(doc, null);
            }

            // A scope with no matching category item yields an empty list.
            var values = FindItemForCategory(items, selectedItem)?.Values ?? new List<string>();
            valuesListBox.ItemsSource = values;
            // The message is shown only for a real category. The intersection entry has a null
            // Category, so an empty intersection just shows an empty list.
            if (selectedItem.Category != null && !values.Any())
            {
                valuesListBox.Visibility = Visibility.Collapsed;
                noValuesTextBlock.Visibility = Visibility.Visible;
                var messageKey = scope switch
                {
                    SearchScope.ActiveView => "h211",
                    SearchScope.Links => "h241",
                    _ => "h195"
                };
                noValuesTextBlock.Text = string.Format(
                    ModPlusAPI.Language.GetItem("RevitDlls", messageKey),
                    ParameterIdentifier,
                    selectedItem.Category.DisplayName);
            }
        });

        /// <summary>
        /// A specific link returns its own items, or an empty item per category when its document
        /// is unavailable. A null or combined selection merges the values of every link by
        /// category. For example, walls {"1","2"} in one link and {"2","3"} in another give walls
        /// {"1","2","3"}, and CreateItems then recomputes the intersection.
        /// </summary>
        private List<CategoryParameterValuesItem> GetLinksItems(Document doc, LinkSearchScopeItem linkScopeItem)
        {
            if (linkScopeItem != null && !linkScopeItem.IsAll)
                return GetLinkItems(doc, linkScopeItem) ?? CreateItems(new Dictionary<BuiltInCategory, HashSet<string>>());

            var valuesByCategories = new Dictionary<BuiltInCategory, HashSet<string>>();
            foreach (var scopeItem in _linkScopeItems.Where(i => !i.IsAll))
            {
                var linkItems = GetLinkItems(doc, scopeItem);
                if (linkItems == null)
                    continue;

                // Each link's own intersection entry is skipped, because the intersection is
                // recomputed from the merged sets.
                foreach (var item in linkItems.Where(i => i.Category != null))
                {
                    if (!valuesByCategories.TryGetValue(item.Category.SourceBuiltInCategory, out var values))
                    {
                        values = new HashSet<string>();
                        valuesByCategories.Add(item.Category.SourceBuiltInCategory, values);
                    }

                    values.UnionWith(item.Values);
                }
            }

            return CreateItems(valuesByCategories);
        }

        /// <summary>
        /// Resolves the link document through the stored instance id and returns null when it
        /// cannot be reached, which callers treat as no data.
        /// </summary>
        private List<CategoryParameterValuesItem> GetLinkItems(Document doc, LinkSearchScopeItem linkScopeItem)
        {
            var linkDoc = doc.GetElement(linkScopeItem.LinkInstanceId) is RevitLinkInstance linkInstance
                ? GetLinkDocument(linkInstance)
                : null;
            if (linkDoc == null)
                return null;

            // IsValidObject becomes false once the cached document is closed, and a different
            // document object after a reload fails Equals. In both cases the values are collected
            // again and replace the cache entry.
            if (_linkItems.TryGetValue(linkScopeItem.LinkTypeId, out var cached)
                && cached.Document.IsValidObject
                && cached.Document.Equals(linkDoc))
                return cached.Items;

            var items = CollectItems(linkDoc, null);
            _linkItems[linkScopeItem.LinkTypeId] = (linkDoc, items);
            return items;
        }

        /// <summary>
        /// Any exception from GetLinkDocument is turned into null, so callers treat the link as
        /// unavailable.
        /// </summary>
        private static Document GetLinkDocument(RevitLinkInstance linkInstance)
        {
            try
            {
                return linkInstance.GetLinkDocument();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An item with a null Category, the intersection entry, matches only another null-category
        /// item. Otherwise items match by SourceBuiltInCategory.
        /// </summary>
        private static CategoryParameterValuesItem FindItemForCategory(
            IEnumerable<CategoryParameterValuesItem> items,
            CategoryParameterValuesItem item)
        {
            return items.FirstOrDefault(i => i.Category == null
                ? item.Category == null
                : item.Category != null && i.Category.SourceBuiltInCategory == item.Category.SourceBuiltInCategory);
        }

        /// <summary>
        /// With EscapeComma each comma gets a preceding backslash, so "A, B" becomes "A\, B", and
        /// other characters are left unchanged.
        /// </summary>
        private void LbCategoryValues_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox listBox || e.AddedItems.Count == 0)
                return;

            ParameterValue = EscapeComma
                ? ((string)e.AddedItems[0]).Replace(",", "\\,")
                : (string)e.AddedItems[0];
            RaiseParameterSelected(ParameterValue);
            PopupParameterValues.IsOpen = false;

            // The handler is detached while the selection is cleared, so resetting it does not
            // re-enter this method, and the same value can be picked again next time as a new
            // selection.
            listBox.SelectionChanged -= LbCategoryValues_OnSelectionChanged;
            listBox.SelectedIndex = -1;
            listBox.SelectionChanged += LbCategoryValues_OnSelectionChanged;
        }

        private List<CategoryParameterValuesItem> CollectItems(Document doc, Autodesk.Revit.DB.View view)
        {
            return CreateItems(CollectValues(doc, view));
        }

        /// <summary>
        /// Runs one collector filtered by all configured categories and groups the elements by
        /// built-in category. For each requested category it then gathers the distinct values,
        /// through the specific-parameter helper on the collected elements, or through normal
        /// parameter lookup on elements and their types.
        /// </summary>
        private Dictionary<BuiltInCategory, HashSet<string>> CollectValues(Document doc, Autodesk.Revit.DB.View view)
        {
            var valuesByCategories = new Dictionary<BuiltInCategory, HashSet<string>>();
            var isSpecificParameter = IsSpecificParameter;
            // With a view, the collector is limited to elements in that view, which changes how
            // types are gathered in GetElementsWithTypes.
            var fromViewOnly = view != null;
            var filter = new ElementMulticategoryFilter(Categories.Select(c => c.SourceBuiltInCategory).ToArray());
            var collector = fromViewOnly
                ? new FilteredElementCollector(doc, view.Id)
                : new FilteredElementCollector(doc);
            var elementsByCategories = collector
                .WherePasses(filter)
                .Where(el => el.Category != null)
                .GroupBy(el => el.Category.Id.ToBuiltInCategory())
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var category in Categories)
            {
                // Categories with no elements get no entry, and CreateItems gives them an empty
                // list. A category listed twice is processed only once.
                if (!elementsByCategories.TryGetValue(category.SourceBuiltInCategory, out var elements)
                    || valuesByCategories.ContainsKey(category.SourceBuiltInCategory))
                    continue;

                var values = new HashSet<string>();
                if (isSpecificParameter)
                {
                    foreach (var element in elements)
                    {
                        var value = SpecificParameterHelper.GetValue(element, ParameterIdentifier);
                        // Null values are skipped here, while empty and blank strings are removed
                        // later in CreateItems.
                        if (value != null)
                            values.Add(value);
                    }
                }
                else
                {
                    foreach (var element in GetElementsWithTypes(doc, elements, fromViewOnly))
                    {
                        var parameter = element.GetParameterByIdentifier(ParameterIdentifier);
                        if (parameter != null)
                            values.Add(GetParameterValue(parameter));
                    }
                }

                valuesByCategories.Add(category.SourceBuiltInCategory, values);
            }

            return valuesByCategories;
        }

        /// <summary>
        /// Builds one item per category, ordered by display name, with blank values removed and the
        /// rest sorted ordinally. With more than one category an extra item with a null Category
        /// holding the values common to all of them goes first. For example, walls {"A","B"} and
        /// doors {"B","C"} give a first item {"B"}.
        /// </summary>
        private List<CategoryParameterValuesItem> CreateItems(
            IReadOnlyDictionary<BuiltInCategory, HashSet<string>> valuesByCategories)
        {
            var items = new List<CategoryParameterValuesItem>();
            foreach (var category in Categories.OrderBy(c => c.DisplayName))
            {
                if (!valuesByCategories.TryGetValue(category.SourceBuiltInCategory, out var values))
                {
                    items.Add(new CategoryParameterValuesItem(category, new List<string>()));
                }
                else
                {
                    items.Add(new CategoryParameterValuesItem(
                        category,
                        values
                            .Where(v => !string.IsNullOrWhiteSpace(v))
                            .OrderBy(v => v, new OrdinalStringComparer())
                            .ToList()));
                }
            }

            if (Categories.Count > 1)
            {
                items.Insert(0, new CategoryParameterValuesItem(
                    null,
                    IntersectAll(items.Select(i => i.Values)).ToList()));
            }

            return items;
        }

        /// <summary>
        /// Yields type elements before instances. In the view case the types come from each
        /// instance's type id, deduplicated. Otherwise the type elements that the collector already
        /// returned are used.
        /// </summary>
        private static IEnumerable<Element> GetElementsWithTypes(
            Document doc,
            List<Element> elements,
            bool fromViewOnly)
        {
            if (fromViewOnly)
            {
                var typeIds = new HashSet<ElementId>();
                foreach (var element in elements)
                {
                    var typeId = element.GetTypeId();
                    // HashSet.Add returns false for a type already seen, which short-circuits the
                    // lookup, so each type is yielded once.
                    if (typeId != null
                        && typeId != ElementId.InvalidElementId
                        && typeIds.Add(typeId)
                        && doc.GetElement(typeId) is { } elementType)
                        yield return elementType;
                }
            }
            else
            {
                foreach (var elementType in elements.Where(el => el is ElementType))
                    yield return elementType;
            }

            foreach (var element in elements.Where(el => el is not ElementType))
                yield return element;
        }

        /// <summary>
        /// Text parameters return their string, with null turned into empty. The workset parameter,
        /// stored as an integer id, returns the workset name. Every other parameter returns its
        /// formatted value string.
        /// </summary>
        private string GetParameterValue(Parameter parameter)
        {
            if (parameter.StorageType == StorageType.String)
                return parameter.AsString() ?? string.Empty;

            if (parameter.StorageType == StorageType.Integer
                && parameter.Definition is InternalDefinition definition
                && definition.BuiltInParameter == BuiltInParameter.ELEM_PARTITION_PARAM)
            {
                var worksetId = new WorksetId(parameter.AsInteger());
                // Either lookup can yield null, for example when the workset is not found, and
                // then the result is an empty string.
                return parameter.Element.Document.GetWorksetTable()?.GetWorkset(worksetId)?.Name ?? string.Empty;
            }

            return parameter.AsValueString();
        }

        /// <summary>
        /// Starts from a copy of the first collection and intersects it with each following one,
        /// stopping early once the set is empty. With no collections the result is an empty array.
        /// For example, {"a","b"}, {"b","c"} and {"b"} give {"b"}.
        /// </summary>
        private static IReadOnlyCollection<string> IntersectAll(IEnumerable<IEnumerable<string>> collections)
        {
            if (collections == null)
                throw new ArgumentNullException(nameof(collections));

            using (var enumerator = collections.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    return Array.Empty<string>();

                var result = new HashSet<string>(enumerator.Current);
                while (enumerator.MoveNext())
                {
                    result.IntersectWith(enumerator.Current);
                    if (result.Count == 0)
                        break;
                }

                return result;
            }
        }
    }
}
