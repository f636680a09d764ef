/*
 * Holds a named set of parameter-value conditions tied to a plugin, with MatchType choosing
 * whether all or any of the conditions must hold. Name, Description and RelatedPlugin raise change
 * notifications only when their value really changes. MatchType and the EqualityParameters list
 * are plain properties, so changes to them are not announced to bound views.
 */
namespace RenbeRia.Models
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Enums;
    using ModPlusAPI.Mvvm;

    /// <summary>Набор условий проверки значений параметров</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class EqualityParametersSet : ObservableObject
    {
        private string _name;
        private string _description;
        private string _relatedPlugin;

        /// <summary>Имя набора</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Описание</summary>
        public string Description
        {
            get => _description;
            set
            {
                if (_description == value)
                    return;
                _description = value;
                OnPropertyChanged();
                // Both derived properties depend only on Description, so this setter re-notifies
                // them. A null or empty description makes NameRowSpan 2 and hides the description;
                // any other text gives 1.
                OnPropertyChanged(nameof(IsVisibleDescription));
                OnPropertyChanged(nameof(NameRowSpan));
            }
        }

        /// <summary>Отображать описание</summary>
        public bool IsVisibleDescription => !string.IsNullOrEmpty(Description);
        /// <summary>Объединение строк для <see cref="Name"/></summary>
        public int NameRowSpan => IsVisibleDescription ? 1 : 2;

        /// <summary>Плагин, к которому относится набор условий</summary>
        public string RelatedPlugin
        {
            get => _relatedPlugin;
            set
            {
                if (_relatedPlugin == value)
                    return;
                _relatedPlugin = value;
                OnPropertyChanged();
            }
        }
        /// <summary>Проверки всех или любого из указанных условий</summary>
        public AllAny MatchType { get; set; }
        
        /// <summary>Условия проверки значений параметров</summary>
        public List<EqualityParameterValue> EqualityParameters { get; set; } = new ();
    }
}
