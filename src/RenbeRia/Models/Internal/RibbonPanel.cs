namespace RenbeRia.Models.Internal
{
    using System.Collections.Generic;

    /// <summary>
    /// Панель ленты с ее командами
    /// </summary>
    public class RibbonPanel
    {
        /// <param name="name">Имя панели</param>
        public RibbonPanel(string name)
        {
            // The name is fixed once the panel is built. Commands starts empty, so IsEmpty stays
            // true until Add has been called at least once.
            Name = name;
        }

        /// <summary>
        /// Имя панели
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Команды панели
        /// </summary>
        public List<RibbonCommand> Commands { get; } = new List<RibbonCommand>();

        /// <summary>
        /// На панели нет команд
        /// </summary>
        public bool IsEmpty => Commands.Count == 0;

        /// <summary>
        /// Добавить команду
        /// </summary>
        public void Add(RibbonCommand command) => Commands.Add(command);
    }
}
