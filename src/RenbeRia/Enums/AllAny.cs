namespace RenbeRia.Enums
{
    /// <summary>
    /// Как сочетаются условия набора: все или любое
    /// </summary>
    public enum AllAny
    {
        /// <summary>
        /// Все условия
        /// </summary>
        All,

        /// <summary>
        /// Любое условие
        /// </summary>
        Any
    }
}
