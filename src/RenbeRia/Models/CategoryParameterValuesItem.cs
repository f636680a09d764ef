using System.Collections.Generic;
using ModPlusAPI;

namespace RenbeRia.Models
{
    /// <summary>
    /// Значения параметров
    /// </summary>
    public class CategoryParameterValuesItem
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CategoryParameterValuesItem"/>
        /// </summary>
        /// <param name="category">Категория</param>
        /// <param name="values">Значения</param>
        public CategoryParameterValuesItem(RevitBuiltInCategory category, List<string> values)
        {
            // The list is stored by reference, so later changes made by the caller show through
            // Values. The category may be null; DisplayName then falls back to the localized text.
            Category = category;
            Values = values;
        }

        /// <summary>
        /// Имя категории
        /// </summary>
        public string DisplayName => Category != null ? Category.DisplayName : Language.GetItem("RevitDlls", "p3");
        
        /// <summary>
        /// Категория
        /// </summary>
        public RevitBuiltInCategory Category { get; }

        /// <summary>
        /// Значения
        /// </summary>
        public List<string> Values { get; }
    }
}
