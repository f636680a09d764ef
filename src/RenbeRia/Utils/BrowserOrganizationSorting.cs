/*
 * Orders tree items the way a browser organization sorts them, so a caller can reorder a UI tree
 * in place. Before sorting, each item must be registered as a group, whose key comes from a
 * folder's grouping parameter or from a bare name, or as a view, whose key is read from a Revit
 * element through the organization's sorting parameter. Compare then places every group before
 * every view. Groups are ranked by key kind, then key, then name. Views are ranked by key, display
 * name and element id, reversed when the organization sorts descending. Sort applies that order to
 * a list, using moves when the list is an ObservableCollection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using RenbeRia.Utils.Internal;


namespace RenbeRia.Utils
{
    using View = Autodesk.Revit.DB.View;

    /// <summary>
    /// Both paths hold a single id, so ReadKey's link-following loop never runs for them and the id
    /// is read directly as the final parameter.
    /// </summary>
    public static class BrowserOrganizationExtensions
    {
        public static IList<ElementId> GetSortingPath(this BrowserOrganization organization)
        {
            return new[] { organization.SortingParameterId };
        }

        public static IList<ElementId> GetGroupingPath(this FolderItemInfo folderItem)
        {
            return new[] { folderItem.ElementId };
        }
    }

    public sealed class BrowserOrganizationSorting<TItem> : IComparer<TItem>
        where TItem : class
    {
        /// <summary>
        /// Nulls are treated as empty strings, so a missing display or group name sorts as the
        /// empty name instead of failing.
        /// </summary>
        private static readonly IComparer<string> Names =
            Comparer<string>.Create(
                (a, b) => NamingUtils.CompareNames(a ?? string.Empty, b ?? string.Empty));

        private readonly IList<ElementId> _sortingPath;
        private readonly bool _descending;
        /// <summary>
        /// Keyed by reference identity, so two items that override Equals to match still get
        /// separate entries. Registration keeps each item in at most one of the two dictionaries.
        /// </summary>
        private readonly Dictionary<TItem, GroupEntry> _groups = new Dictionary<TItem, GroupEntry>(ReferenceComparer.Instance);
        private readonly Dictionary<TItem, ViewEntry> _views = new Dictionary<TItem, ViewEntry>(ReferenceComparer.Instance);

        public BrowserOrganizationSorting(BrowserOrganization organization)
        {
            if (organization == null)
                throw new ArgumentNullException(nameof(organization));

            _sortingPath = organization.GetSortingPath();
            // The descending flag is applied only in CompareViews; group order does not change
            // with it.
            _descending = organization.SortingOrder == SortingOrder.Descending;
        }

        public bool IsDescending => _descending;

        public void RegisterGroup(TItem group, View view, FolderItemInfo folderItem)
        {
            if (folderItem == null)
                throw new ArgumentNullException(nameof(folderItem));

            RegisterGroup(group, view, folderItem.GetGroupingPath(), folderItem.Name);
        }

        public void RegisterGroup(
            TItem group,
            View view,
            IList<ElementId> groupingPath,
            string groupName)
        {
            if (group == null)
                throw new ArgumentNullException(nameof(group));

            if (view == null)
                throw new ArgumentNullException(nameof(view));

            if (groupingPath == null)
                throw new ArgumentNullException(nameof(groupingPath));

            // Registering again replaces the earlier entry, and removing any view entry keeps the
            // item from being treated as both kinds.
            _views.Remove(group);
            _groups[group] = new GroupEntry(
                ReadKey(view, groupingPath, groupName, true),
                groupName);
        }

        /// <summary>
        /// Used when there is no element to read from: the key's text is the group name and it has
        /// no number, so GetGroupOrder ranks it by that text alone.
        /// </summary>
        public void RegisterGroup(TItem group, string groupName)
        {
            if (group == null)
                throw new ArgumentNullException(nameof(group));

            _views.Remove(group);
            _groups[group] = new GroupEntry(
                new BrowserSortKey(groupName, null, null, true),
                groupName);
        }

        public void RegisterView(TItem item, View view, string displayName)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (view == null)
                throw new ArgumentNullException(nameof(view));

            // Mirrors RegisterGroup: a former group entry is dropped so the item now compares as a
            // view.
            _groups.Remove(item);
            _views[item] = new ViewEntry(
                ReadKey(view, _sortingPath, displayName, false),
                displayName ?? string.Empty,
                GetIdValue(view.Id));
        }

        /// <summary>
        /// A group always comes before a view, whatever the sort order. For a group against a view,
        /// EnsureView still runs on the view so an unregistered item throws instead of quietly
        /// sorting last. Two null items return 0 from the reference check; one null item throws.
        /// </summary>
        public int Compare(TItem x, TItem y)
        {
            if (ReferenceEquals(x, y))
                return 0;

            var leftGroup = FindGroup(x);
            var rightGroup = FindGroup(y);

            if (leftGroup != null && rightGroup != null)
                return CompareGroups(leftGroup, rightGroup);

            if (leftGroup != null)
            {
                EnsureView(y);
                return -1;
            }

            if (rightGroup != null)
            {
                EnsureView(x);
                return 1;
            }

            return CompareViews(EnsureView(x), EnsureView(y));
        }

        public void Sort<T>(IList<T> items) where T : TItem
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            if (items.Count < 2)
                return;

            // The whole order is computed first, so if the comparer throws partway, the list has
            // not been changed yet. OrderBy is stable, so items that compare equal keep their
            // relative order.
            var sorted = items.OrderBy(i => (TItem)i, this).ToList();
            if (items is ObservableCollection<T> observable)
            {
                // Targets are filled from the front; once positions 0..k-1 hold their final items,
                // the item for position k sits at or after k. One Move per change gives the bound
                // view move notifications instead of a reset.
                for (var target = 0; target < sorted.Count; target++)
                {
                    var source = observable.IndexOf(sorted[target]);
                    if (source != target)
                        observable.Move(source, target);
                }
            }
            else
            {
                for (var target = 0; target < sorted.Count; target++)
                {
                    // Only positions whose item actually changes are written, which avoids
                    // needless setter work.
                    if (!ReferenceEquals(items[target], sorted[target]))
                        items[target] = sorted[target];
                }
            }
        }

        /// <summary>
        /// A negative id value is cast to a built-in parameter. A non-negative id must name a
        /// ParameterElement, whose definition is then looked up on the element; anything else
        /// yields null.
        /// </summary>
        private static Parameter GetParameter(Element element, ElementId id)
        {
            if (element == null || id == null || id == ElementId.InvalidElementId)
                return null;

            var value = GetIdValue(id);
            if (value < 0)
                return element.get_Parameter((BuiltInParameter)value);

            return element.Document.GetElement(id) is ParameterElement definition
                ? element.get_Parameter(definition.GetDefinition())
                : null;
        }

        /// <summary>
        /// Follows every path step but the last through ElementId parameters to reach the element
        /// that holds the final parameter. With grouping true, the key text stays the group's own
        /// name while the number still comes from the element; for views the text comes from the
        /// parameter value.
        /// </summary>
        private static BrowserSortKey ReadKey(
            Element element,
            IList<ElementId> path,
            string fallback,
            bool grouping)
        {
            // An empty path or an invalid final id means no sort parameter, so the fallback text
            // is used even for views.
            if (path.Count == 0 || path.Last() == ElementId.InvalidElementId)
                return new BrowserSortKey(fallback, null, null, true);

            for (var i = 0; i < path.Count - 1; i++)
            {
                var link = GetParameter(element, path[i]);
                if (link?.StorageType != StorageType.ElementId || !link.HasValue)
                    return Missing(fallback, grouping);

                element = element.Document.GetElement(link.AsElementId());
                if (element == null)
                    return Missing(fallback, grouping);
            }

            var id = path.Last();
            var value = GetIdValue(id);
            // -1 is the invalid id, and values outside the int range cannot be built-in
            // parameters; both become INVALID, so only the special family and level branches are
            // skipped and the generic lookup still runs.
            var parameterId = value < -1L && value >= int.MinValue
                ? (BuiltInParameter)value
                : BuiltInParameter.INVALID;

            // The element may itself be a view family type, or else its type is checked; an
            // element with neither skips the family branch.
            var family = element as ViewFamilyType ??
                         element.Document.GetElement(element.GetTypeId()) as ViewFamilyType;
            if (family != null)
            {
                // Family-based keys carry the family name, a fixed family rank as the number, and
                // the type name as the third part only for the family-and-type parameters.
                if (IsFamilyParameter(parameterId) || IsFamilyAndTypeParameter(parameterId))
                {
                    return new BrowserSortKey(
                        family.FamilyName,
                        GetFamilyOrder(family.ViewFamily),
                        IsFamilyAndTypeParameter(parameterId) ? family.Name : string.Empty,
                        true);
                }

                if (parameterId == BuiltInParameter.ELEM_TYPE_PARAM ||
                    parameterId == BuiltInParameter.VIEW_TYPE_SCHEDULES)
                {
                    return new BrowserSortKey(grouping ? fallback : family.Name, null, null, true);
                }
            }

            // Plan views sort by their associated level's elevation, with the level name as text
            // for views.
            if (parameterId == BuiltInParameter.PLAN_VIEW_LEVEL &&
                element is View view)
            {
                var level = view.GenLevel;
                return level == null
                    ? Missing(fallback, grouping)
                    : new BrowserSortKey(grouping ? fallback : level.Name, level.ProjectElevation, null, true);
            }

            var parameter = GetParameter(element, id);
            if (parameter == null || !parameter.HasValue)
                return Missing(fallback, grouping);

            // For integer and double values a view's text is empty, so its order comes from the
            // number alone.
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return new BrowserSortKey(grouping ? fallback : parameter.AsString(), null, null, true);
                case StorageType.Integer:
                    return new BrowserSortKey(grouping ? fallback : string.Empty, parameter.AsInteger(), null, true);
                case StorageType.Double:
                    return new BrowserSortKey(grouping ? fallback : string.Empty, parameter.AsDouble(), null, true);
                case StorageType.ElementId:
                    var target = element.Document.GetElement(parameter.AsElementId());
                    if (target is Level level)
                        return new BrowserSortKey(grouping ? fallback : level.Name, level.ProjectElevation, null, true);

                    // A phase gets a number only when its sequence parameter has a value;
                    // otherwise it falls through to the name-based key below.
                    if (target is Phase phase)
                    {
                        var order = phase.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER);
                        if (order != null && order.HasValue)
                            return new BrowserSortKey(grouping ? fallback : phase.Name, order.AsInteger(), null, true);
                    }

                    // The conditional binds looser than ??, so groups use the fallback text, and
                    // views use the target's name, then the parameter's value string, then empty.
                    return new BrowserSortKey(grouping ? fallback : target?.Name ?? parameter.AsValueString() ?? string.Empty, null, null, true);
            }

            // Reached for storage types not handled above, such as None.
            return new BrowserSortKey(fallback, null, null, true);
        }

        /// <summary>
        /// A group with no readable value keeps its own name as text. A view gets empty text and a
        /// false final flag.
        /// </summary>
        private static BrowserSortKey Missing(string fallback, bool grouping)
        {
            return grouping
                ? new BrowserSortKey(fallback, null, null, true)
                : new BrowserSortKey(string.Empty, null, null, false);
        }

        private static bool IsFamilyParameter(BuiltInParameter parameter)
        {
            return parameter == BuiltInParameter.VIEW_FAMILY ||
                   parameter == BuiltInParameter.VIEW_FAMILY_SCHEDULES ||
                   parameter == BuiltInParameter.ELEM_FAMILY_PARAM;
        }

        private static bool IsFamilyAndTypeParameter(BuiltInParameter parameter)
        {
            return parameter == BuiltInParameter.VIEW_FAMILY_AND_TYPE ||
                   parameter == BuiltInParameter.VIEW_FAMILY_AND_TYPE_SCHEDULES ||
                   parameter == BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM;
        }

        /// <summary>
        /// Fixed rank for view families; any family not listed gets 100 and so follows all listed
        /// ones.
        /// </summary>
        private static int GetFamilyOrder(ViewFamily family)
        {
            return family switch
            {
                ViewFamily.StructuralPlan => 0,
                ViewFamily.FloorPlan => 1,
                ViewFamily.CeilingPlan => 2,
                ViewFamily.ThreeDimensional => 3,
                ViewFamily.Elevation => 4,
                ViewFamily.Section => 5,
                ViewFamily.Detail => 6,
                ViewFamily.ImageView => 7,
                ViewFamily.Drafting => 8,
                ViewFamily.Walkthrough => 9,
                ViewFamily.AreaPlan => 10,
                ViewFamily.Legend => 11,
                _ => 100
            };
        }

        private static long GetIdValue(ElementId id)
        {
            return id.Value;
        }

        /// <summary>
        /// Example: a key with a number or text "1st Floor" ranks 0, text "???" ranks 1, and "Roof"
        /// ranks 2, so digit-led groups come first and the "???" group precedes named ones.
        /// </summary>
        private static int GetGroupOrder(BrowserSortKey key)
        {
            if (key.Number.HasValue || (key.Text.Length > 0 && char.IsDigit(key.Text[0])))
                return 0;

            return key.Text == "???" ? 1 : 2;
        }

        /// <summary>
        /// Group name is the last tie-breaker, for groups whose keys compare equal, such as several
        /// groups that share the same fallback key.
        /// </summary>
        private static int CompareGroups(GroupEntry left, GroupEntry right)
        {
            var result = GetGroupOrder(left.Key).CompareTo(GetGroupOrder(right.Key));
            if (result == 0)
                result = left.Key.CompareTo(right.Key, Names);
            if (result == 0)
                result = Names.Compare(left.Name, right.Name);
            return result;
        }

        private int CompareViews(ViewEntry left, ViewEntry right)
        {
            var result = left.Key.CompareTo(right.Key, Names);
            if (result == 0)
                result = Names.Compare(left.DisplayName, right.DisplayName);
            // The element id is the final tie-breaker, so two distinct registered views never
            // compare equal unless they share an id.
            if (result == 0)
                result = left.Id.CompareTo(right.Id);
            // Negating the sign rather than the raw result avoids overflow when the result is
            // int.MinValue.
            return _descending ? -Math.Sign(result) : result;
        }

        private GroupEntry FindGroup(TItem item)
        {
            return item != null && _groups.TryGetValue(item, out var group)
                ? group
                : null;
        }

        /// <summary>
        /// Reaching this with an unregistered item is a usage error, so it throws rather than
        /// guessing a position.
        /// </summary>
        private ViewEntry EnsureView(TItem item)
        {
            if (item != null && _views.TryGetValue(item, out var view))
                return view;

            throw new InvalidOperationException(
                $"The tree item '{item}' is not registered in {nameof(BrowserOrganizationSorting<TItem>)}. " +
                "Call RegisterGroup or RegisterView for every item before sorting");
        }

        /// <summary>
        /// A null group name is stored as empty so the name tie-breaker never sees null.
        /// </summary>
        private sealed class GroupEntry
        {
            public GroupEntry(BrowserSortKey key, string name)
            {
                Key = key;
                Name = name ?? string.Empty;
            }

            public BrowserSortKey Key { get; }

            public string Name { get; }
        }

        private sealed class ViewEntry
        {
            public ViewEntry(BrowserSortKey key, string displayName, long id)
            {
                Key = key;
                DisplayName = displayName;
                Id = id;
            }

            public BrowserSortKey Key { get; }

            public string DisplayName { get; }

            public long Id { get; }
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, matching the
        /// reference-based Equals.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<TItem>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(TItem x, TItem y) => ReferenceEquals(x, y);

            public int GetHashCode(TItem obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
