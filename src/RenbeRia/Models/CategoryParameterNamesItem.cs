using System.Collections.Generic;
using System.Linq;
using ModPlusAPI;
using ModPlusAPI.Abstractions;
using ModPlusAPI.IO;

namespace RenbeRia.Models
{
    /// <summary>
    /// Параметры категории с названиями
    /// </summary>
    public class CategoryParameterNamesItem : ICloneable<CategoryParameterNamesItem>
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CategoryParameterNamesItem"/>
        /// </summary>
        public CategoryParameterNamesItem()
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="CategoryParameterNamesItem"/>
        /// </summary>
        /// <param name="category">Категория</param>
        /// <param name="instanceParameters">Параметры экземпляра</param>
        /// <param name="typeParameters">Параметры типа</param>
        public CategoryParameterNamesItem(RevitBuiltInCategory category, List<string> instanceParameters, List<string> typeParameters)
            : this()
        {
            // Null lists are not accepted here: OrderBy throws on a null source. Names are sorted
            // with OrdinalStringComparer before being wrapped, so the list order follows the
            // comparer, not the input order.
            Category = category;
            var stringComparer = new OrdinalStringComparer();
            InstanceParameters = instanceParameters
                .OrderBy(s => s, stringComparer)
                .Select(s => new DisplayParameter(s))
                .ToList();
            TypeParameters = typeParameters
                .OrderBy(s => s, stringComparer)
                .Select(s => new DisplayParameter(s))
                .ToList();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CategoryParameterNamesItem"/> class
        /// </summary>
        /// <param name="category">Revit built-in category</param>
        /// <param name="instanceParameters">Instance parameters</param>
        /// <param name="typeParameters">Type parameters</param>
        public CategoryParameterNamesItem(
            RevitBuiltInCategory category, 
            List<DisplayParameter> instanceParameters,
            List<DisplayParameter> typeParameters)
            : this()
        {
            Category = category;
            var stringComparer = new OrdinalStringComparer();
            // Unlike the string overload, a null list is kept as null rather than throwing.
            // Existing DisplayParameter instances are reordered, not copied.
            InstanceParameters = instanceParameters?
                .OrderBy(s => s.Name, stringComparer)
                .ToList();
            TypeParameters = typeParameters?
                .OrderBy(s => s.Name, stringComparer)
                .ToList();
        }

        /// <summary>
        /// Имя категории
        /// </summary>
        public string DisplayName => Category != null ? Category.DisplayName : Language.GetItem("RevitDlls", "p3");
        
        /// <summary>
        /// Категория
        /// </summary>
        public RevitBuiltInCategory Category { get; set; }

        /// <summary>
        /// Параметры экземпляра
        /// </summary>
        public List<DisplayParameter> InstanceParameters { get; set; }

        /// <summary>
        /// Параметры типа
        /// </summary>
        public List<DisplayParameter> TypeParameters { get; set; }

        /// <inheritdoc />
        public CategoryParameterNamesItem Clone()
        {
            // Makes a deep copy of the category and of every parameter. It goes through the
            // DisplayParameter constructor, so both lists are sorted again. A null category or
            // list stays null.
            var category = Category?.Clone();
            var instanceParameters = InstanceParameters?.Select(p => p.Clone()).ToList();
            var typeParameters = TypeParameters?.Select(p => p.Clone()).ToList();

            return new CategoryParameterNamesItem(category, instanceParameters, typeParameters);
        }
    }
}
