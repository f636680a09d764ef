// Заглушка Revit API (RevitAPIUI.dll): внешние команды, команды Revit и документ в интерфейсе.
namespace Autodesk.Revit.UI
{
    using System.Collections.Generic;
    using System.Linq;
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

    public enum PostableCommand
    {
        Create,
        SwitchWindows,
        CloseInactiveViews,
    }

    public class RevitCommandId
    {
        private RevitCommandId(string name) => Name = name;

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command.ToString());

        /// <summary>Команда по идентификатору кнопки ленты; null для пустого идентификатора</summary>
        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
    }

    /// <summary>Документ в интерфейсе: открытые виды и активный вид</summary>
    public class UIDocument
    {
        private readonly List<UIView> _openViews = new List<UIView>();
        private View _activeView;

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(this);
        }

        public Selection.Selection Selection { get; }

        /// <summary>Выбор изменился (только для заглушки; UIApplication передает его дальше)</summary>
        internal event System.Action<UIDocument> SelectionChanged;

        internal void OnSelectionChanged() => SelectionChanged?.Invoke(this);

        public Document Document { get; }

        public View ActiveView
        {
            get => _activeView;
            set
            {
                _activeView = value;
                if (value != null && _openViews.All(v => v.ViewId != value.Id))
                    _openViews.Add(new UIView(this, value.Id));
            }
        }

        /// <summary>
        /// This always gives the active view in this stub, even one that is not graphical. In Revit
        /// the two can differ when the active view is not graphical.
        /// </summary>
        public View ActiveGraphicalView => ActiveView;

        public IList<UIView> GetOpenUIViews() => _openViews.ToList();

        public bool SaveAndClose() => Document.Close(true);

        internal void Remove(UIView view) => _openViews.Remove(view);
    }

    public class UIView
    {
        private readonly UIDocument _document;

        internal UIView(UIDocument document, ElementId viewId)
        {
            _document = document;
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        public void Close() => _document.Remove(this);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;

    /// <summary>Выбранные элементы документа</summary>
    public class Selection
    {
        private readonly UIDocument _uiDocument;
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(UIDocument uiDocument) => _uiDocument = uiDocument;

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = elementIds.ToList();
            _uiDocument.OnSelectionChanged();
        }
    }
}
