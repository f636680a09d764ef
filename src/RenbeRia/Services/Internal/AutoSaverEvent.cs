/*
 * Runs a stored action inside Revit's API context: Run saves the action and raises the external
 * event, and Revit later calls Execute, which invokes it.
 */
namespace RenbeRia.Services.Internal;

using System;
using Autodesk.Revit.UI;

internal class AutoSaverEvent : IExternalEventHandler
{
    private readonly ExternalEvent _exEvent;
    private Action _doAction;

    public AutoSaverEvent()
    {
        _exEvent = ExternalEvent.Create(this);
    }

    public void Run(Action doAction)
    {
        // Overwritten on each call, so a second Run before Execute fires replaces the pending
        // action.
        _doAction = doAction;
        _exEvent.Raise();
    }

    public void Execute(UIApplication app)
    {
        _doAction?.Invoke();
    }

    public string GetName()
    {
        return "AutoSaverEvent";
    }
}
