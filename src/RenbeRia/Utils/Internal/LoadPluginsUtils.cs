namespace RenbeRia.Utils.Internal
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using ModPlusAPI;
    using RenbeRia.Models;

    /// <summary>
    /// Меню ModPlus для Revit и установленные плагины из файлов, которые платформа ModPlus
    /// ведет в папке данных пользователя
    /// </summary>
    internal static class LoadPluginsUtils
    {
        /// <summary>
        /// Плагины, установленные для Revit
        /// </summary>
        public static List<LoadedPlugin> LoadedPlugins { get; set; } = new List<LoadedPlugin>();

        /// <summary>
        /// Меню ModPlus для Revit (группы и функции); null, если файла меню нет
        /// </summary>
        public static XElement LoadMenu()
        {
            var fileName = Path.Combine(Constants.UserDataDirectory, "mpMenuRevit.xml");
            return File.Exists(fileName) ? XElement.Load(fileName) : null;
        }

        /// <summary>
        /// Список плагинов для Revit; пустой, если файла списка нет
        /// </summary>
        public static List<LoadedPlugin> LoadPlugins()
        {
            var fileName = Path.Combine(Constants.UserDataDirectory, "mpPluginsRevit.xml");
            if (!File.Exists(fileName))
                return new List<LoadedPlugin>();
            using var stream = File.OpenRead(fileName);
            return (List<LoadedPlugin>)new XmlSerializer(typeof(List<LoadedPlugin>)).Deserialize(stream);
        }
    }
}
