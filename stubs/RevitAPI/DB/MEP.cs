// Заглушка Revit API (RevitAPI.dll): соединители и линии систем MEP в памяти.
namespace Autodesk.Revit.DB
{
    using System.Collections;
    using System.Collections.Generic;

    public class Connector
    {
        public Connector(XYZ origin) => Origin = origin;

        public XYZ Origin { get; }

        /// <summary>
        /// Settable here so a host can mark connectors; in Revit IsConnected is read-only and
        /// follows real connections.
        /// </summary>
        public bool IsConnected { get; set; }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _connectors = new List<Connector>();

        public ConnectorSet(IEnumerable<Connector> connectors) => _connectors.AddRange(connectors);

        public IEnumerator GetEnumerator() => _connectors.GetEnumerator();
    }

    public class ConnectorManager
    {
        public List<Connector> AllConnectors { get; } = new List<Connector>();

        public ConnectorSet Connectors => new ConnectorSet(AllConnectors);

        public ConnectorSet UnusedConnectors => new ConnectorSet(AllConnectors.FindAll(c => !c.IsConnected));
    }

    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
    }

    public class Location
    {
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end)
        {
            _start = start;
            _end = end;
        }

        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);

        /// <summary>
        /// Any index other than 0 gives the end point, while Revit throws for indexes other than 0
        /// and 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();

        public Location Location { get; set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public class ViewSystemsAnalysisReport : View
    {
    }
}
