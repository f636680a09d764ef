namespace RenbeRia.Models
{
    /// <summary>
    /// Группа категорий по типу категории Revit (<see cref="Autodesk.Revit.DB.CategoryType"/>)
    /// </summary>
    public enum RevitCategoryTypeGroup
    {
        /// <summary>
        /// Модель
        /// </summary>
        Model,

        /// <summary>
        /// Аннотации
        /// </summary>
        Annotation,

        /// <summary>
        /// Аналитическая модель
        /// </summary>
        AnalyticalModel,

        /// <summary>
        /// Прочие
        /// </summary>
        Other
    }
}
