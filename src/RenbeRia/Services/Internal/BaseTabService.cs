namespace RenbeRia.Services.Internal;

using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UIFramework;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Controls;

/// <summary>
/// Base service for creating tabs
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public abstract class BaseTabService
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BaseTabService"/> class
    /// </summary>
    /// <param name="uiApplication">Revit UI application</param>
    /// <param name="uiControlledApplication">Revit UI controlled application</param>
    protected BaseTabService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
    {
        UiApplication = uiApplication;
        UiControlledApplication = uiControlledApplication;
    }

    /// <summary>
    /// Revit UI application
    /// </summary>
    protected UIApplication UiApplication { get; }

    /// <summary>
    /// Revit UI controlled application
    /// </summary>
    protected UIControlledApplication UiControlledApplication { get; }

    /// <summary>
    /// Gets the document tab group
    /// </summary>
    /// <param name="uiApplication">Revit UI application</param>
    protected LayoutDocumentPaneGroupControl GetDocumentPaneGroupControl(UIApplication uiApplication)
    {
        // Yields null when the main window has no WPF root; the root is expected to be Revit's
        // MainWindow.
        return GetWindowRoot(uiApplication) is { } root
            ? MainWindow.FindFirstChild<LayoutDocumentPaneGroupControl>((MainWindow)(object)root)
            : null;
    }

    /// <summary>
    /// Gets the document tab panes
    /// </summary>
    /// <param name="docTabGroup">Revit document tab group</param>
    protected IEnumerable<LayoutDocumentPaneControl> GetDocumentPanes(LayoutDocumentPaneGroupControl docTabGroup)
    {
        var result = new List<LayoutDocumentPaneControl>();
        // A null group gives an empty sequence so callers can enumerate without a null check.
        return docTabGroup == null ? result : docTabGroup.FindVisualChildren<LayoutDocumentPaneControl>();
    }

    /// <summary>
    /// Gets document pointer
    /// </summary>
    /// <param name="doc">Document</param>
    protected long GetDocumentPointer(Document doc)
    {
        // Reaches non-public members by reflection, so a Revit build lacking either name breaks
        // this lookup.
        var getMfcDocMethodInfo = doc.GetType().GetMethod("getMFCDoc", BindingFlags.NonPublic | BindingFlags.Instance);
        var mfcDoc = getMfcDocMethodInfo?.Invoke(doc, null);
        var getPointer = mfcDoc?.GetType().GetMethod("GetPointerValue", BindingFlags.NonPublic | BindingFlags.Instance);
        // Any missing member or null result surfaces as an exception here; no fallback value is
        // returned.
        return ((nint?)getPointer!.Invoke(mfcDoc, null))!.Value.ToInt64();
    }

    /// <summary>
    /// Gets document tabs
    /// </summary>
    /// <param name="docPane">Revit document pane</param>
    protected IEnumerable<TabItem> GetDocumentTabs(LayoutDocumentPaneControl docPane)
    {
        var result = new List<TabItem>();
        // Same empty-sequence rule as GetDocumentPanes, applied to a null pane.
        return docPane == null ? result : docPane.FindVisualChildren<TabItem>();
    }

    /// <summary>
    /// Gets Revit main window visual
    /// </summary>
    /// <param name="uiApplication">Revit UI application</param>
    protected System.Windows.Media.Visual GetWindowRoot(UIApplication uiApplication)
    {
        try
        {
            // Null when the handle has no HwndSource; any exception is also reduced to null for
            // callers.
            return System.Windows.Interop.HwndSource.FromHwnd(uiApplication.MainWindowHandle)?.RootVisual;
        }
        catch
        {
            return null;
        }
    }
}
