/*
 * Finds the connector of an MEP curve or family instance that lies nearest to a point, either
 * among all connectors or only among unused ones, and stretches a straight MEP curve to a point.
 * The four search methods share one linear scan. A NaN distance means nothing has been chosen yet,
 * so the first connector is always taken. A later connector replaces it only when strictly closer,
 * so on a tie the earliest one is kept. An empty connector set gives null.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Вспомогательный класс для работы с объектами инжиниринговых систем
    /// </summary>
    public static class MEPExtensions
    {
        /// <summary>
        /// Returns null when the curve has no unused connectors.
        /// </summary>
        public static Connector? GetNearestUnusedConnector(this MEPCurve mepCurve, XYZ point)
        {
            Connector? result = null;
            var resultDist = double.NaN;

            var unusedConnectors = mepCurve.ConnectorManager.UnusedConnectors
                .OfType<Connector>();
            foreach (var c in unusedConnectors)
            {
                var dist = point.DistanceTo(c.Origin);

                // `!(dist < resultDist)` skips ties, so with two connectors both 5 ft away the
                // first one enumerated wins.
                if (!double.IsNaN(resultDist) && !(dist < resultDist))
                    continue;

                resultDist = dist;
                result = c;
            }

            return result;
        }

        public static Connector? GetNearestUnusedConnector(this FamilyInstance familyInstance, XYZ point)
        {
            // Instances without an MEP model, which have no connector manager, return null before
            // the scan starts.
            var mepModel = familyInstance.MEPModel;
            if (mepModel == null)
                return null;

            Connector? result = null;
            var resultDist = double.NaN;

            var unusedConnectors = mepModel.ConnectorManager.UnusedConnectors.OfType<Connector>();
            foreach (var c in unusedConnectors)
            {
                var dist = point.DistanceTo(c.Origin);
                if (!double.IsNaN(resultDist) && !(dist < resultDist))
                    continue;
                
                resultDist = dist;
                result = c;
            }

            return result;
        }

        /// <summary>
        /// Same scan as the unused variant, but over every connector, including ones already joined
        /// to other elements.
        /// </summary>
        public static Connector? GetNearestConnector(this MEPCurve mepCurve, XYZ point)
        {
            Connector? result = null;
            var resultDist = double.NaN;

            var connectors = mepCurve.ConnectorManager.Connectors.OfType<Connector>();
            foreach (var c in connectors)
            {
                var dist = point.DistanceTo(c.Origin);
                if (!double.IsNaN(resultDist) && !(dist < resultDist))
                    continue;
                
                resultDist = dist;
                result = c;
            }

            return result;
        }

        public static Connector? GetNearestConnector(this FamilyInstance familyInstance, XYZ point)
        {
            var mepModel = familyInstance.MEPModel;
            if (mepModel == null)
                return null;

            Connector? result = null;
            var resultDist = double.NaN;

            var connectors = mepModel.ConnectorManager.Connectors.OfType<Connector>();
            foreach (var c in connectors)
            {
                var dist = point.DistanceTo(c.Origin);
                if (!double.IsNaN(resultDist) && !(dist < resultDist))
                    continue;
                
                resultDist = dist;
                result = c;
            }

            return result;
        }

        /// <summary>
        /// Метод для изменения длины MEPCurve до заданной точки.
        /// Подходит только для прямых сегментов
        /// </summary>
        /// <param name="mepCurve">Целевой объект</param>
        /// <param name="point">Точка назначения</param>
        public static void StretchToPoint(this MEPCurve mepCurve, XYZ point)
        {
            // The cast throws if the element's location is not a LocationCurve.
            var lc = (LocationCurve)mepCurve.Location;
            // Arcs and other non-line curves are rejected, because only a straight segment can be
            // rebuilt from two points.
            if (lc.Curve is not Line line) 
                throw new System.ArgumentOutOfRangeException(nameof(mepCurve),
                    "Location curve of MEP curve is not a line");
            var p0 = line.GetEndPoint(0);
            var p1 = line.GetEndPoint(1);
            // The endpoint nearer the target is replaced: for line (0,0,0)-(10,0,0) and point
            // (12,0,0), p0 is 12 away and p1 is 2, giving (0,0,0)-(12,0,0). On equal distances p0
            // is replaced.
            lc.Curve = p0.DistanceTo(point) > p1.DistanceTo(point)
                ? Line.CreateBound(p0, point)
                : Line.CreateBound(point, p1);
        }
    }
}
