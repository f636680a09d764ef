namespace RenbeRia.Models.Internal
{
    /// <summary>
    /// Избранная команда
    /// </summary>
    public class FavoriteCommand
    {
        /// <summary>
        /// Для сериализации
        /// </summary>
        public FavoriteCommand()
        {
        }

        /// <param name="ribbonCommand">Команда ленты</param>
        public FavoriteCommand(RibbonCommand ribbonCommand)
        {
            // Only Id and Text are taken from the ribbon command. IsLarge keeps its default of
            // false, so a command added to favorites starts as a small button.
            Id = ribbonCommand.Id;
            Text = ribbonCommand.Text;
        }

        /// <summary>
        /// Идентификатор команды (см. <see cref="RibbonCommand.Id"/>)
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Название команды
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Большая кнопка
        /// </summary>
        public bool IsLarge { get; set; }
    }
}
