namespace RenbeRia.Models
{
    /// <summary>Информация о выбранном параметре</summary>
    public class SelectedParameterInfo
    {
        /// <summary>Initializes a new instance of the <see cref="SelectedParameterInfo"/> class.</summary>
        /// <param name="name">Имя параметра</param>
        /// <param name="key">Ключ параметра (в формате BuiltInParameterGroup + Id)</param>
        /// <param name="isInstance">Флаг экземпляра</param>
        /// <param name="isKeySelected">Флаг указывающий, что в параметре или его имени содержится символ Шифра</param>
        public SelectedParameterInfo(string name, string key, bool isInstance, bool isKeySelected)
        {
            // The values are stored as given. Nothing checks for null, and Key is not validated
            // against its documented format.
            Name = name;
            Key = key;
            IsInstance = isInstance;
            IsKeySelected = isKeySelected;
        }

        /// <summary>Имя параметра</summary>
        public string Name { get; }

        /// <summary>Ключ параметра (в формате BuiltInParameterGroup + Id)</summary>
        public string Key { get; }

        /// <summary>Флаг экземпляра</summary>
        public bool IsInstance { get; }

        /// <summary>Флаг указывающий, что в параметре или его имени содержится символ Шифра</summary>
        public bool IsKeySelected { get; }
    }
}
