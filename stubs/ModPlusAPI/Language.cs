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

        public static string GetItem(string section, string key)
        {
            var value = GetLanguageFile()?.Element(section)?.Element(key)?.Value;
            return string.IsNullOrEmpty(value) ? key : value;
        }

        /// <summary>Общая строка (раздел Common)</summary>
        public static string GetCommonItem(string key) => GetItem("Common", key);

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
