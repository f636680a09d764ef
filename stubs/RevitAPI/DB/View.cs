// Заглушка Revit API (RevitAPI.dll): виды и листы в памяти.
namespace Autodesk.Revit.DB
{
    using System.Collections.Generic;

    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        EngineeringPlan = 2,
        AreaPlan = 116,
        CeilingPlan = 3,
        Elevation = 4,
        Section = 117,
        Detail = 118,
        ThreeD = 4 + 100,
        Schedule = 5,
        DraftingView = 10,
        Legend = 11,
        DrawingSheet = 6,
        ProjectBrowser = 7,
        SystemBrowser = 12,
        Internal = 214,
        ColumnSchedule = 16,
        PanelSchedule = 17,
        Report = 99,
        CostReport = 8,
        LoadsReport = 9,
        PresureLossReport = 15,
        Rendering = 13,
        SystemsAnalysisReport = 18,
    }

    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional = 102,
        Walkthrough = 103,
        ImageView = 104,
        Schedule = 105,
        CostReport = 106,
        Sheet = 107,
        FloorPlan = 109,
        CeilingPlan = 110,
        Elevation = 111,
        Section = 112,
        Detail = 113,
        Drafting = 115,
        Legend = 116,
        AreaPlan = 118,
        StructuralPlan = 119,
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();

        public ViewType ViewType { get; set; }

        public string Title => Name;

        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;

        public SketchPlane SketchPlane { get; set; }

        public Level GenLevel { get; set; }

        public bool IsActiveWorkPlaneShown { get; private set; }

        public ElementId GetPrimaryViewId() => PrimaryViewId;

        public void ShowActiveWorkPlane() => IsActiveWorkPlaneShown = true;

        /// <summary>
        /// Only a view template blocks hiding here; Revit also returns false for categories that
        /// cannot be hidden in the view.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => ViewTemplateId == ElementId.InvalidElementId;

        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide)
                _hiddenCategories.Add(categoryId);
            else
                _hiddenCategories.Remove(categoryId);
        }
    }

    public class View3D : View
    {
        public View3D() => ViewType = ViewType.ThreeD;
    }

    public class TableView : View
    {
    }

    public class ViewFamilyType : ElementType
    {
        public string FamilyName { get; set; }

        public ViewFamily ViewFamily { get; set; }
    }

    public class ViewPlan : View
    {
        public ElementId GenLevelId { get; set; } = ElementId.InvalidElementId;

        public ElementId AreaSchemeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// ViewType is always FloorPlan and the view family type is not checked, while Revit takes
        /// the plan kind, such as ceiling or structural, from that type.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) =>
            document.AddElement(new ViewPlan { ViewType = ViewType.FloorPlan, TypeId = viewFamilyTypeId, GenLevelId = levelId, Name = document.GetElement(levelId)?.Name });

        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId) =>
            document.AddElement(new ViewPlan { ViewType = ViewType.AreaPlan, AreaSchemeId = areaSchemeId, GenLevelId = levelId, Name = document.GetElement(levelId)?.Name });
    }

    public class ViewSheet : View
    {
        public ViewSheet() => ViewType = ViewType.DrawingSheet;

        public string SheetNumber { get; set; }
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; }

        public ElementId SheetId { get; set; }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; }
    }
}
