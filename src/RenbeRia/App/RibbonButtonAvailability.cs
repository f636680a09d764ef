/*
 * Availability check that ignores both arguments and always enables its command.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RenbeRia.App;

internal class RibbonButtonAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
    {
        return true;
    }
}
