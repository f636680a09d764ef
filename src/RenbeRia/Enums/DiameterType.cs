namespace RenbeRia.Enums
{
    /// <summary>
    /// Какой диаметр стержня арматуры берется
    /// </summary>
    public enum DiameterType
    {
        /// <summary>
        /// Номинальный
        /// </summary>
        Nominal,

        /// <summary>
        /// Модельный
        /// </summary>
        Model
    }
}
