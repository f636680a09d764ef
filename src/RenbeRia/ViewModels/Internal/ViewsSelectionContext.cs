/*
 * Builds a checkable tree of the active Revit document's views, schedules and sheets, grouped the
 * way the project browser organization groups them, and tracks which of them the user picks. The
 * constructor first records the ids of the open views, then fills Items through BuildTree.
 * BuildTree filters each element kind with a FilteredElementCollector and passes it to
 * GetItemsOfBrowserOrganization, which turns browser folder paths into nested TreeGroup and
 * TreeView items. Later work (pre-selection, filtering, counting, checking open views) walks that
 * same tree lazily through GetAllViews, so Items must exist first. The obsolete constructor maps
 * its old arguments onto the main one: views are included when there is no type filter or the
 * filter names a non-schedule type, schedules when asked for or named in the filter, and sheets
 * never.
 */
namespace RenbeRia.ViewModels.Internal
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Input;

    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using ModPlusAPI;
    using ModPlusAPI.Mvvm;
    using Models.Internal.ViewsTree;
    using ModPlusStyle.Controls;
    using Utils;

    /// <summary>
    /// The context for ViewsSelection control
    /// </summary>
    internal class ViewsSelectionContext : ObservableObject
    {
        /// <summary>
        /// Captured once in the constructor, so views opened afterwards are not seen by
        /// CheckOpenedViewsCommand.
        /// </summary>
        private readonly List<ElementId> _openedViewIds;
        private string _searchValue;
        private bool _showOnlyChecked;

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewsSelectionContext"/> class.
        /// </summary>
        /// <param name="includeSchedules">Include schedule views?</param>
        /// <param name="includeDependedViews">Include dependent views?</param>
        /// <param name="onlyViewTypes">Filter by view types. If null or empty - view types filter is not applied</param>
        [Obsolete("Используйте конструктор с аргументами includeViews и includeSheets")]
        public ViewsSelectionContext(bool includeSchedules, bool includeDependedViews, List<ViewType> onlyViewTypes)
            : this(
                onlyViewTypes == null || onlyViewTypes.Count == 0 || onlyViewTypes.Any(t => !IsScheduleViewType(t)), 
                includeSchedules || onlyViewTypes != null && onlyViewTypes.Any(IsScheduleViewType),
                false, 
                includeDependedViews, 
                onlyViewTypes)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewsSelectionContext"/> class.
        /// </summary>
        /// <param name="includeViews">Include views?</param>
        /// <param name="includeSchedules">Include schedule views?</param>
        /// <param name="includeSheets">Include sheets?</param>
        /// <param name="includeDependedViews">Include dependent views?</param>
        /// <param name="onlyViewTypes">Filter by view types. If null or empty - view types filter is not applied</param>
        /// <param name="preSelected">Массив Id элементов для предварительного выбора</param>
        public ViewsSelectionContext(bool includeViews, bool includeSchedules, bool includeSheets, bool includeDependedViews, List<ViewType> onlyViewTypes, List<ElementId> preSelected = null)
        {
            // ToList materializes the lazy GetOpenViewIds once. The order matters: the tree must
            // be built before the button test and the pre-selection, because both walk its
            // TreeView items.
            _openedViewIds = GetOpenViewIds().ToList();
            BuildTree(includeViews, includeSchedules, includeSheets, includeDependedViews, onlyViewTypes);

            var ids = new HashSet<ElementId>(GetAllViews().Select(v => v.Id));
            // The button shows only when at least one open view is also in the tree. For example,
            // if only a sheet is open and sheets were not included, it stays hidden.
            IsVisibleCheckOpenedViewsButton = ids.Overlaps(_openedViewIds);

            // Marking items here raises their PropertyChanged, and TreeViewOnPropertyChanged turns
            // that into SelectedCount and IsAnySelected notifications.
            ApplyPreSelected(preSelected);
        }

        /// <summary>
        /// Set by BuildTree from GetTitle, according to which element kinds were requested.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Top-level items: one wrapping group per kind when several kinds are shown, otherwise the
        /// branch's items directly.
        /// </summary>
        public List<BaseTreeItem> Items { get; private set; }

        public string SearchValue
        {
            get => _searchValue;
            set
            {
                // Skipping equal values avoids walking every view again when the binding writes
                // back the same text.
                if (_searchValue == value)
                    return;
                _searchValue = value;
                OnPropertyChanged();

                // Each text change immediately recomputes IsVisible for every view in the tree.
                ApplyFilter();
            }
        }

        public bool ShowOnlyChecked
        {
            get => _showOnlyChecked;
            set
            {
                if (_showOnlyChecked == value)
                    return;
                _showOnlyChecked = value;
                OnPropertyChanged();

                // Toggling this reapplies the text filter as well, because ApplyFilter evaluates
                // both conditions together.
                ApplyFilter();
            }
        }

        /// <summary>
        /// A checked view that the filter has hidden is left out of the result.
        /// </summary>
        public List<ElementId> SelectedViewIds => GetAllViews()
            .Where(v => v.IsSelected && v.IsVisible)
            .Select(v => v.Id)
            .ToList();

        /// <summary>
        /// Recounted by walking the whole tree on every read; nothing is cached.
        /// </summary>
        public int SelectedCount => GetAllViews().Count(v => v.IsSelected && v.IsVisible);

        public bool IsAnySelected => SelectedCount > 0;

        /// <summary>
        /// Fixed at construction from the overlap of open views and tree views.
        /// </summary>
        public bool IsVisibleCheckOpenedViewsButton { get; }

        public ICommand BrowserViewCheckStatusChangedCommand =>
            new RelayCommand<MultiBindingValues>(objects =>
            {
                // Values[0] is the TreeView whose check changed and Values[1] a list that contains
                // it. Entries in the list that are not TreeView are dropped by OfType.
                var sourceItem = (TreeView)objects.Values[0];
                var groupItems = ((IList)objects.Values[1]).OfType<TreeView>();
                // The source is skipped by reference, so only the other views copy its state. Each
                // assignment raises that view's own PropertyChanged.
                foreach (var treeView in groupItems.Where(i => i != sourceItem))
                {
                    treeView.IsSelected = sourceItem.IsSelected;
                }
            });

        public ICommand BrowserGroupCheckStatusChangedCommand =>
            new RelayCommand<MultiBindingValues>(objects =>
            {
                // Same pattern as the view command, applied to sibling TreeGroup items.
                var sourceItem = (TreeGroup)objects.Values[0];
                var groupItems = ((IList)objects.Values[1]).OfType<TreeGroup>();
                foreach (var treeView in groupItems.Where(i => i != sourceItem))
                {
                    treeView.IsSelected = sourceItem.IsSelected;
                }
            });

        /// <summary>
        /// A new command instance is created on each read of the property.
        /// </summary>
        public ICommand ExpandAllCommand =>
            new RelayCommand(() => SetExpandState(true));

        public ICommand CollapseAllCommand =>
            new RelayCommand(() => SetExpandState(false));

        public ICommand CheckOpenedViewsCommand =>
            new RelayCommand(() => SafeExecute.Execute(() =>
            {
                // Only checks views: open views that are not in the tree are ignored, and no view
                // is unchecked.
                foreach (var treeView in GetAllViews())
                {
                    if (_openedViewIds.Contains(treeView.Id))
                        treeView.IsSelected = true;
                }
            }));

        /// <summary>
        /// Used both to keep these types out of the views branch and by the obsolete constructor's
        /// argument mapping.
        /// </summary>
        private static bool IsScheduleViewType(ViewType viewType)
        {
            return viewType == ViewType.Schedule ||
                   viewType == ViewType.PanelSchedule ||
                   viewType == ViewType.ColumnSchedule;
        }

        /// <summary>
        /// Branches are added in a fixed order (views, schedules, sheets), each only if requested.
        /// When no kind is requested, Items stays empty.
        /// </summary>
        private void BuildTree(bool includeViews, bool includeSchedules, bool includeSheets, bool includeDependedViews, List<ViewType> onlyViewTypes)
        {
            Title = GetTitle(includeViews, includeSchedules, includeSheets);
            Items = new List<BaseTreeItem>();

            // Reads the document from the active UI document, so one must be open.
            var doc = ModPlus.UiApplication.ActiveUIDocument.Document;

            // Wrapping groups are used only when at least two kinds are requested. For example,
            // views plus sheets gives a count of 2 and two named top groups.
            var useTopGroupings = CountOf(includeViews, includeSchedules, includeSheets) > 1;

            if (includeViews)
            {
                // Dependent views are not filtered out here. GetItemsOfBrowserOrganization keeps
                // or drops them according to includeDependedViews.
                var views = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(View))
                    .OfType<View>()
                    .Where(v =>
                    {
                        if (v.IsTemplate)
                            return false;
                        if (v is ViewSheet)
                            return false;
                        if (!IsModelView(v))
                            return false;
                        if (IsScheduleViewType(v.ViewType))
                            return false;
                        // An empty or null onlyViewTypes means no type restriction.
                        if (onlyViewTypes != null && onlyViewTypes.Count > 0 && !onlyViewTypes.Contains(v.ViewType))
                            return false;

                        return true;
                    });

                AddBranch(
                    GetItemsOfBrowserOrganization(
                        views,
                        BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc),
                        includeDependedViews),
                    useTopGroupings ? ModPlusAPI.Language.GetCommonItem("views") : null);
            }

            if (includeSchedules)
            {
                // Schedules are collected by category and dropped when they are templates,
                // titleblock revision schedules or internal keynote schedules, or when they have a
                // valid OwnerViewId or AssociatedAssemblyInstanceId.
                var schedules = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Schedules)
                    .OfType<ViewSchedule>()
                    .Where(v =>
                    {
                        if (v.IsTemplate)
                            return false;
                        if (v.IsTitleblockRevisionSchedule)
                            return false;
                        if (v.IsInternalKeynoteSchedule)
                            return false;
                        if (v.OwnerViewId != ElementId.InvalidElementId)
                            return false;
                        if (v.AssociatedAssemblyInstanceId != ElementId.InvalidElementId)
                            return false;

                        return true;
                    });

                // Schedules and sheets always pass false, so dependent items are never attached
                // for them.
                AddBranch(
                    GetItemsOfBrowserOrganization(
                        schedules,
                        BrowserOrganization.GetCurrentBrowserOrganizationForSchedules(doc),
                        false),
                    useTopGroupings ? ModPlusAPI.Language.GetItem("RevitDlls", "h202") : null);
            }

            if (includeSheets)
            {
                // Placeholder sheets and templates are excluded.
                var sheets = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(ViewSheet))
                    .OfType<ViewSheet>()
                    .Where(v =>
                    {
                        if (v.IsTemplate)
                            return false;
                        if (v.IsPlaceholder)
                            return false;
                        return true;
                    });

                AddBranch(
                    GetItemsOfBrowserOrganization(
                        sheets,
                        BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc),
                        false,
                        GetSheetCollectionGroups(doc)),
                    useTopGroupings ? ModPlusAPI.Language.GetCommonItem("sheets") : null);
            }
        }

        /// <summary>
        /// A null or empty group name adds the items flat. Otherwise they go, in their sorted
        /// order, under one new group.
        /// </summary>
        private void AddBranch(IEnumerable<BaseTreeItem> treeItems, string topGroupName)
        {
            if (string.IsNullOrEmpty(topGroupName))
            {
                Items.AddRange(treeItems);
            }
            else
            {
                // The wrapping group has no parent and level 0.
                var tg = new TreeGroup(topGroupName, null, 0);
                foreach (var treeItem in treeItems)
                {
                    tg.AddChild(treeItem);
                }

                Items.Add(tg);
            }
        }

        // Black Magic: Use returning Items without calling Items.ToList()
        private IEnumerable<TreeView> GetAllViews()
        {
            // Items is null only before BuildTree runs, and then nothing is yielded.
            if (Items == null)
                yield break;

            foreach (var item in Items)
            {
                if (item is TreeGroup treeGroup)
                {
                    foreach (var groupView in treeGroup.GetViews())
                        yield return groupView;
                }
                else if (item is TreeView treeView)
                {
                    yield return treeView;
                    // Dependent views are yielded right after their primary view, one level deep.
                    foreach (var dependedView in treeView.DependedViews)
                        yield return dependedView;
                }
            }
        }

        /// <summary>
        /// Precedence: the combined title when several kinds are requested, then schedules, then
        /// sheets. The views title is used otherwise, including when no kind is requested.
        /// </summary>
        private string GetTitle(bool hasViews, bool hasSchedules, bool hasSheets)
        {
            if (CountOf(hasViews, hasSchedules, hasSheets) > 1)
                return ModPlusAPI.Language.GetItem("RevitDlls", "h214");

            if (hasSchedules)
                return ModPlusAPI.Language.GetItem("RevitDlls", "h203");

            if (hasSheets)
                return ModPlusAPI.Language.GetItem("RevitDlls", "h213");
            
            return ModPlusAPI.Language.GetItem("RevitDlls", "h199");
        }

        /// <summary>
        /// Counts the true values; for example (true, false, true) gives 2.
        /// </summary>
        private int CountOf(params bool[] values) => values.Count(v => v);

        private static List<TreeGroup> GetSheetCollectionGroups(Document doc)
        {
            return new List<TreeGroup>();
        }

        /// <summary>
        /// A group matches when it has the same parent (by reference) and the same name, and either
        /// both lack a valid sheet collection id or both ids are equal. The same name with the id
        /// present on only one side yields separate groups.
        /// </summary>
        private static bool IsMatchGroup(TreeGroup @group, FolderItemWrapper folderItem, TreeGroup parentGroup)
        {
            if (group.ParentGroup != parentGroup || group.Name != folderItem.Name)
                return false;

            var f = IsValidId(@group.SheetCollectionId);
            var s = IsValidId(folderItem.SheetCollectionId);
            if (f != s)
                return false;

            return f
                ? @group.SheetCollectionId.Equals(folderItem.SheetCollectionId)
                : true;
        }

        /// <summary>
        /// Both null and InvalidElementId count as not valid.
        /// </summary>
        private static bool IsValidId(ElementId id)
        {
            return id != null && id != ElementId.InvalidElementId;
        }

        private IEnumerable<BaseTreeItem> GetItemsOfBrowserOrganization(
            IEnumerable<View> views,
            BrowserOrganization browserOrganization,
            bool includeDependedViews,
            List<TreeGroup> sheetCollectionGroups = null)
        {
            // Use same BrowserOrganizationSorting for sorting top, middle and bottom groups
            var sorting = new BrowserOrganizationSorting<BaseTreeItem>(browserOrganization);
            // Keyed by folder depth, and holds every group created at that depth under any parent.
            // IsMatchGroup then lets views with the same folder path reuse groups instead of
            // duplicating them.
            var dictionaryOfTopTreeGroups = new Dictionary<int, List<TreeGroup>>();
            var topTreeItems = new List<BaseTreeItem>();

            // Create sorted sheets collection groups
            if (sheetCollectionGroups != null && sheetCollectionGroups.Any())
            {
                foreach (var treeGroup in sheetCollectionGroups)
                {
                    sorting.RegisterGroup(treeGroup, treeGroup.Name);
                    topTreeItems.Add(treeGroup);
                }

                // Depth 0 is preloaded so that folder items can match the provided groups.
                dictionaryOfTopTreeGroups.Add(0, sheetCollectionGroups.ToList());
            }

            // Dependent views are collected by primary id and attached after the loop, because one
            // can be enumerated before its primary.
            var dependedViews = new Dictionary<ElementId, List<View>>();
            // Records each created primary TreeView together with its showTitle flag, for the
            // attach pass below.
            var dependentOn = new List<(TreeView, bool)>();

            // Views that fail the browser organization's filters are dropped entirely.
            foreach (var view in views.Where(v => browserOrganization.AreFiltersSatisfied(v.Id)))
            {
                var primaryViewId = view.GetPrimaryViewId();
                // A valid primary id marks a dependent view. When includeDependedViews is false
                // such views are discarded.
                if ((primaryViewId != null) && (primaryViewId != ElementId.InvalidElementId))
                {
                    // Object is a dependent view
                    if (includeDependedViews)
                    {
                        if (dependedViews.TryGetValue(primaryViewId, out var list))
                            list.Add(view);
                        else
                            dependedViews[primaryViewId] = new List<View>(1) { view };
                    }
                }
                else
                {
                    // Object is a non dependent view (or schedule or sheet)
                    var folderItems = GetFolderItems(browserOrganization, view);
                    // The title is shown only for ungrouped items that are neither sheets nor
                    // schedules.
                    var showTitle = (folderItems.Count == 0) && !(view is ViewSheet) && !(view is ViewSchedule);
                    var treeView = CreateTreeView(view, showTitle, sorting);
                    dependentOn.Add((treeView, showTitle));

                    if (folderItems.Count == 0)
                    {
                        topTreeItems.Add(treeView);
                    }
                    else
                    {
                        // Create the path of TreeGroup containing TreeViews
                        var parentGroup = (TreeGroup)null;
                        // Walks the folder path depth by depth. For path [A, B], depth 0 finds or
                        // creates A with no parent, and depth 1 finds or creates B under A. The
                        // view then goes into B.
                        for (var i = 0; i < folderItems.Count; i++)
                        {
                            var folderItem = folderItems[i];
                            var @group = (TreeGroup)null;
                            if (dictionaryOfTopTreeGroups.TryGetValue(i, out var topGroups))
                                @group = topGroups.FirstOrDefault(g => IsMatchGroup(g, folderItem, parentGroup));

                            if (@group == null)
                            {
                                // A new group records its depth and sheet collection id. It is
                                // registered for sorting with its grouping path when one exists,
                                // otherwise by name alone.
                                @group = new TreeGroup(folderItem.Name, parentGroup, i) { SheetCollectionId = folderItem.SheetCollectionId };

                                if (folderItem.GroupingPath != null)
                                    sorting.RegisterGroup(@group, view, folderItem.GroupingPath, folderItem.Name);
                                else
                                    sorting.RegisterGroup(@group, folderItem.Name);

                                if (!dictionaryOfTopTreeGroups.ContainsKey(i))
                                    dictionaryOfTopTreeGroups.Add(i, new List<TreeGroup>(1) { @group });
                                else
                                    dictionaryOfTopTreeGroups[i].Add(@group);


                                // Depth-0 groups become top items, and deeper groups become
                                // children of the group found one level up.
                                if (parentGroup == null)
                                    topTreeItems.Add(@group);
                                else
                                    parentGroup.AddChild(@group);
                            }

                            parentGroup = @group;
                        }

                        // Not null here, since the path had at least one folder.
                        parentGroup.AddChild(treeView);
                    }
                }
            }

            foreach (var (treeView, showTitle) in dependentOn)
            {
                // Dependents whose primary was filtered out or never enumerated have no entry here
                // and are never shown. The ones attached inherit the primary's showTitle.
                if (!dependedViews.TryGetValue(treeView.Id, out var list))
                    continue;

                foreach (var view in list)
                    treeView.AddDependedView(CreateTreeView(view, showTitle, sorting));
            }

            // OrderBy on a bool puts false first, so sheet collection groups come ahead of
            // everything else. The rest follow in the browser sorting order.
            var result = topTreeItems
                .OrderBy(i => !(i is TreeGroup { IsSheetCollection: true }))
                .ThenBy(i => i, sorting)
                .ToList();

            foreach (var baseTreeItem in result)
            {
                // Top groups sort their contents and top views sort their dependents, using the
                // same comparer that ordered the top level.
                switch (baseTreeItem)
                {
                    case TreeGroup treeGroup:
                        treeGroup.Sort(sorting);
                        break;
                    case TreeView treeView:
                        treeView.SortDependedViews(sorting);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Every TreeView, dependent ones included, is created here, so each is registered for
        /// sorting and wired to the count notifications.
        /// </summary>
        private TreeView CreateTreeView(View view, bool showTitle, BrowserOrganizationSorting<BaseTreeItem> sorting)
        {
            var treeView = new TreeView(view, showTitle);
            sorting.RegisterView(treeView, view, treeView.Name);
            treeView.PropertyChanged += TreeViewOnPropertyChanged;
            return treeView;
        }

        private static List<FolderItemWrapper> GetFolderItems(BrowserOrganization browserOrganization, View view)
        {
            var result = new List<FolderItemWrapper>();
            foreach (var folderItemInfo in browserOrganization.GetFolderItems(view.Id))
            {
                // Each FolderItemInfo is disposed right after it is wrapped. Only the wrapper is
                // kept.
                using (folderItemInfo)
                {
                    result.Add(new FolderItemWrapper(folderItemInfo));
                }
            }

            return result;
        }

        /// <summary>
        /// Only the listed browser, report and rendering types are rejected; every other ViewType
        /// passes.
        /// </summary>
        private bool IsModelView(View view)
        {
            switch (view.ViewType)
            {
                case ViewType.ProjectBrowser:
                case ViewType.Report:
                case ViewType.SystemBrowser:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.PresureLossReport:
                case ViewType.Rendering:
                case ViewType.SystemsAnalysisReport:
                    return false;
                default:
                    return true;
            }
        }

        private void TreeViewOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both properties matter because the counts include only views that are selected
                // and visible.
                case nameof(TreeView.IsSelected):
                case nameof(TreeView.IsVisible):
                    OnPropertyChanged(nameof(SelectedCount));
                    OnPropertyChanged(nameof(IsAnySelected));
                    break;
            }
        }

        /// <summary>
        /// A null or empty list does nothing. Ids not in the tree are ignored, duplicates collapse
        /// in the set, and views are only checked, never unchecked.
        /// </summary>
        private void ApplyPreSelected(List<ElementId> preSelected)
        {
            if (preSelected == null || preSelected.Count == 0)
                return;

            var ids = new HashSet<ElementId>(preSelected);
            foreach (var treeView in GetAllViews())
            {
                if (ids.Contains(treeView.Id))
                    treeView.IsSelected = true;
            }
        }

        private void ApplyFilter() => SafeExecute.Execute(() =>
        {
            // Before the tree exists, or when it is empty, filtering does nothing.
            if (Items == null || !Items.Any())
                return;

            var s = SearchValue;
            // searchApplied is true when the text is null or empty, and then every view passes the
            // text test.
            var searchApplied = string.IsNullOrEmpty(s);
            var filterIsApplied = !searchApplied || ShowOnlyChecked;
            
            foreach (var treeView in GetAllViews())
            {
                // Case-insensitive substring match on Name. For example, with text "plan" and
                // ShowOnlyChecked set, a view stays visible only if its name contains "plan" in
                // any case and it is checked.
                var visible = searchApplied || treeView.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) > -1;
                if (visible && ShowOnlyChecked)
                    visible = treeView.IsSelected;

                treeView.IsVisible = visible;
                // Every view is flagged as expanded by search whenever either filter is active,
                // and unflagged when neither is.
                treeView.IsExpandedBySearch = filterIsApplied;
            }
        });

        private void SetExpandState(bool isExpanded) => SafeExecute.Execute(() =>
        {
            // Nothing to expand or collapse before the tree exists.
            if (Items == null)
                return;

            foreach (var treeItem in Items)
            {
                SetExpandState(treeItem, isExpanded);
            }
        });

        private static void SetExpandState(BaseTreeItem treeItem, bool isExpanded)
        {
            // Фикс для расширения иерархии классификации
            // Возможно потребуется дополнить описанием для других объектов, которым не требуется переход в режим
            // расширения поиска, который впоследствии автоматически отключает свойство IsExpanded
            // В настоящий момент проверяется только при нажатии на кнопки расширения/свертывания всех объектов 
            if (!isExpanded)
                treeItem.IsExpandedBySearch = false;

            // Applied top-down: groups recurse into Children and views into DependedViews, so the
            // whole subtree follows.
            treeItem.IsExpanded = isExpanded;

            switch (treeItem)
            {
                case TreeGroup treeGroup:
                    foreach (var child in treeGroup.Children)
                    {
                        SetExpandState(child, isExpanded);
                    }

                    break;
                case TreeView treeView:
                {
                    foreach (var dependedView in treeView.DependedViews)
                        SetExpandState(dependedView, isExpanded);
                    break;
                }
            }
        }

        private IEnumerable<ElementId> GetOpenViewIds()
        {
            // Lazy, and enumerated only once in the constructor, where the ViewId of each open UI
            // view is copied into a list.
            var openViews = ModPlus.UiApplication.ActiveUIDocument.GetOpenUIViews();
            foreach (var openUiView in openViews)
            {
                yield return openUiView.ViewId;
            }
        }
    }
}
