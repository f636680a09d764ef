/*
 * Backs a dialog for choosing Revit built-in categories from a tree of top-level categories and
 * their subcategories. The dialog offers text search, a category-type filter, a checked-only
 * toggle and named category sets. Every IsSelected change raised by a category reaches
 * CategoryOnPropertyChanged, which recounts selections unless _isBulkSelectionUpdate is raised;
 * bulk operations raise that flag and recount once when they finish. ApplyFilter recomputes
 * IsVisible and IsExpanded across the tree, and mass selection reuses IsMatchFilter so it changes
 * only matching items. Category sets are read from an XML file when RelatedPlugin is assigned,
 * narrowed to that plugin plus global sets, and handed back to the user settings service as one
 * whole list.
 */
using Autodesk.Revit.DB;
using RenbeRia.Models;
using RenbeRia.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using ModPlusAPI;
using ModPlusAPI.IO;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Services;
using CategorySet = RenbeRia.Models.CategorySet;

namespace RenbeRia.ViewModels
{
    /// <summary>
    /// ViewModel для редактирования списка категорий
    /// </summary>
    public class CategoriesListEditViewModel : ObservableObject
    {
        /// <summary>
        /// Receives the complete set list, including sets that belong to other plugins, each time
        /// sets are saved.
        /// </summary>
        private readonly UserSettingsService _userSettingsService = new UserSettingsService("CategorySets");
        private string _searchText;
        private readonly List<CategorySet> _allCategorySets;
        private readonly List<CategoryTypeFilterItem> _typeFilters;
        /// <summary>
        /// Null while the «All» type filter is active, meaning no type restriction;
        /// OnTypeFilterActivated is the only place that changes it.
        /// </summary>
        private RevitCategoryTypeGroup? _activeTypeGroup;
        private bool _showOnlyChecked;
        /// <summary>
        /// While true, CategoryOnPropertyChanged skips recounting, so a loop over hundreds of
        /// categories raises counts once instead of per item; every setter of this flag resets it
        /// in a finally block.
        /// </summary>
        private bool _isBulkSelectionUpdate;
        /// <summary>
        /// Cache behind Categories, which flattens CategoriesTree once through
        /// GetMeAndSubCategories; it is never rebuilt, so the tree must not change after first
        /// access.
        /// </summary>
        private List<RevitBuiltInCategory> _categories;
        private bool _isEnabledCheckAll;
        private string _relatedPlugin;
        private CategorySet _selectedCategorySet;
        private bool _isOpenSaveAsSetPopup;
        private bool _isOpenLoadFromSetPopup;
        private string _newSetName = string.Empty;
        private string _newSetDescription = string.Empty;

