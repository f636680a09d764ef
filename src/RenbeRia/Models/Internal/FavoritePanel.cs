namespace RenbeRia.Models.Internal
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Панель избранных команд
    /// </summary>
    public class FavoritePanel
    {
        /// <summary>
        /// Имя панели
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Команды панели
        /// </summary>
        public ObservableCollection<FavoriteCommand> Commands { get; set; } = new ObservableCollection<FavoriteCommand>();
    }
}
