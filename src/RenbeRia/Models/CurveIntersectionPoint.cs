/*
 * Holds one intersection of a polygon and a line as an immutable value: the Revit point plus the
 * curve parameter of that point on the polygon and on the line.
 */
using Autodesk.Revit.DB;

namespace RenbeRia.Models
{
    /// <summary>Точка пересечения полигона и линии</summary>
    public class CurveIntersectionPoint
    {
        internal CurveIntersectionPoint(XYZ point, double firstParameter, double secondParameter)
        {
            Point = point;
            FirstParameter = firstParameter;
            SecondParameter = secondParameter;
        }

        /// <summary>Точка</summary>
        public XYZ Point { get; }

        /// <summary>Параметр на полигоне</summary>
        public double FirstParameter { get; }

        /// <summary>Параметр на линии</summary>
        public double SecondParameter { get; }
    }
}
