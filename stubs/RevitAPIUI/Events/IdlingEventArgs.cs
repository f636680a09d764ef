// Заглушка Revit API (RevitAPIUI.dll): аргументы события простоя.
namespace Autodesk.Revit.UI.Events
{
    using System;

    /// <summary>
    /// Empty here; Revit's IdlingEventArgs also offers SetRaiseWithoutDelay.
    /// </summary>
    public class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Events
{
    using System;

    public class ThemeChangedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Events
{
    using System;
    using Autodesk.Revit.DB;

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document) => Document = document;

        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;

    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly HashSet<ElementId> _ids;

        public SelectionChangedEventArgs(Document document, ICollection<ElementId> ids)
        {
            _document = document;
            _ids = new HashSet<ElementId>(ids);
        }

        public Document GetDocument() => _document;

        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_ids);
    }
}
