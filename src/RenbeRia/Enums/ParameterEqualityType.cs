namespace RenbeRia.Enums
{
    /// <summary>
    /// Способ проверки значения параметра в условии
    /// </summary>
    public enum ParameterEqualityType
    {
        /// <summary>
        /// Равно
        /// </summary>
        Equal,

        /// <summary>
        /// Не равно
        /// </summary>
        NotEqual,

        /// <summary>
        /// Начинается с
        /// </summary>
        Begins,

        /// <summary>
        /// Содержит
        /// </summary>
        Contains,

        /// <summary>
        /// Параметр есть
        /// </summary>
        Presence,

        /// <summary>
        /// Параметра нет
        /// </summary>
        Absence,

        /// <summary>
        /// Только для чтения
        /// </summary>
        ReadOnly
    }
}
