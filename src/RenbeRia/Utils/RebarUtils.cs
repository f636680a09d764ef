using Autodesk.Revit.DB.Structure;
using RenbeRia.Enums;
using System;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Вспомогательный класс для арматуры
    /// </summary>
    public static class RebarUtils
    {
        /// <summary>
        /// Получить диаметр стали
        /// </summary>
        /// <param name="rebarBarType">Объект RebarBarType</param>
        public static double GetDiameter(this RebarBarType rebarBarType, DiameterType diameterType)
        {
            // Any value other than DiameterType.Model returns the nominal diameter.
            return diameterType == DiameterType.Model
                ? rebarBarType.BarModelDiameter
                : rebarBarType.BarNominalDiameter;
        }

        /// <summary>
        /// Получить номинальный диаметр в миллиметрах, округленный до одного знака после запятой
        /// </summary>
        /// <param name="rbt">Объект RebarBarType</param>
        public static double GetNominalDiameterInMm(this RebarBarType rbt)
        {
            // The nominal diameter comes back in feet. It is converted to millimetres and rounded
            // to one decimal, so 11.9999 gives 12.0. Banker's rounding only matters on exact
            // midpoints.
            var val = NumericExtensions.FtToMm(rbt.GetDiameter(DiameterType.Nominal));
            return Math.Round(val, 1, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Задать диаметры для прутка (Revit>= 2017.2)
        /// </summary>
        /// <param name="rebarBarType">Объект RebarBarType</param>
        /// <param name="nominalDiameter">Номинальный диаметр</param>
        /// <param name="modelDiameter">Модельный диаметр</param>
        public static void SetDiameters(this RebarBarType rebarBarType, double nominalDiameter, double modelDiameter)
        {
            // Both values are expected in internal units (feet), not millimetres.
            rebarBarType.BarNominalDiameter = nominalDiameter;
            rebarBarType.BarModelDiameter = modelDiameter;
        }
    }
}
