/*
 * Lets the user choose which ribbon tabs to hide. The command opens a dialog whose view model
 * splits the ribbon tabs into two lists. Tabs whose ids are saved in HideTabsService go into the
 * hide list, and every other tab the service can handle goes into the show list. The move commands
 * shift selected tabs between the lists. Accept saves the ids in the hide list and then asks the
 * service to hide those tabs in the active document. The on/off switch reads and writes the
 * service's flag directly.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ModPlusAPI;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Windows;
using ModPlusStyle.Controls;
using RenbeRia.Services.Internal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Windows;
using ComponentManager = Autodesk.Windows.ComponentManager;

namespace RenbeRia.App;

[Transaction(TransactionMode.Manual)]
[EditorBrowsable(EditorBrowsableState.Never)]
[SuppressMessage("ReSharper", "UnusedType.Global")]
internal class SetTabsVisibilityCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // The active document is passed in now and kept for later, because hiding happens when
            // Accept runs, not when the dialog closes.
            var window = new SetTabsVisibilityWindow
            {
                DataContext = new SetTabsVisibilityContext(commandData.Application.ActiveUIDocument.Document)
            };
            // ShowDialog blocks until the window closes, so Succeeded is returned only after the
            // user is done.
            window.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            ExceptionBox.ShowInExceptionBox(exception);
            return Result.Failed;
        }
    }
}

internal class SetTabsVisibilityContext : ObservableObject
{
    private readonly Document _doc;
    public SetTabsVisibilityContext(Document doc)
    {
        _doc = doc;
        TabsToShow = new ObservableCollection<TabInfo>();
        TabsToHide = new ObservableCollection<TabInfo>();

        // The tabs are copied to a list so that matched tabs can be removed from it while the
        // saved ids are walked.
        var allTabs = GetTabs().ToList();
        // The hide list follows the order of the saved ids. An id with no matching ribbon tab is
        // skipped. A duplicate id is also skipped, because its tab was already removed from
        // allTabs on the first match.
        foreach (var id in HideTabsService.Instance.Load())
        {
            var tabInfo = allTabs.FirstOrDefault(t => t.Id == id);
            if (tabInfo is null)
                continue;

            TabsToHide.Add(tabInfo);
            allTabs.Remove(tabInfo);
        }

        // Whatever was not claimed by a saved id is shown, in ribbon order.
        foreach (var allTab in allTabs)
        {
            TabsToShow.Add(allTab);
        }
    }

    /// <summary>
    /// The value goes straight through to the shared service, so the change lasts beyond this
    /// dialog.
    /// </summary>
    public bool IsOn
    {
        get => HideTabsService.Instance.IsOn;
        set => HideTabsService.Instance.IsOn = value;
    }

    public ObservableCollection<TabInfo> TabsToShow { get; }

    public ObservableCollection<TabInfo> TabsToHide { get; }

    public ICommand ToHideCommand => new RelayCommand(() =>
    {
        // The loop walks backwards so that RemoveAt does not shift indices it has not visited yet.
        // As a result, moved tabs are appended in reverse. For example, if the selected tabs are
        // at indexes 1 and 3, the tab at 3 is added first, then the tab at 1.
        for (var i = TabsToShow.Count - 1; i >= 0; i--)
        {
            if (!TabsToShow[i].IsSelected)
                continue;

            TabsToHide.Add(TabsToShow[i]);
            TabsToShow.RemoveAt(i);
        }
    }, _ => TabsToShow.Any(t => t.IsSelected));

    public ICommand ToShowCommand => new RelayCommand(() =>
    {
        for (var i = TabsToHide.Count - 1; i >= 0; i--)
        {
            if (!TabsToHide[i].IsSelected)
                continue;

            TabsToShow.Add(TabsToHide[i]);
            TabsToHide.RemoveAt(i);
        }
    }, _ => TabsToHide.Any(t => t.IsSelected));

    public ICommand AcceptCommand => new RelayCommand(() =>
    {
        try
        {
            // Ids are saved first, so HideTabs works from the new selection. Any failure is shown,
            // and the dialog stays usable.
            HideTabsService.Instance.Save(TabsToHide.Select(t => t.Id).ToList());
            HideTabsService.Instance.HideTabs(_doc, true);
        }
        catch (Exception exception)
        {
            ExceptionBox.ShowInExceptionBox(exception);
        }
    });

    /// <summary>
    /// Tabs are produced lazily from the live ribbon, keeping only those the service reports it can
    /// process.
    /// </summary>
    private IEnumerable<TabInfo> GetTabs()
    {
        var ribbon = ComponentManager.Ribbon;
        foreach (RibbonTab ribbonTab in ribbon.Tabs)
        {
            if (HideTabsService.Instance.CanProcessed(ribbonTab))
                yield return new TabInfo(ribbonTab.Id, ribbonTab.Title);
        }
    }
}