        /// <summary>
        /// Значение, определяющее необходимость вывода только тех категорий, для которых доступны параметры проекта
        /// </summary>
        public bool IsSelectingCategoriesForBindParameters { get; set; } = true;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CategoriesListEditViewModel"/> class.
        /// </summary>
        /// <param name="closeHandler">Close handler</param>
        /// <param name="cancelHandler">Cancel handler</param>
        /// <param name="selectedCategories">Категории, которые должны быть отмечены по умолчанию</param>
        /// <param name="sourceCategories">Коллекция категорий для выбора</param>
        public CategoriesListEditViewModel(
            Action<CategoriesListEditViewModel> closeHandler,
            Action<CategoriesListEditViewModel> cancelHandler,
            IEnumerable<RevitBuiltInCategory> selectedCategories,
            IEnumerable<RevitBuiltInCategory> sourceCategories)
        {
            // Each handler receives this view model, so the caller can read the selection when the
            // dialog closes or is cancelled.
            AcceptCommand = new RelayCommand(() => closeHandler.Invoke(this));
            CancelCommand = new RelayCommand(() => cancelHandler.Invoke(this));
            // CategoriesTree must be assigned before anything touches Categories, because the lazy
            // cache is built from it on first access.
            CategoriesTree = sourceCategories.OrderBy(c => c.DisplayName, new OrdinalStringComparer()).ToList();
            // Expand and collapse buttons make sense only when at least one category has
            // subcategories.
            IsEnabledExpandCollapse = Categories.Any(c => c.SubCategories.Any());
            // Массовая установка начального выбора без запуска пересчёта счётчиков
            _isBulkSelectionUpdate = true;
            // try/finally guarantees the bulk flag drops even if a category setter throws;
            // otherwise later user clicks would never update the counters.
            try
            {
                // Clears any selection left over on the incoming objects and subscribes every
                // category and subcategory to selection changes.
                foreach (var category in Categories)
                {
                    category.IsSelected = false;
                    category.PropertyChanged += CategoryOnPropertyChanged;
                    foreach (var subCategory in category.SubCategories)
                    {
                        subCategory.IsSelected = false;
                        subCategory.PropertyChanged += CategoryOnPropertyChanged;
                    }
                }

                // A null selectedCategories leaves everything unchecked; entries with no match by
                // SourceBuiltInCategory are ignored, and the first match wins.
                if (selectedCategories is not null)
                {
                    var allCategories = new List<RevitBuiltInCategory>(Categories);
                    allCategories.AddRange(Categories.SelectMany(c => c.SubCategories));
                    foreach (var selectedCategory in selectedCategories)
                    {
                        var categoryToSelect = allCategories.FirstOrDefault(
                            i => i.SourceBuiltInCategory == selectedCategory.SourceBuiltInCategory);
                        if (categoryToSelect != null)
                            categoryToSelect.IsSelected = true;
                    }
                }
            }
            finally
            {
                _isBulkSelectionUpdate = false;
            }

            // _allCategorySets holds every loaded set, while CategorySets holds only those shown
            // for the current plugin; both start empty until RelatedPlugin is assigned.
            _allCategorySets = new List<CategorySet>();
            CategorySets = new System.Collections.ObjectModel.ObservableCollection<CategorySet>();

            // BuildTypeFilters always puts «All» at index 0, which this line and
            // ShowResultOfMassSelection rely on.
            _typeFilters = BuildTypeFilters();
            _typeFilters[0].IsActive = true; // «Все»

            // Fills the per-filter selected counters once, now that _typeFilters exists.
            RefreshSelectedCounts();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Все категории
        /// </summary>
        public List<RevitBuiltInCategory> Categories =>
            _categories ??= CategoriesTree.SelectMany(c => c.GetMeAndSubCategories()).ToList();

        /// <summary>
        /// Дерево категорий
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<RevitBuiltInCategory> CategoriesTree { get; }

        /// <summary>
        /// Количество отмеченных категорий
        /// </summary>
        public int SelectedCategoriesCount
        {
            // Recounted on each read over the flat list; RefreshSelectedCounts raises its change
            // notification.
            get => Categories.Count(c => c.IsSelected);
        }

        /// <summary>
        /// Текст для фильтра
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The equality guard avoids rerunning ApplyFilter when a binding writes back the
                // same text.
                if (value == _searchText)
                    return;

                _searchText = value;
                OnPropertyChanged();
                ApplyFilter();
            }
        }

        /// <summary>
        /// Состояние переключателя отображения только отмеченных категорий
        /// </summary>
        public bool ShowOnlyChecked
        {
            // Toggling this changes both IsMatchFilter results and tree expansion, so the setter
            // reapplies the filter.
            get => _showOnlyChecked;
            set
            {
                if (_showOnlyChecked == value)
                    return;
                _showOnlyChecked = value;
                OnPropertyChanged();
                ApplyFilter();
            }
        }

        /// <summary>
        /// Элементы фильтра по типу категории (только непустые группы + «Все»)
        /// </summary>
        public IReadOnlyList<CategoryTypeFilterItem> TypeFilters => _typeFilters;

        /// <summary>
        /// Показывать блок фильтров по типу категории
        /// (есть хотя бы две группы)
        /// </summary>
        public bool IsVisibleTypeFilters => _typeFilters.Count > 2;

        /// <summary>
        /// Command for accept dialog
        /// </summary>
        public ICommand AcceptCommand { get; }

