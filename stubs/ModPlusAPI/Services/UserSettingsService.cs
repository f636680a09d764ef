// Замена ModPlusAPI (платформа ModPlus): настройки пользователя, сериализованные в XML, по файлу
// на набор: <папка данных>/<имя>.xml, значение каждого ключа сериализуется в элемент с именем ключа
// (по умолчанию - имя типа).
namespace ModPlusAPI.Services
{
    using System;
    using System.IO;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    public class UserSettingsService
    {
        private static readonly object Lock = new object();
        private readonly string _name;

        public UserSettingsService(string name)
        {
            _name = name;
        }

        private string FileName => Path.Combine(Constants.UserDataDirectory, _name + ".xml");

        /// <summary>Прочитать настройки; если их нет - новый экземпляр типа (для строки - null)</summary>
        public T Get<T>(string key = null)
        {
            lock (Lock)
            {
                var element = File.Exists(FileName) ? XElement.Load(FileName).Element(key ?? typeof(T).Name) : null;
                if (element != null)
                {
                    using var reader = element.CreateReader();
                    return (T)CreateSerializer<T>(key).Deserialize(reader);
                }

                return typeof(T) == typeof(string) ? default : (T)Activator.CreateInstance(typeof(T));
            }
        }

        /// <summary>Сохранить настройки</summary>
        public void Set<T>(T value, string key = null)
        {
            lock (Lock)
            {
                var root = File.Exists(FileName) ? XElement.Load(FileName) : new XElement("Settings");
                var document = new XDocument();
                using (var writer = document.CreateWriter())
                    CreateSerializer<T>(key).Serialize(writer, value);
                root.Element(document.Root.Name)?.Remove();
                root.Add(document.Root);
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                root.Save(FileName);
            }
        }

        private static XmlSerializer CreateSerializer<T>(string key) =>
            new XmlSerializer(typeof(T), new XmlRootAttribute(key ?? typeof(T).Name));
    }
}
