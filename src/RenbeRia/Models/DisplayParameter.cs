using System.Xml.Serialization;
using Autodesk.Revit.DB;
using RenbeRia.Utils.Internal;
using ModPlusAPI.Abstractions;
using ModPlusAPI.Mvvm;

namespace RenbeRia.Models
{
    /// <summary>
    /// Параметр для отображения в интерфейсе
    /// </summary>
    public class DisplayParameter : ObservableObject, ICloneable<DisplayParameter>
    {
        /// <summary>
        /// Defaults to true, so every new parameter, including one created through the
        /// parameterless constructor, is shown in the values table.
        /// </summary>
        private bool _visible = true;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DisplayParameter"/>
        /// </summary>
        public DisplayParameter()
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DisplayParameter"/>
        /// </summary>
        /// <param name="name">Имя параметра</param>
        public DisplayParameter(string name)
        {
            // The name must not be null, because ToUpper would throw. An empty key makes HasKey
            // false. The description comes from SpecificParameterHelper.
            Name = name;
            NameUpper = name.ToUpper();
            Key = string.Empty;
            Description = SpecificParameterHelper.GetDescription(name);
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DisplayParameter"/>
        /// </summary>
        /// <param name="name">Имя параметра</param>
        /// <param name="key">Ключ параметра</param>
        public DisplayParameter(string name, string key)
        {
            // The key may be null or empty; HasKey treats both as "no key".
            Name = name;
            NameUpper = name.ToUpper();
            Key = key;
            Description = SpecificParameterHelper.GetDescription(name);
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="DisplayParameter"/>
        /// </summary>
        /// <param name="parameter">Параметр</param>
        public DisplayParameter(Parameter parameter)
        {
            // Key rules: a shared parameter is keyed by its GUID, a built-in one by its enum name,
            // and any other gets an empty key. Description is not set here, so it stays an empty
            // string. StorageType is set only here and in Clone.
            Name = parameter.Definition.Name;
            NameUpper = Name.ToUpper();
            StorageType = parameter.StorageType;
            if (parameter.IsShared)
            {
                Key = parameter.GUID.ToString();
            }
            else
            {
                if (parameter.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID)
                    Key = id.BuiltInParameter.ToString();
                else
                    Key = string.Empty;
            }
        }

        /// <summary>
        /// Описание параметра
        /// </summary>
        [XmlIgnore]
        public string Description { get; private set; } = string.Empty;

        /// <summary>
        /// Имя параметра
        /// </summary>
        public string Name { get; }
        
        /// <summary>
        /// Имя параметра, приведенное к верхнему регистру
        /// </summary>
        public string NameUpper { get; }

        /// <summary>
        /// Ключ параметра
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Флаг отображения параметра в таблице значений
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                // Returning early means PropertyChanged is raised only on a real change.
                if (_visible == value)
                    return;
                _visible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Тип хранимого значения
        /// </summary>
        [XmlIgnore]
        public StorageType? StorageType { get; private set; }

        /// <summary>
        /// Флаг наличия ключа для параметра
        /// </summary>
        public bool HasKey => !string.IsNullOrEmpty(Key);

        /// <summary>
        /// Флаг, указывающий, что можно выбрать параметр для категории с этим параметром
        /// </summary>
        [XmlIgnore]
        internal bool CanSelectParameterKey { get; set; }

        /// <inheritdoc />
        public DisplayParameter Clone()
        {
            // Description is copied over the value the constructor recomputes, so a clone of a
            // Parameter-based instance keeps its empty description. CanSelectParameterKey is not
            // copied and stays false.
            return new DisplayParameter(Name, Key)
            {
                Visible = Visible,
                Description = Description,
                StorageType = StorageType
            };
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Only Name and Key take part, to match Equals. Visible, Description and StorageType
            // do not affect equality.
            return (Name?.GetHashCode() ?? 0) * (Key?.GetHashCode() ?? 0);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is DisplayParameter dp)
            {
                return Name == dp.Name && Key == dp.Key;
            }

            return false;
        }
    }
}
