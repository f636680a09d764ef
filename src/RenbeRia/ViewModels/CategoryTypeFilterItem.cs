/*
 * Holds one entry of a category-type filter list: an optional type group, its label, a fixed total
 * and a changeable selected count. The count is shown as "selected/total" text and as a localized
 * tooltip. Setting IsActive to true reports this item to the handler passed at construction, so
 * the owner learns which entry became active.
 */
using System;
using System.ComponentModel;
using RenbeRia.Models;
using ModPlusAPI;
using ModPlusAPI.Mvvm;

namespace RenbeRia.ViewModels
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CategoryTypeFilterItem : ObservableObject
    {
        /// <summary>
        /// Invoked with this item only when IsActive changes to true; the null-conditional call
        /// lets a null handler be passed without error.
        /// </summary>
        private readonly Action<CategoryTypeFilterItem> _activateHandler;
        private int _selectedCount;
        private bool _isActive;

        public CategoryTypeFilterItem(RevitCategoryTypeGroup? typeGroup, string displayName, int totalCount, Action<CategoryTypeFilterItem> activateHandler)
        {
            TypeGroup = typeGroup;
            DisplayName = displayName;
            TotalCount = totalCount;
            _activateHandler = activateHandler;
        }

        public RevitCategoryTypeGroup? TypeGroup { get; }

        public string DisplayName { get; }

        public int TotalCount { get; }

        /// <summary>
        /// Also raises change notices for CountText, CountToolTip and HasSelected, because they are
        /// computed from this value and bindings would otherwise show stale text.
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            set
            {
                if (_selectedCount == value)
                    return;
                _selectedCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CountText));
                OnPropertyChanged(nameof(CountToolTip));
                OnPropertyChanged(nameof(HasSelected));
            }
        }

        public bool HasSelected => SelectedCount > 0;

        /// <summary>
        /// For example, 3 selected out of 10 gives "3/10".
        /// </summary>
        public string CountText => $"{SelectedCount}/{TotalCount}";

        public string CountToolTip => string.Format(Language.GetItem("RevitDlls", "t18"), SelectedCount, TotalCount);

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value)
                    return;
                _isActive = value;
                OnPropertyChanged();
                // Only the change to true calls the handler. Setting false just notifies, and
                // setting true while already true returns early without calling it.
                if (value)
                    _activateHandler?.Invoke(this);
            }
        }
    }
}
