/*
 * Shows a localized two-line message box with a close icon and then cancels the command. Whatever
 * the user does, the command changes nothing in the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ModPlusAPI;
using ModPlusAPI.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace RenbeRia.App;

[Regeneration(RegenerationOption.Manual)]
[Transaction(TransactionMode.Manual)]
[EditorBrowsable(EditorBrowsableState.Never)]
[SuppressMessage("ReSharper", "UnusedType.Global")]
internal class BanCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        MessageBox.Show(Language.GetItem("ModPlusAPI", "h61") + Environment.NewLine + Language.GetItem("ModPlusAPI", "h62"),
            MessageBoxIcon.Close);
        // Returning Cancelled, not Succeeded, tells Revit the command ended without completing any
        // work.
        return Result.Cancelled;
    }
}
