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
