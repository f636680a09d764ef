// Заглушка Revit API (RevitAPIUI.dll): внешние команды и документ в интерфейсе.
namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;

        public UIApplication Application { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;

        public Document Document { get; }
    }
}