        /// <summary>
        /// Command for cancel dialog
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Доступна ли кнопка «Отметить все»
        /// </summary>
        public bool IsEnabledCheckAll
        {
            get => _isEnabledCheckAll;
            set
            {
                if (_isEnabledCheckAll == value)
                    return;
                _isEnabledCheckAll = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Доступны кнопки «Развернуть все» и «Свернуть все»
        /// </summary>
        public bool IsEnabledExpandCollapse { get; }

        /// <summary>
        /// Отметка всех видимых объектов
        /// </summary>
        public ICommand CheckAllCommand => new RelayCommand(() => SetSelectionForFiltered(true));

        /// <summary>
        /// Снятие выбора всех видимых объектов
        /// </summary>
        public ICommand UncheckAllCommand => new RelayCommand(() => SetSelectionForFiltered(false));

        /// <summary>
        /// Развернуть все
        /// </summary>
        public ICommand ExpandAllCommand => new RelayCommand(() =>
        {
            // Walks only two levels, top categories and their direct subcategories.
            foreach (var rbic in CategoriesTree)
            {
                rbic.IsExpanded = true;
                foreach (var subCategory in rbic.SubCategories)
                {
                    subCategory.IsExpanded = true;
                }
            }
        });

        /// <summary>
        /// Свернуть все
        /// </summary>
        public ICommand CollapseAllCommand => new RelayCommand(() =>
        {
            foreach (var rbic in CategoriesTree)
            {
                rbic.IsExpanded = false;
                foreach (var subCategory in rbic.SubCategories)
                {
                    subCategory.IsExpanded = false;
                }
            }
        });

        /// <summary>
        /// Показывать только отмеченные категории
        /// </summary>
        public ICommand DisplayOnlyCheckedCategoriesCommand => new RelayCommand(() => ShowOnlyChecked = !ShowOnlyChecked);

        /// <summary>
        /// Выбрать категории которые используются на текущем виде
        /// </summary>
        public ICommand SelectCategoriesOfCurrentViewCommand => new RelayCommand(() => SafeExecute.Execute(() =>
        {
            // HashSet removes duplicates, because many elements in the view share one category.
            var builtInCategories = new HashSet<BuiltInCategory>();
            // Collects non-type elements visible in the active graphical view of the active
            // document; elements without a category are skipped.
            foreach (var element in new FilteredElementCollector(
                         ModPlus.UiApplication.ActiveUIDocument.Document,
                         ModPlus.UiApplication.ActiveUIDocument.ActiveGraphicalView.Id)
                         .WhereElementIsNotElementType())
            {
                if (element.Category is { } elCategory)
                {
                    builtInCategories.Add(elCategory.Id.ToBuiltInCategory());
                }
            }

            // Tracks whether anything was checked, so the display is switched to checked-only only
            // when the command actually selected something.
            var hasChange = false;
            _isBulkSelectionUpdate = true;
            try
            {
                // This only adds to the selection and never clears existing checks.
                foreach (var builtInCategory in builtInCategories)
                {
                    var category = Categories.FirstOrDefault(c => c.SourceBuiltInCategory == builtInCategory);
                    if (category != null)
                    {
                        // Skips categories that cannot take bound parameters in this mode, and
                        // categories outside the active type group, so the command respects the
                        // type filter the user picked.
                        if (IsSelectingCategoriesForBindParameters && !category.AllowsBoundParameters)
                            continue;
                        if (_activeTypeGroup is { } activeGroup && category.CategoryTypeGroup != activeGroup)
                            continue;

                        category.IsSelected = true;
                        hasChange = true;
                    }
                }
            }
            finally
            {
                _isBulkSelectionUpdate = false;
            }

            // Recount once after the bulk loop; ShowResultOfMassSelection keeps the current type
            // filter by passing false.
            RefreshSelectedCounts();
            if (hasChange)
                ShowResultOfMassSelection(false);
        }));

        /// <summary>
        /// Each assignment runs LoadCategorySets, which filters sets by this value, so it should be
        /// set once after construction, before the set popups are used.
        /// </summary>
        internal string RelatedPlugin
        {
            get => _relatedPlugin;
            set
            {
                _relatedPlugin = value;
                LoadCategorySets();
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<CategorySet> CategorySets { get; }

        /// <summary>
        /// Choosing a non-null set immediately applies it through SelectBySet; the ReferenceEquals
        /// guard means picking the same instance again does nothing until the value is reset.
        /// </summary>
        public CategorySet SelectedCategorySet
        {
            get => _selectedCategorySet;
            set
            {
                if (ReferenceEquals(_selectedCategorySet, value))
                    return;
                _selectedCategorySet = value;
                OnPropertyChanged();
                if (value is not null)
                    SelectBySet(value);
            }
        }

        /// <summary>
        /// The save popup can open only when at least one category is checked, so a saved set is
        /// never empty.
        /// </summary>
        public ICommand SaveAsSetCommand =>
            new RelayCommand(() => IsOpenSaveAsSetPopup = true, _ => SelectedCategoriesCount > 0);

        public bool IsOpenSaveAsSetPopup
        {
            get => _isOpenSaveAsSetPopup;
            set
            {
                if (_isOpenSaveAsSetPopup == value)
                    return;
                _isOpenSaveAsSetPopup = value;
                OnPropertyChanged();
            }
        }

        public string NewSetName
        {
            get => _newSetName;
            set
            {
                if (_newSetName == value)
                    return;
                _newSetName = value;
                OnPropertyChanged();
            }
        }

        public string NewSetDescription
        {
            get => _newSetDescription;
            set
            {
                if (_newSetDescription == value)
                    return;
                _newSetDescription = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Both save commands need a non-empty name; a plugin set stores RelatedPlugin, while a
        /// global set stores an empty string that LoadCategorySets shows for every plugin.
        /// </summary>
        public ICommand SaveAsPluginSetCommand =>
            new RelayCommand(() => SaveAsSet(false), _ => !string.IsNullOrEmpty(NewSetName));

        public ICommand SaveAsGlobalSetCommand =>
            new RelayCommand(() => SaveAsSet(true), _ => !string.IsNullOrEmpty(NewSetName));

        /// <summary>
        /// Closes the popup without saving; any typed name and description are kept for the next
        /// open.
        /// </summary>
        public ICommand SaveAsSetCancelCommand => new RelayCommand(() => IsOpenSaveAsSetPopup = false);

        /// <summary>
        /// Disabled while no sets are visible for the current plugin.
        /// </summary>
        public ICommand LoadFromSetCommand =>
            new RelayCommand(() => IsOpenLoadFromSetPopup = true, _ => CategorySets.Any());

        /// <summary>
        /// Removes the set from both the visible list and the full list, then persists the full
        /// list.
        /// </summary>
        public ICommand RemoveCategorySetCommand => new RelayCommand<CategorySet>(set => SafeExecute.Execute(() =>
        {
            CategorySets.Remove(set);
            _allCategorySets.Remove(set);
            OnPropertyChanged(nameof(CategorySets));
            SaveCategorySets();

            // Closes the load popup once its last set is gone, matching LoadFromSetCommand, which
            // cannot run with no sets.
            if (CategorySets.Count == 0)
                IsOpenLoadFromSetPopup = false;
        }));

        public bool IsOpenLoadFromSetPopup
        {
            get => _isOpenLoadFromSetPopup;
            set
            {
                if (_isOpenLoadFromSetPopup == value)
                    return;
                // Opening the popup clears SelectedCategorySet, so choosing the same set as last
                // time is a real change and fires SelectBySet again.
                if (value)
                    SelectedCategorySet = null;
                _isOpenLoadFromSetPopup = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Private

        /// <summary>
        /// Replaces the selection with the set's contents: every changeable category is checked if
        /// its SourceBuiltInCategory is in the set and unchecked otherwise. In binding mode,
        /// categories that disallow bound parameters keep their state.
        /// </summary>
        private void SelectBySet(CategorySet set)
        {
            _isBulkSelectionUpdate = true;
            try
            {
                foreach (var category in Categories)
                {
                    if (IsSelectingCategoriesForBindParameters && !category.AllowsBoundParameters)
                        continue;

                    category.IsSelected = set.BuiltInCategories.Any(c => c == category.SourceBuiltInCategory);
                }
            }
            finally
            {
                _isBulkSelectionUpdate = false;
            }

            // Resets the type filter to «All» so every checked category from the set is visible,
            // then closes the popup.
            RefreshSelectedCounts();
            ShowResultOfMassSelection(resetTypeFilter: true);
            IsOpenLoadFromSetPopup = false;
        }

        /// <summary>
        /// Показать результат массового выделения:
        /// — сбросить текстовый фильтр
        /// — по необходимости сбросить фильтр по типу категории
        /// — включить переключатель «только отмеченные»
        /// </summary>
        private void ShowResultOfMassSelection(bool resetTypeFilter)
        {
            // Writes backing fields directly so the SearchText and ShowOnlyChecked setters do not
            // each run ApplyFilter; notifications are raised by hand and the filter runs once at
            // the end.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));

            if (resetTypeFilter)
                _typeFilters[0].IsActive = true; // «Все»

            _showOnlyChecked = true;
            OnPropertyChanged(nameof(ShowOnlyChecked));

            ApplyFilter();
        }

        /// <summary>
        /// Only IsSelected changes outside a bulk update trigger a recount; other property changes
        /// such as IsVisible or IsExpanded are ignored.
        /// </summary>
        private void CategoryOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RevitBuiltInCategory.IsSelected) && !_isBulkSelectionUpdate)
                RefreshSelectedCounts();
        }

        /// <summary>
        /// Produces «All», carrying the total category count, followed by one item per non-empty
        /// group in the fixed order Model, Annotation, AnalyticalModel, Other. For example, a
        /// source with only model and annotation categories gives three items, so
        /// IsVisibleTypeFilters is true; a source with only model categories gives two items, and
        /// the filter strip is hidden.
        /// </summary>
        private List<CategoryTypeFilterItem> BuildTypeFilters()
        {
            var filters = new List<CategoryTypeFilterItem>
            {
                new CategoryTypeFilterItem(
                    null,
                    Language.GetCommonItem("all"),
                    Categories.Count,
                    OnTypeFilterActivated)
            };

            RevitCategoryTypeGroup[] groupsInOrder =
            [
                RevitCategoryTypeGroup.Model,
                RevitCategoryTypeGroup.Annotation,
                RevitCategoryTypeGroup.AnalyticalModel,
                RevitCategoryTypeGroup.Other
            ];

            foreach (var typeGroup in groupsInOrder)
            {
                var count = Categories.Count(c => c.CategoryTypeGroup == typeGroup);
                if (count == 0)
                    continue;

                filters.Add(new CategoryTypeFilterItem(
                    typeGroup,
                    GetTypeGroupDisplayName(typeGroup),
                    count,
                    OnTypeFilterActivated));
            }

            return filters;
        }

        /// <summary>
        /// Localized labels; any group value not listed explicitly uses the last label.
        /// </summary>
        private string GetTypeGroupDisplayName(RevitCategoryTypeGroup typeGroup) => typeGroup switch
        {
            RevitCategoryTypeGroup.Model => Language.GetItem("RevitDlls", "ct1"),
            RevitCategoryTypeGroup.Annotation => Language.GetItem("RevitDlls", "ct2"),
            RevitCategoryTypeGroup.AnalyticalModel => Language.GetItem("RevitDlls", "ct3"),
            _ => Language.GetItem("RevitDlls", "ct4")
        };

        /// <summary>
        /// Makes the chosen item the only active one and stores its group, where null means «All»;
        /// counters stay unchanged because the selection has not changed.
        /// </summary>
        private void OnTypeFilterActivated(CategoryTypeFilterItem item)
        {
            foreach (var filter in _typeFilters.Where(f => !ReferenceEquals(f, item)))
            {
                filter.IsActive = false;
            }

            _activeTypeGroup = item.TypeGroup;
            ApplyFilter();
        }

        /// <summary>
        /// Пересчитать количество отмеченных категорий и счётчики в фильтрах по типу
        /// </summary>
        private void RefreshSelectedCounts()
        {
            OnPropertyChanged(nameof(SelectedCategoriesCount));
            // Guards calls that arrive before the constructor has built the filters.
            if (_typeFilters is null)
                return;

            foreach (var filter in _typeFilters)
            {
                // «All» counts every checked category and each group counts checked categories of
                // its own type. For example, 3 checked model and 1 checked annotation category
                // give Model 3, Annotation 1, All 4.
                filter.SelectedCount = filter.TypeGroup is { } typeGroup
                    ? Categories.Count(c => c.IsSelected && c.CategoryTypeGroup == typeGroup)
                    : Categories.Count(c => c.IsSelected);
            }
        }

        /// <summary>
        /// Отметить/снять отметку всех видимых (с учетом фильтров)
        /// </summary>
        /// <param name="isSelected"></param>
        private void SetSelectionForFiltered(bool isSelected)
        {
            // Uses IsMatchFilter instead of IsVisible, so a parent shown only because a child
            // matches is not itself checked or unchecked. In binding mode, CanChangeSelection also
            // skips categories that cannot take bound parameters.
            var searchStringUpper = GetSearchStringUpper();

            _isBulkSelectionUpdate = true;
            try
            {
                // Перебор категорий
                foreach (var rbic in CategoriesTree)
                {
                    // Для основной категории
                    if (IsMatchFilter(rbic, searchStringUpper) && CanChangeSelection(rbic))
                        rbic.IsSelected = isSelected;

                    // Перебор подкатегорий
                    foreach (var subCategory in rbic.SubCategories)
                    {
                        if (IsMatchFilter(subCategory, searchStringUpper) && CanChangeSelection(subCategory))
                            subCategory.IsSelected = isSelected;
                    }
                }
            }
            finally
            {
                _isBulkSelectionUpdate = false;
            }

            // One recount after the loop replaces the per-item recounts suppressed by the bulk
            // flag.
            RefreshSelectedCounts();
        }

        /// <summary>
        /// Может ли пользователь менять состояние выбора для данной категории (с учетом доступности параметров)
        /// </summary>
        private bool CanChangeSelection(RevitBuiltInCategory category) =>
            !IsSelectingCategoriesForBindParameters || category.AllowsBoundParameters;

        /// <summary>
        /// Null and empty text both mean no search; whitespace is not trimmed, so a single space
        /// still filters on names containing a space.
        /// </summary>
        private string GetSearchStringUpper() => string.IsNullOrEmpty(SearchText)
            ? null
            : SearchText.ToUpper();

        /// <summary>
        /// Subcategories are judged first, and a parent stays visible if it matches or any child
        /// does, with the non-short-circuit | evaluating both. While search or checked-only is
        /// active, each visible parent is expanded exactly when a child is visible, so a parent
        /// that matches alone is collapsed; with neither active, expansion is left as the user set
        /// it. The type filter alone does not count as filtering for expansion.
        /// </summary>
        private void ApplyFilter()
        {
            var searchStringUpper = GetSearchStringUpper();
            var isFilter = searchStringUpper is not null || ShowOnlyChecked;
            // Перебор категорий
            foreach (var rbic in CategoriesTree)
            {
                // Для подкатегорий
                var expand = false;
                // Перебор подкатегорий
                foreach (var subCategory in rbic.SubCategories)
                {
                    subCategory.IsVisible = IsMatchFilter(subCategory, searchStringUpper);
                    if (subCategory.IsVisible) expand = true;
                }

                // Для основной категории
                rbic.IsVisible = IsMatchFilter(rbic, searchStringUpper) | expand;
                if (isFilter)
                {
                    if (rbic.IsVisible)
                    {
                        rbic.IsExpanded = expand;
                    }
                }
            }
        }

        private bool IsMatchFilter(RevitBuiltInCategory category, string searchStringUpper)
        {
            // Фильтр по типу категории
            if (_activeTypeGroup is { } activeGroup && category.CategoryTypeGroup != activeGroup)
                return false;

            // Категории для показа только отмеченных элементов
            if (ShowOnlyChecked && !category.IsSelected)
                return false;

            // Search is case-insensitive through upper-casing and matches either the display name
            // or the built-in category name. For example, with the upper-cased search "WALL", a
            // category named "Walls" matches by display name.
            if (searchStringUpper is not null
                && !category.DisplayName.ToUpper().Contains(searchStringUpper)
                && !category.BuiltInCategoryName.ToUpper().Contains(searchStringUpper))
                return false;

            return true;
        }

        /// <summary>
        /// Appends to _allCategorySets and CategorySets without clearing them first.
        /// </summary>
        private void LoadCategorySets()
        {
            SafeExecute.Execute(() =>
            {
                var fileNameSettings = Path.Combine(Constants.UserDataDirectory, "CategorySets.xml");
                // A missing file loads nothing, but the visibility pass below still runs over
                // whatever _allCategorySets already holds.
                if (File.Exists(fileNameSettings))
                {
                    var categorySets = new List<CategorySet>();

                    // FileShare.ReadWrite allows the file to be opened while another process holds
                    // it open for writing.
                    using var fs = new FileStream(fileNameSettings, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var xDoc = XElement.Load(fs);
                    // Sets are read from CategorySet children of a CategorySets element under the
                    // document root; a missing element yields no sets.
                    var xCategorySets = xDoc.Element("CategorySets");

                    var xSets = xCategorySets?.Elements("CategorySet");
                    if (xSets is not null)
                    {
                        foreach (var xSet in xSets)
                        {
                            try
                            {
                                var set = new CategorySet
                                {
                                    Name = xSet.Element("Name")?.Value ?? string.Empty,
                                    Description = xSet.Element("Description")?.Value ?? string.Empty,
                                    RelatedPlugin = xSet.Element("RelatedPlugin")?.Value ?? string.Empty
                                };

                                var xCategories = xSet.Element("BuiltInCategories");
                                if (xCategories is not null)
                                {
                                    foreach (var xBic in xCategories.Elements("BuiltInCategory"))
                                    {
                                        // Category names that do not parse as BuiltInCategory are
                                        // dropped individually, while the rest of the set is kept.
                                        if (Enum.TryParse(xBic.Value, out BuiltInCategory bic))
                                        {
                                            set.BuiltInCategories.Add(bic);
                                        }
                                    }
                                }

                                // Sets without a name or without any valid category are discarded;
                                // an exception while reading one set skips only that set.
                                if (!string.IsNullOrEmpty(set.Name) && set.BuiltInCategories.Any())
                                {
                                    categorySets.Add(set);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    _allCategorySets.AddRange(categorySets.OrderBy(c => c.Name, new OrdinalStringComparer()));
                }

                // Shows global sets, whose RelatedPlugin is empty, plus sets for the current
                // plugin, ordered by name with OrdinalStringComparer.
                foreach (var set in _allCategorySets
                             .Where(c => string.IsNullOrEmpty(c.RelatedPlugin) || c.RelatedPlugin == RelatedPlugin)
                             .OrderBy(c => c.Name, new OrdinalStringComparer()))
                {
                    CategorySets.Add(set);
                }
            });
        }

        private void SaveCategorySets()
        {
            // Sets from other plugins are included, so saving here does not drop them.
            _userSettingsService.Set(_allCategorySets, "CategorySets");
        }

        private void SaveAsSet(bool global)
        {
            SafeExecute.Execute(() =>
            {
                var set = new CategorySet
                {
                    Name = NewSetName,
                    Description = NewSetDescription,
                    RelatedPlugin = global ? string.Empty : RelatedPlugin
                };
                // The set captures whatever is checked at save time, including categories hidden
                // by the current filters.
                set.BuiltInCategories.AddRange(
                    Categories.Where(c => c.IsSelected).Select(c => c.SourceBuiltInCategory));

                // ObservableCollection cannot sort in place, so the visible list is copied, the
                // new set appended, and the collection refilled in name order. Names are not
                // checked for uniqueness, so a repeated name adds a second entry.
                var categorySets = CategorySets.ToList();
                CategorySets.Clear();
                _allCategorySets.Add(set);
                categorySets.Add(set);
                foreach (var categorySet in categorySets.OrderBy(c => c.Name, new OrdinalStringComparer()))
                {
                    CategorySets.Add(categorySet);
                }

                // Closes the popup before persisting the full list, including the new set.
                IsOpenSaveAsSetPopup = false;
                SaveCategorySets();
            });
        }

        #endregion
    }
}
