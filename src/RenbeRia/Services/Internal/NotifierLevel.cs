namespace RenbeRia.Services.Internal
{
    /// <summary>
    /// Уровень напоминания, которым раскрашивается заголовок окна Revit
    /// </summary>
    internal enum NotifierLevel
    {
        /// <summary>
        /// Без раскраски
        /// </summary>
        None,

        /// <summary>
        /// Зеленый
        /// </summary>
        Green,

        /// <summary>
        /// Оранжевый
        /// </summary>
        Orange,

        /// <summary>
        /// Красный
        /// </summary>
        Red
    }
}
