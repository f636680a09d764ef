// Замена ModPlusAPI (платформа ModPlus): строки интерфейса из языкового файла
// <папка данных>/Languages/<язык>.xml вида <ModPlus><Section><key>текст</key></Section></ModPlus>;
// если строки нет - возвращается сам ключ.
namespace ModPlusAPI
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public static class Language
    {
        private static readonly Dictionary<string, XElement> Files = new Dictionary<string, XElement>();

        /// <summary>Текущий язык</summary>
        public static string CurrentLanguageName { get; set; } = "ru-RU";

        /// <summary>Языки, для которых сайт ModPlus открывается на русском</summary>
        public static List<string> RusWebLanguages { get; } = new List<string> { "ru-RU", "uk-UA", "be-BY", "kk-KZ" };

        /// <summary>Локальное имя группы меню (раздел CUI); если его нет - само имя</summary>
        public static string TryGetCuiLocalGroupName(string groupName) => GetItem("CUI", groupName.ToLower()) is var value &&
                                                                           value != groupName.ToLower() ? value : groupName;

        /// <summary>Локальное имя плагина или его подкоманды (раздел плагина, ключ LN или LN1, LN2...)</summary>
        public static string GetPluginLocalName(string pluginName, int commandIndex = 0) => GetPluginItem(pluginName, "LN", commandIndex);

        /// <summary>Краткое описание плагина или его подкоманды (ключ SD)</summary>
        public static string GetPluginShortDescription(string pluginName, int commandIndex = 0) => GetPluginItem(pluginName, "SD", commandIndex);

        /// <summary>Полное описание плагина или его подкоманды (ключ FD)</summary>
        public static string GetPluginFullDescription(string pluginName, int commandIndex = 0) => GetPluginItem(pluginName, "FD", commandIndex);

        public static string GetItem(string section, string key)
        {
            var value = GetLanguageFile()?.Element(section)?.Element(key)?.Value;
            return string.IsNullOrEmpty(value) ? key : value;
        }

        /// <summary>
        /// Строки языкового файла для привязок XAML: поставщикам XmlDataProvider из ресурсов (обычно Lang с
        /// XPath="ModPlus/Раздел") задается текущий языковой файл, например
        /// Text="{Binding Source={StaticResource Lang}, XPath=h1}"
        /// </summary>
        public static void SetLanguageProviderForResourceDictionary(System.Windows.ResourceDictionary resources)
        {
            foreach (var provider in resources.Values.OfType<System.Windows.Data.XmlDataProvider>())
            {
                var document = new System.Xml.XmlDocument();
                document.LoadXml((GetLanguageFile() ?? new XElement("ModPlus")).ToString());
                provider.Document = document;
            }
        }

        /// <summary>Общая строка (раздел Common)</summary>
        public static string GetCommonItem(string key) => GetItem("Common", key);

        private static string GetPluginItem(string pluginName, string key, int commandIndex)
        {
            var value = GetLanguageFile()?.Element(pluginName)?.Element(commandIndex == 0 ? key : key + commandIndex)?.Value;
            return string.IsNullOrEmpty(value) ? "Localization error" : value;
        }

        private static XElement GetLanguageFile()
        {
            var fileName = Path.Combine(Constants.UserDataDirectory, "Languages", CurrentLanguageName + ".xml");
            lock (Files)
            {
                if (!Files.TryGetValue(fileName, out var file))
                    Files[fileName] = file = File.Exists(fileName) ? XElement.Load(fileName) : null;
                return file;
            }
        }
    }
}
