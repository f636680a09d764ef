/*
 * Revit external command that opens the ModPlus user info window for Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ModPlusAPI.Enums;
using ModPlusAPI.UserInfo;
using ModPlusAPI.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace RenbeRia.App;

[Transaction(TransactionMode.Manual)]
[EditorBrowsable(EditorBrowsableState.Never)]
[SuppressMessage("ReSharper", "UnusedType.Global")]
internal class UserInfoCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UserInfoService.ShowUserInfo(SupportedProduct.Revit);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // Every exception is caught and shown in a dialog, so none reaches Revit; Failed marks
            // the command as not completed.
            ExceptionBox.Show(exception);
            return Result.Failed;
        }
    }
}
