// Заглушка Revit API (RevitAPI.dll): виды и листы в памяти.
namespace Autodesk.Revit.DB
{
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
    }

    public class View : Element
    {
        public ViewType ViewType { get; set; }

        public string Title => Name;

        public bool IsTemplate { get; set; }
    }

    public class ViewSheet : View
    {
        public ViewSheet() => ViewType = ViewType.DrawingSheet;

        public string SheetNumber { get; set; }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule() => ViewType = ViewType.Schedule;
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; }

        public ElementId SheetId { get; set; }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; }

        public ElementId OwnerViewId { get; set; }
    }
}
