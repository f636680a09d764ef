/*
 * Edits a filter's equality conditions as a working list. The constructor clones the filter's
 * conditions and switches every condition and subcondition to read-only presentation, and the
 * close command drops blank group entries and switches them back. The add buttons follow the
 * filter's maximum count and group flag, and are rechecked on every list change. Named condition
 * sets are kept in user settings: assigning RelatedPlugin loads them, the visible list shows
 * global sets plus those of that plugin, and saving, removing or selecting a set writes or applies
 * it. Per-condition event subscriptions keep IsEnabledSaveAsSet current.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using RenbeRia.Enums;
using RenbeRia.Models;
using RenbeRia.Utils;
using ModPlusAPI;
using ModPlusAPI.IO;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Services;
using Language = ModPlusAPI.Language;

namespace RenbeRia.ViewModels
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class EqualityParametersEditViewModel : ObservableObject
    {
        /// <summary>
        /// Zero or less means no limit. A positive value caps the number of top-level conditions
        /// only; subconditions inside groups are not counted.
        /// </summary>
        private readonly int _equalityParametersMaximumCount;
        /// <summary>
        /// Negation of the filter's DisableGroupEqualityParameters. It gates the group add button,
        /// and ApplySet uses it to skip group conditions.
        /// </summary>
        private readonly bool _isEnabledGroupConditions;
        private readonly UserSettingsService _userSettingsService;
        /// <summary>
        /// Every stored set, including those tied to other plugins, so that SaveSets writes the
        /// complete list back. EqualityParametersSets holds only the subset visible for
        /// RelatedPlugin.
        /// </summary>
        private readonly List<EqualityParametersSet> _allSets;
        /// <summary>
        /// Conditions currently hooked by ObserveCondition. They are tracked so that
        /// ClearConditionSubscriptions can unhook exactly these, even after they have left the
        /// list.
        /// </summary>
        private readonly List<EqualityParameterValue> _observedConditions = new List<EqualityParameterValue>();
        private AllAny _equalityParametersMatchType;
        private bool _isEnabledAddSimpleCondition;
        private bool _isEnabledAddGroupCondition;
        private string _relatedPlugin;
        private string _newSetName = string.Empty;
        private string _newSetDescription = string.Empty;
        private EqualityParametersSet _selectedEqualityParametersSet;
        private bool _isOpenSaveAsSetPopup;
        private bool _isOpenLoadFromSetPopup;

        public EqualityParametersEditViewModel(
            ElementApplyFilter filter,
            List<CategoryParameterNamesItem> categoryParameterNamesItems,
            bool includeIdAsParameter,
            bool includeZAsParameter,
            bool includeParentGroupAndAssemblyAsParameter,
            bool includeCurtainWallAsParameter,
            bool includeNestedFamilyAsParameter,
            bool includeParentFamilyAsParameter,
            bool includeAreaSchemeAsParameter,
            bool includeInMepSystemAsParameter, 
            bool includeInRebarSystemAsParameter,
            bool includeDocumentTitleAsParameter)
        {
            EqualityParameterValues = new ObservableCollection<EqualityParameterValue>(
                filter.EqualityParameters
                    .Select(e => e.Clone()));
            // Conversion covers two levels, conditions and their direct subconditions. ApplySet,
            // SaveAsSet and OnClosedCommand repeat the same two-level walk.
            foreach (EqualityParameterValue condition in EqualityParameterValues)
            {
                condition.ConvertToReadOnlyPresentation();
                foreach (EqualityParameterValue subCondition in condition.SubConditions)
                {
                    subCondition.ConvertToReadOnlyPresentation();
                }
            }

            // Every add, insert, remove or clear rechecks the add limit and updates
            // IsEnabledClear. It also rebuilds subscriptions, so new conditions get observed and
            // removed ones are released.
            EqualityParameterValues.CollectionChanged += (_, _) =>
            {
                CheckIsEnabledAdd();
                OnPropertyChanged(nameof(IsEnabledClear));
                RefreshConditionSubscriptions();
            };
            Filter = filter;
            EqualityParametersMatchType = filter.EqualityParametersMatchType;
            CategoryParameterNamesItems = categoryParameterNamesItems;
            IncludeIdAsParameter = includeIdAsParameter;
            IncludeZAsParameter = includeZAsParameter;
            IncludeParentGroupAndAssemblyAsParameter = includeParentGroupAndAssemblyAsParameter;
            IncludeCurtainWallAsParameter = includeCurtainWallAsParameter;
            IncludeNestedFamilyAsParameter = includeNestedFamilyAsParameter;
            IncludeParentFamilyAsParameter = includeParentFamilyAsParameter;
            IncludeAreaSchemeAsParameter = includeAreaSchemeAsParameter;
            IncludeInMEPSystemAsParameter = includeInMepSystemAsParameter;
            IncludeInRebarSystemAsParameter = includeInRebarSystemAsParameter;
            IncludeDocumentTitleAsParameter = includeDocumentTitleAsParameter;
            Categories = categoryParameterNamesItems
                .Select(i => i.Category)
                .Distinct()
                .ToList();
            _equalityParametersMaximumCount = filter.EqualityParametersMaximumCount;
            _isEnabledGroupConditions = !filter.DisableGroupEqualityParameters;
            // Settings store named "EqualityParametersSets"; LoadSets and SaveSets use the same
            // name as their key.
            _userSettingsService = new UserSettingsService("EqualityParametersSets");
            _allSets = new List<EqualityParametersSet>();
            EqualityParametersSets = new ObservableCollection<EqualityParametersSet>();
            EqualityParametersSets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEnabledLoadFromSet));
            // Called directly because no CollectionChanged has fired yet. It must come after the
            // maximum count and group flag above are assigned, since it reads both.
            CheckIsEnabledAdd();
            RefreshConditionSubscriptions();
        }

        public ObservableCollection<EqualityParameterValue> EqualityParameterValues { get; set; }

        public ElementApplyFilter Filter { get; }

        public AllAny EqualityParametersMatchType
        {
            get => _equalityParametersMatchType;
            set
            {
                if (_equalityParametersMatchType == value)
                    return;
                _equalityParametersMatchType = value;
                OnPropertyChanged();
            }
        }

        public List<CategoryParameterNamesItem> CategoryParameterNamesItems { get; }
        
        public List<RevitBuiltInCategory> Categories { get; }

        public bool IsEnabledAddSimpleCondition
        {
            get => _isEnabledAddSimpleCondition;
            set
            {
                if (_isEnabledAddSimpleCondition == value)
                    return;
                _isEnabledAddSimpleCondition = value;
                OnPropertyChanged();
            } 
        }

        public bool IsEnabledAddGroupCondition
        {
            get => _isEnabledAddGroupCondition;
            set
            {
                if (_isEnabledAddGroupCondition == value)
                    return;
                _isEnabledAddGroupCondition = value;
                OnPropertyChanged();
            } 
        }

        public bool IsEnabledClear => EqualityParameterValues.Count > 0;

        public bool IncludeIdAsParameter { get; }

        public bool IncludeZAsParameter { get; }

        public bool IncludeParentGroupAndAssemblyAsParameter { get; }

        public bool IncludeCurtainWallAsParameter { get; }

        public bool IncludeNestedFamilyAsParameter { get; }

        public bool IncludeParentFamilyAsParameter { get; }

        public bool IncludeAreaSchemeAsParameter { get; }

        public bool IncludeInMEPSystemAsParameter { get; }

        public bool IncludeInRebarSystemAsParameter { get; }

        public bool IncludeDocumentTitleAsParameter { get; }

        /// <summary>
        /// Each assignment reloads sets from settings, even if the value is unchanged. Until it is
        /// assigned, the set lists stay empty.
        /// </summary>
        internal string RelatedPlugin
        {
            get => _relatedPlugin;
            set
            {
                _relatedPlugin = value;
                LoadSets();
            }
        }

        public ObservableCollection<EqualityParametersSet> EqualityParametersSets { get; }

        /// <summary>
        /// Selecting a non-null set immediately replaces the current conditions through ApplySet.
        /// Because of the ReferenceEquals check, picking the instance that is already selected does
        /// nothing.
        /// </summary>
        public EqualityParametersSet SelectedEqualityParametersSet
        {
            get => _selectedEqualityParametersSet;
            set
            {
                if (ReferenceEquals(_selectedEqualityParametersSet, value))
                    return;
                _selectedEqualityParametersSet = value;
                OnPropertyChanged();
                if (value is not null)
                    ApplySet(value);
            }
        }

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

        public bool IsOpenLoadFromSetPopup
        {
            get => _isOpenLoadFromSetPopup;
            set
            {
                if (_isOpenLoadFromSetPopup == value)
                    return;
                // Resetting the selection when the popup opens lets the same set be chosen again,
                // since the setter ignores an identical reference.
                if (value)
                    SelectedEqualityParametersSet = null;
                _isOpenLoadFromSetPopup = value;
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
                OnPropertyChanged(nameof(IsEnabledSaveSet));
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
        /// Recomputed on each read. RefreshConditionSubscriptions and ConditionOnPropertyChanged
        /// raise its change notice.
        /// </summary>
        public bool IsEnabledSaveAsSet => HasConditionsToSave();

        public bool IsEnabledLoadFromSet => EqualityParametersSets.Count > 0;

        public bool IsEnabledSaveSet => !string.IsNullOrEmpty(NewSetName);

        /// <summary>
        /// Each read of a command property creates a new RelayCommand.
        /// </summary>
        public ICommand SaveAsSetCommand => new RelayCommand(() => IsOpenSaveAsSetPopup = true);

        public ICommand SaveAsPluginSetCommand => new RelayCommand(() => SaveAsSet(false));

        public ICommand SaveAsGlobalSetCommand => new RelayCommand(() => SaveAsSet(true));

        public ICommand SaveAsSetCancelCommand => new RelayCommand(() => IsOpenSaveAsSetPopup = false);

        public ICommand LoadFromSetCommand => new RelayCommand(() => IsOpenLoadFromSetPopup = true);

        /// <summary>
        /// Removes the set from both the visible list and _allSets, then persists. The load popup
        /// closes once no visible set remains.
        /// </summary>
        public ICommand RemoveEqualityParametersSetCommand => new RelayCommand<EqualityParametersSet>(
            set => SafeExecute.Execute(() =>
            {
                EqualityParametersSets.Remove(set);
                _allSets.Remove(set);
                SaveSets();
                if (EqualityParametersSets.Count == 0)
                    IsOpenLoadFromSetPopup = false;
            }));

        public ICommand AddCommand => new RelayCommand(() => EqualityParameterValues.Add(new EqualityParameterValue()));

        public ICommand AddGroupCommand => new RelayCommand(() => EqualityParameterValues.Add(new EqualityParameterValue { IsGroup = true }));

        /// <summary>
        /// The copy is inserted directly after its source.
        /// </summary>
        public ICommand CloneConditionCommand => new RelayCommand<EqualityParameterValue>(
            value =>
            {
                int index = EqualityParameterValues.IndexOf(value);
                EqualityParameterValues.Insert(index + 1, value.Clone());
            });

        public ICommand RemoveConditionCommand => new RelayCommand<EqualityParameterValue>(value =>
        {
            EqualityParameterValues.Remove(value);
        });

        public ICommand ClearCommand => new RelayCommand(() => EqualityParameterValues.Clear());

        public ICommand OnClosedCommand => new RelayCommand(
            () => SafeExecute.Execute(() =>
            {
            // Removes group subconditions that have neither a name nor values. The loop walks
            // backwards so RemoveAt does not shift indexes that have not been visited yet. Blank
            // top-level conditions are kept.
            foreach (EqualityParameterValue group in EqualityParameterValues.Where(p => p.IsGroup))
            {
                for (int i = group.SubConditions.Count - 1; i >= 0; i--)
                {
                    if (string.IsNullOrEmpty(group.SubConditions[i].Name) &&
                        string.IsNullOrEmpty(group.SubConditions[i].StringValues))
                        group.SubConditions.RemoveAt(i);
                }
            }
                // Returns every remaining condition and subcondition from read-only presentation,
                // mirroring the constructor.
                foreach (EqualityParameterValue condition in EqualityParameterValues)
                {
                    condition.ConvertFromReadOnlyPresentation();
                    foreach (EqualityParameterValue subCondition in condition.SubConditions)
                    {
                        subCondition.ConvertFromReadOnlyPresentation();
                    }
                }
                // Detaches the per-condition handlers that ObserveCondition added.
                ClearConditionSubscriptions();
        }));

        /// <summary>
        /// For example, with a maximum of 5: a count of 5 disables both buttons, and a count of 4
        /// enables simple conditions while group conditions follow the group flag. A maximum of 0
        /// never disables either button on count.
        /// </summary>
        private void CheckIsEnabledAdd()
        {
            if (_equalityParametersMaximumCount > 0 &&
                EqualityParameterValues.Count >= _equalityParametersMaximumCount)
            {
                IsEnabledAddSimpleCondition = false;
                IsEnabledAddGroupCondition = false;
            }
            else
            {
                IsEnabledAddSimpleCondition = true;
                IsEnabledAddGroupCondition = _isEnabledGroupConditions;
            }
        }

        /// <summary>
        /// A group counts only if at least one of its subconditions has a name or values; the
        /// group's own fields are not checked. A plain condition counts if it has either one.
        /// </summary>
        private bool HasConditionsToSave()
        {
            return EqualityParameterValues.Any(v =>
                v.IsGroup
                    ? v.SubConditions.Any(s => !IsEmptyCondition(s))
                    : !IsEmptyCondition(v));
        }

        /// <summary>
        /// Empty means both Name and StringValues are null or empty. Whitespace counts as content
        /// here, unlike the name check in IsConditionWithoutParameterName.
        /// </summary>
        private static bool IsEmptyCondition(EqualityParameterValue value)
        {
            return string.IsNullOrEmpty(value.Name) && string.IsNullOrEmpty(value.StringValues);
        }

        /// <summary>
        /// True if any plain condition, or any subcondition inside a group, is flagged by
        /// IsConditionWithoutParameterName. Group entries themselves are not tested.
        /// </summary>
        internal bool HasConditionsWithoutParameterName()
        {
            return EqualityParameterValues.Any(v =>
                v.IsGroup
                    ? v.SubConditions.Any(IsConditionWithoutParameterName)
                    : IsConditionWithoutParameterName(v));
        }

        /// <summary>
        /// The name must be null, empty or whitespace, and the condition must either hold some
        /// content or use the ReadOnly equality type. For example: name "  " with values "5" gives
        /// true; no name and no values with type ReadOnly gives true; no name and no values with
        /// another type gives false.
        /// </summary>
        private static bool IsConditionWithoutParameterName(EqualityParameterValue value)
        {
            return string.IsNullOrWhiteSpace(value.Name) &&
                   (!IsEmptyCondition(value) || value.EqualityType == ParameterEqualityType.ReadOnly);
        }

        /// <summary>
        /// Tears down and rebuilds every hook instead of tracking changes, so a condition is never
        /// subscribed twice. It then notifies IsEnabledSaveAsSet, since the set of conditions may
        /// have changed.
        /// </summary>
        private void RefreshConditionSubscriptions()
        {
            ClearConditionSubscriptions();
            foreach (EqualityParameterValue condition in EqualityParameterValues)
            {
                ObserveCondition(condition);
                foreach (EqualityParameterValue subCondition in condition.SubConditions)
                {
                    ObserveCondition(subCondition);
                }
            }

            OnPropertyChanged(nameof(IsEnabledSaveAsSet));
        }

        private void ClearConditionSubscriptions()
        {
            foreach (EqualityParameterValue condition in _observedConditions)
            {
                condition.PropertyChanged -= ConditionOnPropertyChanged;
                condition.SubConditions.CollectionChanged -= SubConditionsOnCollectionChanged;
            }
            _observedConditions.Clear();
        }

        private void ObserveCondition(EqualityParameterValue condition)
        {
            condition.PropertyChanged += ConditionOnPropertyChanged;
            condition.SubConditions.CollectionChanged += SubConditionsOnCollectionChanged;
            _observedConditions.Add(condition);
        }

        /// <summary>
        /// Adding or removing a subcondition triggers a full rebuild, so a new subcondition gets
        /// observed too.
        /// </summary>
        private void SubConditionsOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshConditionSubscriptions();
        }

        /// <summary>
        /// Only edits to the name or values can change whether anything is savable, so other
        /// property changes are ignored.
        /// </summary>
        private void ConditionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EqualityParameterValue.Name) ||
                e.PropertyName == nameof(EqualityParameterValue.StringValues))
                OnPropertyChanged(nameof(IsEnabledSaveAsSet));
        }

        /// <summary>
        /// Replaces the current conditions with clones from the set. Groups are skipped when group
        /// conditions are disabled, and adding stops at the maximum count. For example, with a
        /// maximum of 3, a set of 5 plain conditions applies only the first 3. Each Clear and Add
        /// runs the collection handler, so limits and subscriptions stay current.
        /// </summary>
        private void ApplySet(EqualityParametersSet set)
        {
            SafeExecute.Execute(() =>
            {
                EqualityParameterValues.Clear();
                foreach (EqualityParameterValue value in set.EqualityParameters)
                {
                    if (value.IsGroup && !_isEnabledGroupConditions)
                        continue;
                    if (_equalityParametersMaximumCount > 0 &&
                        EqualityParameterValues.Count >= _equalityParametersMaximumCount)
                        break;

                    EqualityParameterValue appliedValue = value.Clone();
                    appliedValue.ConvertToReadOnlyPresentation();
                    foreach (EqualityParameterValue subCondition in appliedValue.SubConditions)
                    {
                        subCondition.ConvertToReadOnlyPresentation();
                    }

                    EqualityParameterValues.Add(appliedValue);
                }

                // The set's match type replaces the current one, and the load popup closes.
                EqualityParametersMatchType = set.MatchType;
                IsOpenLoadFromSetPopup = false;
            });
        }

        private void SaveAsSet(bool global)
        {
            SafeExecute.Execute(() =>
            {
                EqualityParametersSet set = new EqualityParametersSet
                {
                    Name = NewSetName,
                    Description = NewSetDescription,
                    RelatedPlugin = global ? string.Empty : RelatedPlugin,
                    MatchType = EqualityParametersMatchType
                };

                foreach (EqualityParameterValue value in EqualityParameterValues)
                {
                    EqualityParameterValue storageValue = value.Clone();
                    // In groups, blank subconditions are dropped, and a group left with none is
                    // skipped entirely. Blank plain conditions are skipped as well. Only clones
                    // are trimmed, so the list being edited is unchanged.
                    if (storageValue.IsGroup)
                    {
                        for (int i = storageValue.SubConditions.Count - 1; i >= 0; i--)
                        {
                            if (IsEmptyCondition(storageValue.SubConditions[i]))
                                storageValue.SubConditions.RemoveAt(i);
                        }

                        if (storageValue.SubConditions.Count == 0)
                            continue;
                    }
                    else if (IsEmptyCondition(storageValue))
                    {
                        continue;
                    }

                    // Stored copies are kept out of read-only presentation; ApplySet converts them
                    // back when the set is loaded.
                    storageValue.ConvertFromReadOnlyPresentation();
                    foreach (EqualityParameterValue subCondition in storageValue.SubConditions)
                    {
                        subCondition.ConvertFromReadOnlyPresentation();
                    }

                    set.EqualityParameters.Add(storageValue);
                }

                // When nothing is savable, the popup closes without storing anything, and the
                // typed name and description are kept.
                if (set.EqualityParameters.Count == 0)
                {
                    IsOpenSaveAsSetPopup = false;
                    return;
                }

                _allSets.Add(set);
                // Rebuilds the visible list sorted by name with OrdinalStringComparer, so the new
                // set appears in order rather than at the end.
                List<EqualityParametersSet> savedSets = EqualityParametersSets.ToList();
                savedSets.Add(set);
                EqualityParametersSets.Clear();
                foreach (EqualityParametersSet savedSet in savedSets.OrderBy(c => c.Name, new OrdinalStringComparer()))
                {
                    EqualityParametersSets.Add(savedSet);
                }

                NewSetName = string.Empty;
                NewSetDescription = string.Empty;
                IsOpenSaveAsSetPopup = false;
                // Persisting comes last, after _allSets already includes the new set.
                SaveSets();
            });
        }

        /// <summary>
        /// Rebuilds both lists from settings. Stored sets with an empty name, or with null or empty
        /// EqualityParameters, are dropped; the null-conditional Count compares false for null.
        /// Visible sets are the global ones plus those matching RelatedPlugin, sorted by name.
        /// </summary>
        private void LoadSets()
        {
            SafeExecute.Execute(() =>
            {
                _allSets.Clear();
                EqualityParametersSets.Clear();
                List<EqualityParametersSet> savedSets =
                    _userSettingsService.Get<List<EqualityParametersSet>>("EqualityParametersSets");
                if (savedSets is not null)
                    _allSets.AddRange(savedSets.Where(s => !string.IsNullOrEmpty(s.Name) && s.EqualityParameters?.Count > 0));

                foreach (EqualityParametersSet set in _allSets
                             .Where(s => string.IsNullOrEmpty(s.RelatedPlugin) || s.RelatedPlugin == RelatedPlugin)
                             .OrderBy(s => s.Name, new OrdinalStringComparer()))
                {
                    EqualityParametersSets.Add(set);
                }
            });
        }

        /// <summary>
        /// Writes the whole _allSets list, including global sets and sets of other plugins, under
        /// the same key LoadSets reads.
        /// </summary>
        private void SaveSets()
        {
            _userSettingsService.Set(_allSets, "EqualityParametersSets");
        }
    }
}
