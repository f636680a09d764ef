// Заглушка Revit API (RevitAPI.dll): элементы модели в памяти; их связи задаются напрямую.
namespace Autodesk.Revit.DB
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class Group : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public IList<ElementId> GetMemberIds() => MemberIds.ToList();
    }

    public class AssemblyInstance : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();

        public void AddMemberIds(ICollection<ElementId> ids) => MemberIds.AddRange(ids);

        /// <summary>
        /// Only checks that each id names an element of the document not yet in an assembly;
        /// assemblyId is ignored, and an empty id list gives true.
        /// </summary>
        public static bool AreElementsValidForAssembly(Document document, ICollection<ElementId> ids, ElementId assemblyId) =>
            ids.All(id => document.GetElement(id) is { } element && element.AssemblyInstanceId == ElementId.InvalidElementId);
    }

    public class BeamSystem : Element
    {
        public List<ElementId> BeamIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetBeamIds() => BeamIds.ToList();
    }

    public class Level : Element
    {
        public double Elevation { get; set; }

        public double ProjectElevation { get; set; }

        public Reference GetPlaneReference() => new Reference(this);
    }

    public class HostObject : Element
    {
        /// <summary>Вставленные элементы (только для заглушки задаются напрямую)</summary>
        public List<ElementId> InsertIds { get; } = new List<ElementId>();

        /// <summary>
        /// All four flags are ignored: every id put in InsertIds comes back, whereas real Revit
        /// filters the inserts by these options.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) => InsertIds.ToList();
    }

    public class Wall : HostObject
    {
        public bool IsStackedWallMember { get; set; }

        public ElementId StackedWallOwnerId { get; set; } = ElementId.InvalidElementId;

        public CurtainGrid CurtainGrid { get; set; }
    }

    public class Floor : HostObject
    {
        public List<ElementId> SpanDirectionSymbolIds { get; } = new List<ElementId>();

        public IList<ElementId> GetSpanDirectionSymbolIds() => SpanDirectionSymbolIds.ToList();
    }

    public class Ceiling : HostObject
    {
    }

    public class RoofBase : HostObject
    {
        public CurtainGridSet CurtainGrids { get; set; }
    }

    public class ExtrusionRoof : RoofBase
    {
    }

    public class FootPrintRoof : RoofBase
    {
    }

    public class CurtainSystem : HostObject
    {
        public CurtainGridSet CurtainGrids { get; set; }
    }

    public class CurtainGrid
    {
        public List<ElementId> PanelIds { get; } = new List<ElementId>();

        public List<ElementId> MullionIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();

        public ICollection<ElementId> GetMullionIds() => MullionIds.ToList();

        /// <summary>
        /// Grid line ids are always empty in this stub.
        /// </summary>
        public ICollection<ElementId> GetUGridLineIds() => new List<ElementId>();

        public ICollection<ElementId> GetVGridLineIds() => new List<ElementId>();
    }

    public class CurtainGridSet : IEnumerable
    {
        private readonly List<CurtainGrid> _grids = new List<CurtainGrid>();

        public void Insert(CurtainGrid grid) => _grids.Add(grid);

        public IEnumerator GetEnumerator() => _grids.GetEnumerator();
    }

    public class FamilyInstance : Element
    {
        public List<ElementId> SubComponentIds { get; } = new List<ElementId>();

        public Element SuperComponent { get; set; }

        public Element Host { get; set; }

        public Reference HostFace { get; set; }

        public MEPModel MEPModel { get; set; }

        public ICollection<ElementId> GetSubComponentIds() => SubComponentIds.ToList();
    }

    public class Opening : Element
    {
        public Element Host { get; set; }
    }

    public class DividedSurface : Element
    {
        public Element Host { get; set; }
    }

    public class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
    }

    public class ReferencePlane : Element
    {
        public Plane GetPlane() => new Plane();
    }

    public class Plane
    {
    }

    public class SketchPlane : Element
    {
        /// <summary>
        /// The reference or plane is ignored: an empty sketch plane is added to the document at
        /// once, with no transaction needed.
        /// </summary>
        public static SketchPlane Create(Document document, Reference reference) => document.AddElement(new SketchPlane());

        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane());
    }

    public class Reference
    {
        public Reference(Element element) => ElementId = element.Id;

        public ElementId ElementId { get; }

        /// <summary>
        /// Real Revit builds this string from the element's unique id; the stub gives only the
        /// numeric id.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) => $"{ElementId}";
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> _references = new List<Reference>();

        public int Size => _references.Count;

        public void Append(Reference reference) => _references.Add(reference);

        public IEnumerator GetEnumerator() => _references.GetEnumerator();
    }

    public class Dimension : Element
    {
        public ReferenceArray References { get; } = new ReferenceArray();
    }

    public class IndependentTag : Element
    {
        public List<ElementId> TaggedLocalElementIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedLocalElementIds.ToList();

        /// <summary>
        /// Always empty, so tags expose their targets only through TaggedLocalElementIds.
        /// </summary>
        public IList<Reference> GetTaggedReferences() => new List<Reference>();
    }

    public class MultiReferenceAnnotation : Element
    {
        public ElementId DimensionId { get; set; } = ElementId.InvalidElementId;

        public ElementId TagId { get; set; } = ElementId.InvalidElementId;
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId, ElementId linkInstanceId)
        {
            HostElementId = hostElementId;
            LinkInstanceId = linkInstanceId;
        }

        public ElementId HostElementId { get; }

        public ElementId LinkInstanceId { get; }
    }

    public enum PathType
    {
        Relative = 0,
        Absolute = 1,
        Server = 2,
    }

    public class ImageType : ElementType
    {
        public string Path { get; set; }

        public PathType PathType { get; set; }

        public void Reload()
        {
        }
    }

    public class ImageInstance : Element
    {
    }

    public class ImportInstance : Element
    {
        public bool IsLinked { get; set; }
    }

    public class ExternalFileReference
    {
        public ExternalFileReference(string path) => Path = path;

        private string Path { get; }

        public ModelPath GetAbsolutePath() => new ModelPath(Path);
    }

    public class CADLinkType : ElementType
    {
        public string Path { get; set; }

        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(Path);

        public void Reload()
        {
        }
    }

    public class AreaScheme : Element
    {
    }

    public class Area : SpatialElement
    {
    }

    public class AreaTag : SpatialElementTag
    {
        public Area Area { get; set; }
    }

    public class SpatialElement : Element
    {
        /// <summary>Контуры границ (только для заглушки задаются напрямую)</summary>
        public List<List<BoundarySegment>> BoundarySegments { get; } = new List<List<BoundarySegment>>();

        /// <summary>
        /// The options are ignored; each call returns fresh copies of the stored segment lists, so
        /// changing the result leaves BoundarySegments as it was.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            BoundarySegments.Select(l => (IList<BoundarySegment>)l.ToList()).ToList();
    }

    public class SpatialElementTag : Element
    {
    }

    public class BoundarySegment
    {
        public BoundarySegment(ElementId elementId) => ElementId = elementId;

        public ElementId ElementId { get; }
    }

    public class SpatialElementBoundaryOptions
    {
    }

    /// <summary>Геометрия помещений в заглушке не вычисляется: границы берутся по сегментам</summary>
    public class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options)
        {
        }

        /// <summary>
        /// Always false, so callers that check first never reach CalculateSpatialElementGeometry,
        /// which always throws.
        /// </summary>
        public static bool CanCalculateGeometry(SpatialElement spatialElement) => false;

        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement) =>
            throw new Autodesk.Revit.Exceptions.ApplicationException("Геометрия не вычисляется");
    }

    public class SpatialElementGeometryResults
    {
        public Solid GetGeometry() => new Solid();

        public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face) => new List<SpatialElementBoundarySubface>();
    }

    public class SpatialElementBoundarySubface
    {
        public LinkElementId SpatialBoundaryElement { get; set; }
    }

    public class Solid
    {
        public FaceArray Faces { get; } = new FaceArray();
    }

    public class Face
    {
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces = new List<Face>();

        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }

    /// <summary>Транзакция: в заглушке изменения применяются сразу, откат не поддерживается</summary>
    public class Transaction : System.IDisposable
    {
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

        public Transaction(Document document, string name)
        {
            Document = document;
            Name = name;
        }

        public Document Document { get; }

        public string Name { get; }

        /// <summary>
        /// Start never fails, even with another transaction open or on a read-only document, where
        /// real Revit throws.
        /// </summary>
        public TransactionStatus Start() => TransactionStatus.Started;

        public TransactionStatus Commit() => TransactionStatus.Committed;

        public TransactionStatus RollBack() => TransactionStatus.RolledBack;

        /// <summary>
        /// Real Revit rolls back a transaction still open at dispose; here disposing does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    using System.Collections.Generic;
    using System.Linq;

    public class Room : SpatialElement
    {
    }

    public class RoomTag : SpatialElementTag
    {
        public Room Room { get; set; }
    }

    public class Stairs : Element
    {
        public List<ElementId> RunIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetStairsRuns() => RunIds.ToList();

        /// <summary>
        /// Landings and supports are always empty; only runs can be set.
        /// </summary>
        public ICollection<ElementId> GetStairsLandings() => new List<ElementId>();

        public ICollection<ElementId> GetStairsSupports() => new List<ElementId>();
    }

    public class Railing : Element
    {
        public ElementId TopRail { get; set; } = ElementId.InvalidElementId;

        public IList<ElementId> GetHandRails() => new List<ElementId>();
    }

    public class StairsPath : Element
    {
        public LinkElementId StairsId { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
    }

    public class SpaceTag : SpatialElementTag
    {
        public Space Space { get; set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    using System.Collections.Generic;
    using System.Linq;

    public class Truss : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> Members => MemberIds.ToList();
    }

    public abstract class HostedReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetHostId() => HostId;
    }

    public class AreaReinforcement : HostedReinforcement
    {
        public List<ElementId> RebarInSystemIds { get; } = new List<ElementId>();

        public IList<ElementId> GetRebarInSystemIds() => RebarInSystemIds.ToList();
    }

    public class PathReinforcement : HostedReinforcement
    {
        public List<ElementId> RebarInSystemIds { get; } = new List<ElementId>();

        public IList<ElementId> GetRebarInSystemIds() => RebarInSystemIds.ToList();
    }

    public class RebarInSystem : Element
    {
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
    }

    public class Rebar : HostedReinforcement
    {
    }

    public class RebarContainer : HostedReinforcement
    {
    }

    public class FabricArea : HostedReinforcement
    {
    }

    public class FabricSheet : HostedReinforcement
    {
    }

    /// <summary>Армирование основы: элементы, которые на нее ссылаются</summary>
    public class RebarHostData
    {
        private readonly Element _host;

        private RebarHostData(Element host) => _host = host;

        public static RebarHostData GetRebarHostData(Element host) => host is HostObject or FamilyInstance ? new RebarHostData(host) : null;

        public IList<AreaReinforcement> GetAreaReinforcementsInHost() => InHost<AreaReinforcement>();

        public IList<PathReinforcement> GetPathReinforcementsInHost() => InHost<PathReinforcement>();

        public IList<FabricArea> GetFabricAreasInHost() => InHost<FabricArea>();

        public IList<FabricSheet> GetFabricSheetsInHost() => InHost<FabricSheet>();

        public IList<RebarContainer> GetRebarContainersInHost() => InHost<RebarContainer>();

        public IList<Rebar> GetRebarsInHost() => InHost<Rebar>();

        private IList<T> InHost<T>()
            where T : HostedReinforcement =>
            _host.Document.Elements.OfType<T>().Where(e => e.HostId == _host.Id).ToList();
    }

    public static class RebarBendingDetail
    {
        /// <summary>
        /// Never reports a bending detail, and GetHost gives null for any element.
        /// </summary>
        public static bool IsBendingDetail(Element element) => false;

        public static Reference GetHost(Element bendingDetail) => null;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class DisabledDisciplineException : ApplicationException
    {
        public DisabledDisciplineException(string message)
            : base(message)
        {
        }
    }
}
