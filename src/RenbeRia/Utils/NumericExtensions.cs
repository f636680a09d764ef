using Autodesk.Revit.DB;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Вспомогательный класс для работы с числами
    /// </summary>
    public static class NumericExtensions
    {
        /// <summary>
        /// Перевести миллиметры во внутренние единицы 
        /// </summary>
        /// <param name="mm">Число в миллиметрах</param>
        /// <returns>Число в футах</returns>
        public static double MmToFt(this double mm)
        {
            // Revit stores lengths in feet, so 304.8 mm gives 1.0.
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Перевести внутренние единицы в миллиметры 
        /// </summary>
        /// <param name="ft">Число в футах</param>
        public static double FtToMm(this double ft)
        {
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Перевести миллиметры во внутренние единицы 
        /// </summary>
        /// <param name="mm">Число в миллиметрах</param>
        /// <returns>Число в футах</returns>
        public static double MmToFt(this int mm)
        {
            // The int is widened to double before conversion, so 1000 gives about 3.28 ft.
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Перевести внутренние единицы в миллиметры 
        /// </summary>
        /// <param name="ft">Число в футах</param>
        public static double FtToMm(this int ft)
        {
            // The int is read as feet, so 1 gives 304.8 mm.
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Перевести дюймы во внутренние единицы 
        /// </summary>
        /// <param name="inch">Число в дюймах</param>
        public static double InchToFt(this double inch) => inch / 12;

        /// <summary>
        /// Перевести дюймы во внутренние единицы 
        /// </summary>
        /// <param name="inch">Число в дюймах</param>
        public static double InchToFt(this int inch) => inch / 12.0;

        /// <summary>
        /// Перевести внутренние единицы в дюймы 
        /// </summary>
        /// <param name="ft">Число в футах</param>
        public static double FtToInch(this double ft) => ft * 12;

        /// <summary>
        /// Перевести внутренние единицы в дюймы 
        /// </summary>
        /// <param name="ft">Число в футах</param>
        public static double FtToInch(this int ft) => ft * 12.0;

        /// <summary>
        /// Перевести единицы в единицы параметра
        /// </summary>
        /// <param name="value">Значенеи для конвертации</param>
        /// <param name="parameter">Параметр с единицами измерения</param>
        public static double ToInternal(this double value, Parameter parameter)
        {
            // value is read in the parameter's own unit and returned in internal units. For a
            // millimetre parameter, 1000 gives about 3.28 ft. Meant for parameters that carry a
            // measurable unit.
            return UnitUtils.ConvertToInternalUnits(value, parameter.GetUnitTypeId());
        }

        /// <summary>
        /// Перевести единицы в единицы параметра
        /// </summary>
        /// <param name="value">Значенеи для конвертации</param>
        /// <param name="parameter">Параметр с единицами измерения</param>
        public static double ToInternal(this int value, Parameter parameter)
        {
            // Same as the double overload, with the int widened first.
            return UnitUtils.ConvertToInternalUnits(value, parameter.GetUnitTypeId());
        }

        /// <summary>
        /// Перевести единицы в единицы измерения параметра
        /// </summary>
        /// <param name="value">Перевести единицы в единицы параметра</param>
        /// <param name="parameter">Параметр с единицами измерения</param>
        public static double ToExternal(this double value, Parameter parameter)
        {
            // The inverse of ToInternal: internal units are converted to the parameter's unit, so
            // 1.0 ft on a millimetre parameter gives 304.8.
            return UnitUtils.ConvertFromInternalUnits(value, parameter.GetUnitTypeId());
        }

        /// <summary>
        /// Перевести единицы в единицы измерения параметра
        /// </summary>
        /// <param name="value">Перевести единицы в единицы параметра</param>
        /// <param name="parameter">Параметр с единицами измерения</param>
        public static double ToExternal(this int value, Parameter parameter)
        {
            return UnitUtils.ConvertFromInternalUnits(value, parameter.GetUnitTypeId());
        }

        /// <summary>
        /// Перевести градусы в радианы
        /// </summary>
        /// <param name="degree">Число в градусах</param>
        public static double DegreeToRadian(this double degree)
        {
            // 180 gives π, and 90 gives about 1.5708.
            return degree * System.Math.PI / 180;
        }

        /// <summary>
        /// Перевести градусы в радианы
        /// </summary>
        /// <param name="degree">Число в градусах</param>
        public static double DegreeToRadian(this int degree)
        {
            // System.Math.PI is a double, so the int is promoted and no integer division happens;
            // 45 gives π/4.
            return degree * System.Math.PI / 180;
        }

        /// <summary>
        /// Перевести радианы в градусы
        /// </summary>
        /// <param name="radian">Число в радианах</param>
        public static double RadianToDegree(this double radian)
        {
            // π gives 180.
            return radian * 180 / System.Math.PI;
        }

        /// <summary>
        /// Получить строку с цифрами внутри
        /// </summary>
        /// <param name="parameter">Параметр</param>
        public static string GetNumericString(this Parameter parameter)
        {
            // String parameters use their raw text, with null turned into an empty string. Other
            // storage types use the formatted display string, so the digits reflect display units
            // and rounding, not the stored internal value.
            return parameter.StorageType == StorageType.String
                ? ModPlusAPI.NumericExtensions.GetNumericString(parameter.AsString() ?? string.Empty)
                : ModPlusAPI.NumericExtensions.GetNumericString(parameter.AsValueString());
        }

        /// <summary>
        /// Получить double, если в строке состоящей из чисел нет какого-либо лишнего знака
        /// </summary>
        /// <param name="parameter">Парамет</param>
        /// <param name="number">Число</param>
        /// <returns></returns>
        public static bool TryGetNumericValue(this Parameter parameter, out double number)
        {
            // For non-string parameters the number is parsed from display text, so it is in
            // display units, not feet.
            return ModPlusAPI.IO.String.TryToDouble(GetNumericString(parameter), out number);
        }
    }
}
