namespace RenbeRia.Enums
{
    /// <summary>
    /// Часть вкладки документа, которая раскрашивается
    /// </summary>
    public enum TabColorizeZone
    {
        /// <summary>
        /// Фон
        /// </summary>
        Background,

        /// <summary>
        /// Левая граница
        /// </summary>
        BorderLeft,

        /// <summary>
        /// Нижняя граница
        /// </summary>
        BorderBottom,

        /// <summary>
        /// Верхняя граница
        /// </summary>
        BorderTop,

        /// <summary>
        /// Правая граница
        /// </summary>
        BorderRight,

        /// <summary>
        /// Все границы
        /// </summary>
        BorderAll
    }
}
