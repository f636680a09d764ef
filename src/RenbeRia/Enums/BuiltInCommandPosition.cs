namespace RenbeRia.Enums
{
    /// <summary>
    /// Положение панели встроенных команд на вкладке «Изменить»
    /// </summary>
    public enum BuiltInCommandPosition
    {
        /// <summary>
        /// В начале вкладки
        /// </summary>
        Start,

        /// <summary>
        /// В конце вкладки
        /// </summary>
        End
    }
}
