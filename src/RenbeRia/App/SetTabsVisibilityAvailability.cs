/*
 * Enables the command only when there is an active document and that document is a project, not a
 * family.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RenbeRia.App;

internal class SetTabsVisibilityAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        // If the application, active UI document or document is null, the pattern match fails and
        // the result is false.
        return applicationData?.ActiveUIDocument?.Document is { IsFamilyDocument: false };
    }
}
