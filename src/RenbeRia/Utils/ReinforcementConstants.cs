namespace RenbeRia.Utils;

using System.Collections.Generic;

/// <summary>
/// Each property builds a new collection on every read, so callers may change the result freely.
/// ReinforcementDiameters, ReinforcementModelDiameters and ReinforcementAreas each hold 29 values
/// aligned by index. Areas follow π·d²/4, for example diameter 10 gives 78.5.
/// </summary>
public static class ReinforcementConstants
{
    /// <summary>
        /// Диаметры арматурных стержней
        /// </summary>
        public static List<double> ReinforcementDiameters => new List<double>    
        {
            4, 4.5, 5, 5.5, 6, 6.5, 7, 7.5, 8, 8.5, 9, 9.5, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 25, 28, 32, 36, 40
        };
 
        /// <summary>
        /// Диаметры арматурных стержней для модели
        /// </summary>
        public static List<double> ReinforcementModelDiameters => new List<double>
        {
            4.1, 4.6, 5.1, 5.7, 6.75, 6.7, 7.3, 7.8, 9, 8.9, 9.4, 9.9, 11.3, 11.6, 13.5, 13.84, 15.5, 15.98, 18, 19, 20,
            21, 22, 24, 27, 30.5, 34.5, 39.5, 43.5
        };

        /// <summary>
        /// Массивы площадей, соответствующие диаметрам арматурных стержней из списка ReinforcementDiameters
        /// </summary>
        public static double[] ReinforcementAreas =>
            new[]
            {
                12.6, 15.9, 19.6, 23.8, 28.3, 33.2, 38.50, 44.2, 50.3, 56.7, 63.6, 70.9, 78.5, 95.0, 113.1, 132.7, 153.9, 176.7,
                201.1, 227.0, 254.5, 283.5, 314.4, 380.1, 490.9, 615.8, 804.3, 1017.9, 1256.6
            };

 
        /// <summary>
        /// Диаметры арматурных стержней для хомутов
        /// </summary>
        public static double[] ReinforcementStirrupDiameters =>
            new[] { 4, 4.5, 5, 6, 6.5, 7, 7.5, 8, 8.5, 9, 9.5, 10, 11, 12 };
 
        /// <summary>
        /// Масштабы видов
        /// </summary>
        public static int[] ViewScales => new[] { 1, 2, 5, 10, 15, 20, 25, 30, 35, 40, 45, 50, 100 };

        /// <summary>
        /// Значение от 1 до 10
        /// </summary>
        public static int[] OneToTen => new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
}
