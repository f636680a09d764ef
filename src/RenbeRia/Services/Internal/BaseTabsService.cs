/*
 * Finds parts of Revit's WPF docking layout and reads native pointer values for documents and
 * their tabs. GetWindowRoot turns the main window handle into a root visual, GetDockingManager
 * searches that visual for the DockingManager, and the pane and tab helpers search below it.
 * GetDocumentPointer and GetTabDocumentId both return 64-bit pointer values, which can be compared
 * to pair a tab with a Document.
 */
namespace RenbeRia.Services.Internal;

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;
using Xceed.Wpf.AvalonDock.Layout;

internal abstract class BaseTabsService
{
    protected BaseTabsService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
    {
        UiApplication = uiApplication;
        UiControlledApplication = uiControlledApplication;
    }

    protected UIApplication UiApplication { get; }

    protected UIControlledApplication UiControlledApplication { get; }

    protected DockingManager? GetDockingManager()
    {
        var visual = GetWindowRoot();
        return visual != null ? UIFramework.MainWindow.FindFirstChild<DockingManager>(visual) : null;
    }

    protected IEnumerable<MultiRowDocumentPaneTabPanel> GetMultiRowDocumentPaneTabPanels()
    {
        var dockingManager = GetDockingManager();
        // A null docking manager yields an empty sequence rather than null.
        return dockingManager?.FindVisualChildren<MultiRowDocumentPaneTabPanel>() ??
               Array.Empty<MultiRowDocumentPaneTabPanel>();
    }

    protected IEnumerable<LayoutDocumentPaneControl> GetLayoutDocumentPaneControls()
    {
        return GetDockingManager()
            .FindVisualChildren<LayoutDocumentPaneControl>();
    }

    protected long GetDocumentPointer(Document doc)
    {
        // The pointer is reached through non-public methods found by reflection: getMFCDoc on the
        // document, then GetPointerValue on its result.
        var info = doc.GetType()
            .GetMethod("getMFCDoc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var mfcDoc = info?.Invoke(doc, null);
        info = mfcDoc?.GetType()
            .GetMethod("GetPointerValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // If either method is not found, info is null here and Invoke throws; this method has no
        // -1 fallback.
        return ((IntPtr)info!.Invoke(mfcDoc, null)!).ToInt64();
    }

    protected IEnumerable<System.Windows.Controls.TabItem> GetDocumentTabs(LayoutDocumentPaneControl? docPane)
    {
        // A null pane gives an empty list, so callers can enumerate without checking.
        return docPane is null ? new List<System.Windows.Controls.TabItem>() : docPane.FindVisualChildren<System.Windows.Controls.TabItem>();
    }

    protected long GetTabDocumentId(System.Windows.Controls.TabItem tab)
    {
        if (tab is null) 
            return -1;

        // Each cast expects one layer of the tab's content chain; a mismatch throws and is caught,
        // giving -1, the same value as a null tab.
        try
        {
            var layoutDocument = (LayoutDocument)tab.Content;
            var control = (UIFramework.MFCMDIChildFrameControl)layoutDocument.Content;
            
            var host = (UIFramework.MFCMDIFrameHost)control.Content;
            var documentPointer = host.document;
            return ((IntPtr)documentPointer).ToInt64();
        }
        catch
        {
            return -1;
        }
    }

    protected System.Windows.Media.Visual? GetWindowRoot()
    {
        try
        {
            // FromHwnd returns null when the handle has no WPF source; that null and any exception
            // both reach GetDockingManager as a null root.
            var source = System.Windows.Interop.HwndSource.FromHwnd(Autodesk.Windows.ComponentManager.ApplicationWindow);
            return source?.RootVisual;
        }
        catch
        {
            return null;
        }
    }
}
