// Замена ModPlusAPI (платформа ModPlus): файлы конфигурации пользователя и организации,
// XML вида <Config><Section><Key>значение</Key></Section></Config>.
namespace ModPlusAPI
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>Файл конфигурации пользователя в папке данных пользователя</summary>
    public static class UserConfigFile
    {
        private static readonly object Lock = new object();

        public static string FileName => Path.Combine(Constants.UserDataDirectory, "UserConfig.xml");

        /// <summary>Значение параметра; пустая строка, если его нет</summary>
        public static string GetValue(string section, string key)
        {
            lock (Lock)
                return ConfigXml.GetValue(ConfigXml.Load(FileName), section, key);
        }

        /// <summary>Записать значение параметра; saveConfigFileAfterSetValue - сохранить файл сразу</summary>
        public static void SetValue(string section, string key, string value, bool saveConfigFileAfterSetValue)
        {
            lock (Lock)
            {
                var config = ConfigXml.Load(FileName) ?? new XElement("Config");
                var sectionElement = config.Element(section);
                if (sectionElement == null)
                    config.Add(sectionElement = new XElement(section));
                sectionElement.SetElementValue(key, value ?? string.Empty);
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                config.Save(FileName);
            }
        }
    }

    /// <summary>Файл конфигурации организации (задает администратор; есть не всегда)</summary>
    public static class OrganizationConfigFile
    {
        public static string FileName => Path.Combine(Constants.UserDataDirectory, "OrganizationConfig.xml");

        public static bool Exists => File.Exists(FileName);

        /// <summary>Значение параметра; пустая строка, если его нет</summary>
        public static string GetValue(string section, string key) => ConfigXml.GetValue(ConfigXml.Load(FileName), section, key);
    }

    internal static class ConfigXml
    {
        public static XElement Load(string fileName) => File.Exists(fileName) ? XElement.Load(fileName) : null;

        public static string GetValue(XElement config, string section, string key)
        {
            return config?.Element(section)?.Elements(key).FirstOrDefault()?.Value ?? string.Empty;
        }
    }
}
