namespace RenbeRia.Utils;

using System.Collections.Generic;
using Autodesk.Revit.DB;

/// <summary>
/// Расширения элементов и категорий Revit
/// </summary>
public static class ElementExtensions
{
    /// <summary>
    /// Элемент относится к встроенной категории
    /// </summary>
    public static bool Is(this Element element, BuiltInCategory builtInCategory) => element.Category.Is(builtInCategory);

    /// <summary>
    /// Категория - указанная встроенная категория; для null - false
    /// </summary>
    public static bool Is(this Category category, BuiltInCategory builtInCategory) =>
        category != null && category.BuiltInCategory == builtInCategory;

    /// <summary>
    /// Идентификатор отрицательный (так обозначены встроенные категории и параметры)
    /// </summary>
    public static bool IsNegative(this ElementId id) => id.Value < 0;

    /// <summary>
    /// Идентификатор - одна из встроенных категорий
    /// </summary>
    public static bool IsAnyOf(this ElementId id, List<BuiltInCategory> builtInCategories) => builtInCategories.Contains(id.ToBuiltInCategory());

    /// <summary>
    /// Встроенная категория с этим идентификатором
    /// </summary>
    public static BuiltInCategory ToBuiltInCategory(this ElementId id) => (BuiltInCategory)id.Value;
}
