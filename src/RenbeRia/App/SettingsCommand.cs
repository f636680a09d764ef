/*
 * Opens the settings window modally with a view model that holds a reference to that window.
 * Settings are applied whenever the window closes, and exceptions are shown to the user with a
 * Failed result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ModPlusAPI.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace RenbeRia.App;

[Transaction(TransactionMode.Manual)]
[EditorBrowsable(EditorBrowsableState.Never)]
[SuppressMessage("ReSharper", "UnusedType.Global")]
internal class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var settingsWindow = new SettingsWindow();
            // The view model is given the window itself, so it can act on the window it is bound
            // to.
            var viewModel = new SettingsViewModel(settingsWindow);

            settingsWindow.DataContext = viewModel;
            // The handler is attached before the window is shown, so settings are applied on every
            // close, however the window is dismissed.
            settingsWindow.Closed += (_, _) => viewModel.ApplySettings();

            ModPlus.ShowModal(settingsWindow);

            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            ExceptionBox.Show(exception);
            return Result.Failed;
        }
    }
}
