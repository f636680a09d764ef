/*
 * Holds a named, described set of Revit built-in categories tied to a plugin, as a bindable model.
 * The Name, Description and RelatedPlugin setters raise change notifications only when the value
 * really changes. BuiltInCategories is a plain list that is filled directly and announces no
 * changes. The Description setter also re-notifies the two properties derived from it, so views
 * bound to them follow along.
 */
namespace RenbeRia.Models
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Autodesk.Revit.DB;
    using ModPlusAPI.Mvvm;

    /// <summary>Набор категорий</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CategorySet : ObservableObject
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
                // IsVisibleDescription and NameRowSpan have no setters of their own, so this
                // setter is where their changes get announced. With a null or empty description
                // NameRowSpan is 2, otherwise 1.
                OnPropertyChanged(nameof(IsVisibleDescription));
                OnPropertyChanged(nameof(NameRowSpan));
            }
        }

        /// <summary>Отображать описание</summary>
        public bool IsVisibleDescription => !string.IsNullOrEmpty(Description);
        /// <summary>Объединение строк для <see cref="Name"/></summary>
        public int NameRowSpan => IsVisibleDescription ? 1 : 2;

        /// <summary>Плагин, к которому относится набор категорий</summary>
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

        /// <summary>Числовые значения категорий Revit</summary>
        public List<BuiltInCategory> BuiltInCategories { get; set; } = new ();
    }
}
