/*
 * Opens the favorites editor as a modal window. After the window closes, it rebuilds the favorites
 * ribbon panel from the view model's chosen commands and its small-button text setting. Any
 * exception is shown to the user and reported to Revit as a failure.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenbeRia.View;
using ModPlusAPI.Windows;
using System;

namespace RenbeRia.App;

[Regeneration(RegenerationOption.Manual)]
[Transaction(TransactionMode.Manual)]
internal class FavoritesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var viewModel = new FavoritesPluginsContext();
            var win = new FavoritesPluginsWindow { DataContext = viewModel };
            ModPlus.ShowModal(win);
            // This runs only after ShowModal returns, so the panel is rebuilt from whatever the
            // user left in the view model when the window closed.
            RibbonBuilder.RebuildFavoritesPanel(
                viewModel.FavoriteCommands,
                viewModel.HideTextOfSmallButtons,
                true);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            ExceptionBox.ShowInExceptionBox(exception);
            return Result.Failed;
        }
    }
}
