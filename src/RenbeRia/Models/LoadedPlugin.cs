using System.Collections.Generic;
using RenbeRia.Models.Interfaces;

namespace RenbeRia.Models
{
    /// <summary>
    /// Плагин ModPlus, установленный для Revit: его команда и подкоманды на ленте
    /// </summary>
    public class LoadedPlugin : ILoadedPlugin
    {
        /// <inheritdoc />
        public string Name { get; set; }

        /// <summary>
        /// Путь к сборке плагина
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Полное имя класса команды
        /// </summary>
        public string FullClassName { get; set; }

        /// <summary>
        /// Полное имя класса доступности команды
        /// </summary>
        public string AvailabilityClassName { get; set; }

        /// <summary>
        /// Классы доступности подкоманд
        /// </summary>
        public List<string> AvailabilityClassNameForSubCommands { get; set; }

        /// <summary>
        /// Маленькая иконка
        /// </summary>
        public string SmallIconUrl { get; set; }

        /// <summary>
        /// Большая иконка
        /// </summary>
        public string BigIconUrl { get; set; }

        /// <summary>
        /// Изображение всплывающей справки
        /// </summary>
        public string ToolTipHelpImage { get; set; }

        /// <summary>
        /// Имена подкоманд
        /// </summary>
        public List<string> SubPluginsNames { get; set; } = new List<string>();

        /// <summary>
        /// Классы подкоманд
        /// </summary>
        public List<string> SubClassNames { get; set; } = new List<string>();

        /// <summary>
        /// Маленькие иконки подкоманд
        /// </summary>
        public List<string> SubSmallIconsUrl { get; set; } = new List<string>();

        /// <summary>
        /// Большие иконки подкоманд
        /// </summary>
        public List<string> SubBigIconsUrl { get; set; } = new List<string>();

        /// <summary>
        /// Изображения справки подкоманд
        /// </summary>
        public List<string> SubHelpImages { get; set; } = new List<string>();

        /// <summary>
        /// На ленту выводятся только подкоманды
        /// </summary>
        public bool BuildOnlySubCommands { get; set; }

        /// <summary>
        /// Подкоманды выводятся в порядке <see cref="SubCommandsOrder"/>
        /// </summary>
        public bool BuildByOrder { get; set; }

        /// <summary>
        /// Порядок подкоманд (номера с единицы)
        /// </summary>
        public List<int> SubCommandsOrder { get; set; } = new List<int>();
    }
}
