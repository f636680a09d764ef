namespace RenbeRia.Utils
{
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
    }
}
