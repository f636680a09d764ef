namespace RenbeRia.Models.Internal
{
    using System.Collections.Generic;

    /// <summary>
    /// Вкладка ленты с ее командами по панелям
    /// </summary>
    public class RibbonTab
    {
        /// <param name="name">Имя вкладки</param>
        public RibbonTab(string name)
        {
            // The name is fixed once the tab is built. Panels starts empty, and IsEmpty turns
            // false after any Add, even when the added panel has no commands.
            Name = name;
        }

        /// <summary>
        /// Имя вкладки
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Панели с командами
        /// </summary>
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        /// <summary>
        /// На вкладке нет панелей
        /// </summary>
        public bool IsEmpty => Panels.Count == 0;

        /// <summary>
        /// Добавить панель
        /// </summary>
        public void Add(RibbonPanel panel) => Panels.Add(panel);
    }
}
