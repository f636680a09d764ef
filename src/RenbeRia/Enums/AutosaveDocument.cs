namespace RenbeRia.Enums
{
    /// <summary>
    /// Какие документы сохраняет служба автосохранения
    /// </summary>
    public enum AutosaveDocument
    {
        /// <summary>
        /// Проекты
        /// </summary>
        Project,

        /// <summary>
        /// Семейства
        /// </summary>
        Family,

        /// <summary>
        /// Проекты и семейства
        /// </summary>
        ProjectAndFamily
    }
}
