namespace RenbeRia.Models.Internal
{
    using Autodesk.Revit.DB;
    using ModPlusAPI.Mvvm;

    /// <summary>
    /// Подкатегория в окне видимости подкатегорий
    /// </summary>
    public class SubCategory : ObservableObject
    {
        /// <summary>
        /// The state given to the constructor is kept so that IsHiddenChanged can tell which rows
        /// the user toggled in the window.
        /// </summary>
        private readonly bool _initialIsHidden;
        private bool _isHidden;

        /// <param name="category">Подкатегория Revit</param>
        /// <param name="isHidden">Скрыта на виде</param>
        public SubCategory(Category category, bool isHidden)
        {
            Id = category.Id;
            Name = category.Name;
            _initialIsHidden = isHidden;
            _isHidden = isHidden;
        }

        /// <summary>
        /// Идентификатор подкатегории
        /// </summary>
        public ElementId Id { get; }

        /// <summary>
        /// Имя подкатегории
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Скрыта на виде
        /// </summary>
        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                // There is no equality check, so assigning the same value still raises
                // PropertyChanged. Toggling twice brings IsHiddenChanged back to false.
                _isHidden = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Видимость изменена в окне
        /// </summary>
        public bool IsHiddenChanged => _isHidden != _initialIsHidden;
    }
}
