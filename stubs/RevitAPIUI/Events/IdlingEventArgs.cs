// Заглушка Revit API (RevitAPIUI.dll): аргументы события простоя.
namespace Autodesk.Revit.UI.Events
{
    using System;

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
