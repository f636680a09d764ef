// Замена ModPlusAPI (платформа ModPlus): числа в строках.
namespace ModPlusAPI
{
    using System.Text.RegularExpressions;

    public static class NumericExtensions
    {
        /// <summary>Первое число в строке (со знаком и дробной частью через точку или запятую); пустая строка, если числа нет</summary>
        public static string GetNumericString(string value)
        {
            return value == null ? string.Empty : Regex.Match(value, @"-?\d+([.,]\d+)?").Value;
        }
    }
}

namespace ModPlusAPI.IO
{
    using System.Globalization;

    public static class String
    {
        /// <summary>Разобрать число с точкой или запятой в дробной части</summary>
        public static bool TryToDouble(string value, out double number)
        {
            return double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}

namespace ModPlusAPI.Abstractions
{
    /// <summary>Объект, который умеет создавать свою копию</summary>
    public interface ICloneable<out T>
    {
        T Clone();
    }
}
