/*
 * Models one parameter-check condition, or a group of nested conditions, for editing in views and
 * storing in XML. A simple condition keeps its check values in Values, which are edited as one
 * comma-separated string through StringValues. Its EqualityType decides which editor parts are
 * visible. A group keeps its children in SubConditions, which the commands add to, duplicate in
 * and remove from. The ReadOnly equality type pairs with ReadOnlyVariantIndex, which is not
 * serialized, so the two Convert methods switch to and from a form where ReadOnlyKey with Equal or
 * NotEqual carries the variant. UniqName and Clone both walk the nested tree recursively.
 */
namespace RenbeRia.Models
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using RenbeRia.Enums;
    using ModPlusAPI;
    using ModPlusAPI.Abstractions;
    using ModPlusAPI.Mvvm;

    /// <summary>Параметр для групп</summary>
    public class EqualityParameterValue : ObservableObject, ICloneable<EqualityParameterValue>
    {
        /// <summary>
        /// Marker stored as the whole value text to encode a read-only check in a serializable
        /// form; see the two Convert methods.
        /// </summary>
        internal const string ReadOnlyKey = "IS_READ_ONLY";
        private string _name;
        private ParameterEqualityType _equalityType;
        private bool _ignoreCase;
        private int _readOnlyVariantIndex;

        /// <summary>Конструктор для десериализации</summary>
        public EqualityParameterValue()
        {
            // SubConditions has no setter, so it must exist before anything adds to it; Values
            // starts empty for the same reason.
            Values = new List<string>();
            SubConditions = new ObservableCollection<EqualityParameterValue>();
        }

        /// <summary>Флаг "Параметр является группой"</summary>
        public bool IsGroup { get; set; }

        /// <summary>Значения проверки</summary>
        /// <remarks>Список из них необходим для десериализации</remarks>
        public List<string> Values { get; set; }

        /// <summary>Вложенные условия</summary>
        public ObservableCollection<EqualityParameterValue> SubConditions { get; }

        /// <summary>Имя параметра</summary>
        public string Name
        {
            get => _name;
            set
            {
                if (value == _name)
                    return;
                _name = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Строковое значение. Пример - 1,2,3</summary>
        [XmlIgnore]
        public string StringValues
        {
            // Values are joined with bare commas, so a value holding an escaped comma keeps its
            // backslash and splits back the same way in the setter.
            get => string.Join(",", Values);
            set
            {
                // The old values are dropped first, so the setter replaces rather than appends.
                // Example: "1,2\,5,3" yields 1, 2\,5 and 3, and the backslash is kept. An empty
                // string yields one empty value, because Regex.Split returns the whole input when
                // nothing matches.
                Values.Clear();
                
                foreach (var splitValue in SplitIgnoringEscapedCommas(value))
                {
                    Values.Add(splitValue);
                }

                OnPropertyChanged();
            }
        }

        private static List<string> SplitIgnoringEscapedCommas(string input)
        {
            // The lookbehind (?<!\\) skips any comma preceded by a backslash, so only unescaped
            // commas split the input.
            return Regex.Split(input, @"(?<!\\)\,").ToList();
        }

        /// <summary>Способ проверки значения</summary>
        public ParameterEqualityType EqualityType
        {
            get => _equalityType;
            set
            {
                if (_equalityType == value)
                    return;

                _equalityType = value;
                OnPropertyChanged();

                // The four visibility flags below are computed from EqualityType and have no
                // setters, so they are re-notified here.
                OnPropertyChanged(nameof(IsVisibleValues));
                OnPropertyChanged(nameof(IsVisibleSearchParameterValueButton));
                OnPropertyChanged(nameof(IsReadOnlyEqualityTypeSelected));
                OnPropertyChanged(nameof(IsVisibleIgnoreCase));
            }
        }

        /// <summary>Игнорировать регистр</summary>
        [DefaultValue(false)]
        public bool IgnoreCase
        {
            get => _ignoreCase;
            set
            {
                if (_ignoreCase == value)
                    return;
                _ignoreCase = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>Видимость поля <see cref="IgnoreCase"/></summary>
        public bool IsVisibleIgnoreCase => IsIgnoreCaseApplicable(EqualityType);

        /// <summary>Видимость строкового значения условия</summary>
        public bool IsVisibleValues => EqualityType != ParameterEqualityType.Presence
                                       && EqualityType != ParameterEqualityType.Absence;

        /// <summary>Видимость кнопки вызова выбора значений параметра</summary>
        public bool IsVisibleSearchParameterValueButton =>
            EqualityType == ParameterEqualityType.Equal || EqualityType == ParameterEqualityType.NotEqual;

        /// <summary>Флаг - выбрано равенство типа "Только для чтения"</summary>
        public bool IsReadOnlyEqualityTypeSelected => EqualityType == ParameterEqualityType.ReadOnly;

        /// <summary>Index of read-only variant (enabled/disabled)</summary>
        [XmlIgnore]
        public int ReadOnlyVariantIndex
        {
            get => _readOnlyVariantIndex;
            set
            {
                if (_readOnlyVariantIndex == value)
                    return;

                _readOnlyVariantIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Уникальное имя условия</summary>
        [XmlIgnore]
        internal string UniqName
        {
            get
            {
                // A group's key is built only from its children's keys, recursively, so the
                // group's own Name and check fields play no part and two groups with equal
                // children share a key.
                if (IsGroup)
                    return string.Join(",", SubConditions.Select(s => s.UniqName));
                else
                {
                    // Example: Name "Mark", EqualityType Equal, IgnoreCase true and values 1 and 2
                    // give "MarkEqual?1,2". The "?" gives conditions that differ only in
                    // IgnoreCase different keys.
                    return $"{Name}{EqualityType}{(IgnoreCase? "?" : string.Empty)}{StringValues}";
                }
            }
        }

        /// <summary>Индекс для отображения номера элемента</summary>
        [XmlIgnore]
        internal int Index { get; set; }

        #region Commands

        /// <summary>Добавление вложенного условия</summary>
        public System.Windows.Input.ICommand AddSubCondition => new RelayCommand(
            () => SafeExecute.Execute(() => SubConditions.Add(new EqualityParameterValue())));

        /// <summary>Дублирование вложенного условия</summary>
        public System.Windows.Input.ICommand CloneSubConditionCommand => new RelayCommand<EqualityParameterValue>(
            value =>
            {
                // Each read of these command properties creates a new RelayCommand. If value is
                // not in SubConditions, IndexOf returns -1 and the copy goes to position 0;
                // otherwise it lands right after the original.
                var toIndex = SubConditions.IndexOf(value);
                SubConditions.Insert(toIndex + 1, value.Clone());
            });

        /// <summary>Удаление вложенного условия</summary>
        public System.Windows.Input.ICommand RemoveSubConditionCommand => new RelayCommand<EqualityParameterValue>(
            value => SafeExecute.Execute(() => SubConditions.Remove(value)));
        #endregion

        /// <summary>Проверить возможность использование аргумента <see cref="EqualityParameterValue.IgnoreCase"/></summary>
        /// <param name="equalityType"></param>
        /// <returns></returns>
        internal static bool IsIgnoreCaseApplicable(ParameterEqualityType equalityType) => equalityType switch
        {
            ParameterEqualityType.Equal => true,
            ParameterEqualityType.NotEqual => true,
            ParameterEqualityType.Begins => true,
            ParameterEqualityType.Contains => true,
            _ => false
        };

        /// <summary>Конвертация условия из описания по умолчанию в описание для условия "Только для чтения"</summary>
        internal void ConvertToReadOnlyPresentation()
        {
            // A condition is converted only when its whole value text equals ReadOnlyKey; a list
            // holding ReadOnlyKey plus other values is left as is.
            if (StringValues == ReadOnlyKey)
            {
                // convert to ReadOnly presentation
                ReadOnlyVariantIndex = EqualityType == ParameterEqualityType.Equal ? 0 : 1;
                
                // ReadOnlyVariantIndex must already be set at this point, since it is derived from
                // the old EqualityType: Equal gives 0 and any other type gives 1.
                EqualityType = ParameterEqualityType.ReadOnly;
                // Clearing the text leaves Values holding one empty string, not an empty list.
                StringValues = string.Empty;
            }
        }

        /// <summary>Конвертация условия из описания условия "Только для чтения" в описание по умолчанию</summary>
        internal void ConvertFromReadOnlyPresentation()
        {
            // This reverses ConvertToReadOnlyPresentation: variant 0 becomes Equal, any other
            // index becomes NotEqual, and ReadOnlyKey becomes the only value.
            if (EqualityType == ParameterEqualityType.ReadOnly)
            {
                StringValues = ReadOnlyKey;
                // IgnoreCase is turned off so the converted condition carries no "?" marker into
                // UniqName.
                IgnoreCase = false;
                EqualityType = ReadOnlyVariantIndex == 0 ? ParameterEqualityType.Equal : ParameterEqualityType.NotEqual;
            }
        }

        /// <inheritdoc/>
        public EqualityParameterValue Clone()
        {
            // Values gets a new list and sub-conditions are cloned recursively, so editing the
            // copy leaves the original's lists unchanged. Index is not copied and starts at 0.
            var result = new EqualityParameterValue
            {
                Name = Name,
                Values = Values.ToList(),
                EqualityType = EqualityType,
                IgnoreCase = IgnoreCase,
                IsGroup = IsGroup,
                ReadOnlyVariantIndex = ReadOnlyVariantIndex
            };

            foreach (var condition in SubConditions)
            {
                result.SubConditions.Add(condition.Clone());
            }

            return result;
        }
    }
}
