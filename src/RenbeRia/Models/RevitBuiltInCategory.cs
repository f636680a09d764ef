/*
 * Wraps a Revit built-in category for selection lists and XML storage. It keeps the parsed enum
 * value and, for text that does not parse, the raw loaded string so that text is written back
 * unchanged. Label, bound-parameter support and category type group are looked up from Revit on
 * first read and cached, with empty, false or Other as fallbacks when a lookup fails.
 * Sub-categories are kept sorted by display name and take the parent's type group when their own
 * is Other. Equality and hashing use only the enum value and the raw string.
 */
namespace RenbeRia.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using Autodesk.Revit.DB;
    using ModPlusAPI.Abstractions;
    using ModPlusAPI.IO;
    using ModPlusAPI.Mvvm;

    /// <summary>Built-in-категория Revit</summary>
    public class RevitBuiltInCategory : ObservableObject, ICloneable<RevitBuiltInCategory>, System.IEquatable<RevitBuiltInCategory>
    {
        private bool _isSelected;
        private BuiltInCategory _sourceBuiltInCategory;
        /// <summary>
        /// Raw text last assigned to BuiltInCategory. It is emptied once a valid enum value is set
        /// and kept when the text did not parse.
        /// </summary>
        private string _loadedBuiltInCategory;
        private readonly OrdinalStringComparer _ordinalStringComparer;
        /// <summary>
        /// For these three caches, null means not yet looked up; each is filled on its first read.
        /// </summary>
        private bool? _allowsBoundParameters;
        private RevitCategoryTypeGroup? _categoryTypeGroup;
        private bool _isVisible = true;
        private bool _isExpanded;
        private string _displayName;

        /// <summary>Initializes a new instance of the <see cref="RevitBuiltInCategory"/> class.</summary>
        public RevitBuiltInCategory()
        {
            // SubCategories starts empty, so AddSubCategory and GetMeAndSubCategories work before
            // anything is loaded.
            _ordinalStringComparer = new OrdinalStringComparer();
            SubCategories = new List<RevitBuiltInCategory>();
        }

        /// <summary>Initializes a new instance of the <see cref="RevitBuiltInCategory"/> class.</summary>
        public RevitBuiltInCategory(BuiltInCategory builtInCategory)
            : this()
        {
            SourceBuiltInCategory = builtInCategory;
        }

        /// <summary>Флаг "выбрано"</summary>
        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value == _isSelected)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Видимость в списке</summary>
        [XmlIgnore]
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Развернута</summary>
        [XmlIgnore]
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Исходная Built-in-категория Revit</summary>
        [XmlIgnore]
        public BuiltInCategory SourceBuiltInCategory
        {
            get => _sourceBuiltInCategory;
            set
            {
                if (_sourceBuiltInCategory == value)
                    return;
                _sourceBuiltInCategory = value;
                // The name is refreshed on every real change, INVALID included. The raw string is
                // cleared only for a valid value, so unparsed text survives. No change
                // notification is raised here.
                BuiltInCategoryName = value.ToString();
                if (value != Autodesk.Revit.DB.BuiltInCategory.INVALID)
                    _loadedBuiltInCategory = string.Empty;
            }
        }

        /// <summary>Built-in-категория Revit</summary>
        public string BuiltInCategory
        {
            // Если загружено неизвестное значение,
            // то при сериализации будет сохранено последнее корректное значение,
            // но при перезагрузке модели будет выгружено загруженное раннее значение
            get
            {
                if (string.IsNullOrEmpty(_loadedBuiltInCategory))
                    return SourceBuiltInCategory.ToString();
                return _loadedBuiltInCategory;
            }
            set
            {
                // The raw text is stored before parsing so that the INVALID assignment below
                // leaves it in place. Example: "OST_Walls" parses, the enum setter clears the raw
                // text, and the getter returns "OST_Walls". Unknown text makes the category
                // INVALID, and the getter returns that same text.
                _loadedBuiltInCategory = value;
                SourceBuiltInCategory = Enum.TryParse(value, out BuiltInCategory builtInCategory)
                    ? builtInCategory
                    : Autodesk.Revit.DB.BuiltInCategory.INVALID;
            }
        }

        /// <summary>Built-in-категория Revit</summary>
        [XmlIgnore]
        public string BuiltInCategoryName { get; set; }

        /// <summary>Имя для отображения</summary>
        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                // A failed lookup caches an empty string, which is not null, so the lookup is not
                // retried.
                if (_displayName == null)
                {
                    try
                    {
                        _displayName = GetDisplayName(SourceBuiltInCategory);
                    }
                    catch
                    {
                        _displayName = string.Empty;
                    }
                }

                return _displayName;
            }
        }
        
        /// <summary>Flag (rvt category.AllowsBoundParameters)</summary>
        [XmlIgnore]
        public bool AllowsBoundParameters
        {
            get
            {
                // On an exception the cache stays null, so the lookup is retried on the next read
                // and false is returned until then.
                if (!_allowsBoundParameters.HasValue)
                {
                    try
                    {
                        _allowsBoundParameters = GetAllowsBoundParameters(SourceBuiltInCategory);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return _allowsBoundParameters.HasValue && _allowsBoundParameters.Value;
            }
        }

        /// <summary>Число, которое определяет группу категорий</summary>
        [XmlIgnore]
        public RevitCategoryTypeGroup CategoryTypeGroup
        {
            get
            {
                if (_categoryTypeGroup is null)
                {
                    // The value is computed from the active document on first read. The setter can
                    // replace the cached value, which is how a sub-category takes its parent's
                    // group.
                    var result = GetCategoryTypeGroup(SourceBuiltInCategory);
                    _categoryTypeGroup = result;
                    return result;
                }

                return _categoryTypeGroup.Value;
            }
            set => _categoryTypeGroup = value;
        }

        /// <summary>Подкатегории</summary>
        public List<RevitBuiltInCategory> SubCategories { get; set; }

        /// <summary>Категория и все подкатегории</summary>
        /// <returns></returns>
        public IEnumerable<RevitBuiltInCategory> GetMeAndSubCategories()
        {
            // Yields lazily: first the category itself, then its direct sub-categories only; their
            // own sub-categories are not visited.
            yield return this;
            foreach (var subCategory in SubCategories)
            {
                yield return subCategory;
            }
        }

        /// <inheritdoc/>
        public RevitBuiltInCategory Clone() =>
            new RevitBuiltInCategory(SourceBuiltInCategory)
            {
                _isSelected = _isSelected,
                _categoryTypeGroup = _categoryTypeGroup,
                SourceBuiltInCategory = SourceBuiltInCategory,
                _loadedBuiltInCategory = _loadedBuiltInCategory,
                SubCategories = SubCategories.Select(c => c.Clone()).ToList()
            };

        /// <summary>Добавить подкатегорию</summary>
        public void AddSubCategory(RevitBuiltInCategory subCategory)
        {
            // The group is settled before sorting; reading it here already runs the lookup for the
            // new sub-category.
            InheritCategoryTypeGroup(subCategory);
            
            // The list is refilled in place rather than replaced, so anyone holding the
            // SubCategories reference sees the sorted result. Sorting reads DisplayName of every
            // entry, which triggers any pending label lookups.
            var list = SubCategories.ToList();
            list.Add(subCategory);
            SubCategories.Clear();
            foreach (var c in list.OrderBy(c => c.DisplayName, _ordinalStringComparer))
            {
                SubCategories.Add(c);
            }
        }

        /// <summary>Добавление коллекции подкатегорий с сортировкой по имени</summary>
        public void AddSubCategories(IEnumerable<RevitBuiltInCategory> subCategories)
        {
            // Works like AddSubCategory for many items: each new entry takes the group rule, then
            // the combined list is sorted once.
            var list = SubCategories.ToList();
            foreach (var c in subCategories)
            {
                InheritCategoryTypeGroup(c);
                list.Add(c);
            }
            SubCategories.Clear();
            foreach (var c in list.OrderBy(c => c.DisplayName, _ordinalStringComparer))
            {
                SubCategories.Add(c);
            }
        }

        private string GetDisplayName(BuiltInCategory builtInCategory)
        {
            // Needs no document; any exception here is caught by the DisplayName getter.
            return LabelUtils.GetLabelFor(builtInCategory);
        }

        private void InheritCategoryTypeGroup(RevitBuiltInCategory subCategory)
        {
            // Other covers unknown categories and failed lookups, so those take the parent's
            // group. Any other group the sub-category already has is kept.
            if (subCategory.CategoryTypeGroup == RevitCategoryTypeGroup.Other)
                subCategory.CategoryTypeGroup = CategoryTypeGroup;
        }

        private RevitCategoryTypeGroup GetCategoryTypeGroup(BuiltInCategory builtInCategory)
        {
            try
            {
                // Requires an open active document. With none, or on any other exception, the
                // catch below gives Other.
                var c = Category.GetCategory(ModPlus.UiApplication.ActiveUIDocument.Document, builtInCategory);
                // A null category maps to Other, and so does any category type other than the
                // three listed.
                if (c is null)
                    return RevitCategoryTypeGroup.Other;
                switch (c.CategoryType)
                {
                    case Autodesk.Revit.DB.CategoryType.Model:
                        return RevitCategoryTypeGroup.Model;
                    case Autodesk.Revit.DB.CategoryType.Annotation:
                        return RevitCategoryTypeGroup.Annotation;
                    case Autodesk.Revit.DB.CategoryType.AnalyticalModel:
                        return RevitCategoryTypeGroup.AnalyticalModel;
                    default:
                        return RevitCategoryTypeGroup.Other;
                }
            }
            catch
            {
                return RevitCategoryTypeGroup.Other;
            }
        }

        private bool GetAllowsBoundParameters(BuiltInCategory builtInCategory)
        {
            // Unlike GetCategoryTypeGroup, this method does not catch exceptions; the
            // AllowsBoundParameters getter catches them. A null category gives false.
            var c = Category.GetCategory(ModPlus.UiApplication.ActiveUIDocument.Document, builtInCategory);
            if (c is not null)
            {
                return c.AllowsBoundParameters;
            }

            return false;
        }

        #region Implementation of IEquatable<RevitBuiltInCategory>

        /// <inheritdoc />
        public bool Equals(RevitBuiltInCategory other)
        {
            // Selection, visibility, cached lookups and sub-categories are ignored. Two instances
            // match when the enum value and the raw string match ordinally, so two INVALID
            // categories loaded from different unknown text are unequal.
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            return _sourceBuiltInCategory == other._sourceBuiltInCategory &&
                   string.Equals(_loadedBuiltInCategory, other._loadedBuiltInCategory, StringComparison.Ordinal);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((RevitBuiltInCategory)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // The hash combines the same two fields that Equals compares, so equal instances
                // get equal hash codes; a null raw string adds 0.
                int hashCode = _sourceBuiltInCategory.GetHashCode();
                hashCode = (hashCode * 397) ^ (_loadedBuiltInCategory != null ? _loadedBuiltInCategory.GetHashCode() : 0);
                return hashCode;
            }
        }
        #endregion
    }
}
