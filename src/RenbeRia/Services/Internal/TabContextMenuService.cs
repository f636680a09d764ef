/*
 * Attaches a custom context menu to the selected document tab in each Revit document pane, and can
 * sort those tabs alphabetically by their tooltip. Each view activation starts a one-shot 500 ms
 * timer and reapplies the sort. When the timer fires on a pool thread, BuildMenu is marshalled to
 * the dispatcher captured in the constructor. BuildMenu matches tabs to open documents through the
 * base class's pointer lookups, clears menus on unselected tabs and builds a fresh menu for the
 * selected one. The sort choice lives in _sort, is persisted in the user config file, and is
 * applied by ChangeSortSettings only after _changeSortSettings has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using GongSolutions.Wpf.DragDrop.Utilities;
using ModPlusAPI.Windows;
using RenbeRia.Models.Internal;
using RenbeRia.View;
using Xceed.Wpf.AvalonDock.Controls;
using MessageBox = ModPlusAPI.Windows.MessageBox;

namespace RenbeRia.Services.Internal
{
    /// <summary>
    /// Builds per-tab context menus and applies tab sorting; the pane and tab lookups it relies on
    /// come from BaseTabService.
    /// </summary>
    internal class TabContextMenuService : BaseTabService
    {
        /// <summary>
        /// Resource group passed to ModPlusAPI.Language.GetItem for every menu header and tooltip
        /// built here.
        /// </summary>
        private const string Revitdlls = "RevitDlls";

        /// <summary>
        /// Gate for ChangeSortSettings. It starts false, so view activations leave the pane sort
        /// untouched until sorting has been switched on at startup or toggled from the menu.
        /// Nothing in this class sets it back to false, so once set, every later activation
        /// reapplies the current sort, including clearing it when _sort is false.
        /// </summary>
        private bool _changeSortSettings;

        /// <summary>
        /// In-memory sort state. The menu toggle flips it and writes it to SortByDocumentName, and
        /// ChangeSortSettings reads it to decide whether to add a sort description.
        /// </summary>
        private bool _sort;

        /// <summary>
        /// Persisted sort choice stored in the user config file under this class's name. A missing
        /// or unparsable value makes TryParse leave result false, so sorting is off by default.
        /// </summary>
        private bool SortByDocumentName
        {
            get
            {
                bool.TryParse(ModPlusAPI.UserConfigFile.GetValue(nameof(TabContextMenuService), nameof(SortByDocumentName)), out bool result);
                return result;
            }

            set => ModPlusAPI.UserConfigFile.SetValue(nameof(TabContextMenuService), nameof(SortByDocumentName), value.ToString(), true);
        }

        /// <summary>
        /// One-shot timer that delays the menu rebuild by 500 ms after a view is activated or the
        /// sort is toggled. It raises Elapsed on a thread-pool thread, not on the UI thread.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Dispatcher of the thread that ran the constructor. It is used to run BuildMenu on that
        /// thread, because WPF controls may only be touched from the thread that owns them.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        /// <summary>
        /// Must be constructed on the Revit UI thread, since CurrentDispatcher below binds to the
        /// calling thread. If sorting was saved as on, the gate is opened and the sort is applied
        /// immediately, so tabs come up sorted before any view is activated.
        /// </summary>
        public TabContextMenuService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
            : base(uiApplication, uiControlledApplication)
        {
            uiApplication.ViewActivated += UiApplicationOnViewActivated;

            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            _sort = SortByDocumentName;
            if (_sort)
            {
                _changeSortSettings = true;
                ChangeSortSettings();
            }

            _timer = new Timer(500) { AutoReset = false };
            _timer.Elapsed += TimerOnElapsed;
        }

        /// <summary>
        /// Runs on every view activation. It restarts the delayed menu rebuild and, when the gate
        /// is open, reapplies sorting straight away, so newly opened tabs are placed in order.
        /// </summary>
        private void UiApplicationOnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            _timer.Start();
            ChangeSortSettings();
        }

        /// <summary>
        /// Marshals the rebuild onto the UI thread and blocks the timer thread until it finishes.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            _dispatcher.Invoke(BuildMenu);
        }

        /// <summary>
        /// Walks every document pane and its tabs. For each non-linked open document, it looks up
        /// the tabs whose document id equals that document's pointer. Only the selected tab of a
        /// pane receives a new menu; every other matching tab has its menu removed. Any exception
        /// outside the per-item try blocks aborts the rebuild and is shown in an exception box.
        /// </summary>
        private void BuildMenu()
        {
            try
            {
                LayoutDocumentPaneGroupControl documentPaneGroupControl = GetDocumentPaneGroupControl(UiApplication);
                IEnumerable<LayoutDocumentPaneControl> paneControls = GetDocumentPanes(documentPaneGroupControl);

                foreach (LayoutDocumentPaneControl control in paneControls)
                {
                    // The tabs are materialised once per pane, because they are filtered again for
                    // every open document.
                    List<TabItem> tabs = GetDocumentTabs(control).ToList();
                    object selectedTab = control.SelectedItem;

                    foreach (Document document in UiApplication.Application.Documents)
                    {
                        if (document.IsLinked)
                            continue;

                        long documentPointer = GetDocumentPointer(document);

                        foreach (TabItem tabItem in tabs.Where(tabItem => GetTabDocumentId(tabItem) == documentPointer))
                        {
                            // Compares the tab's content with the pane's selected item by
                            // reference. A match means this is the visible tab of the pane;
                            // otherwise any earlier menu is dropped.
                            if (tabItem.Content != selectedTab)
                            {
                                tabItem.ContextMenu = null;
                                continue;
                            }

                            // Without an active UI document no menu is built, and the tab keeps
                            // whatever menu it already had.
                            if (UiApplication.ActiveUIDocument == null)
                                continue;

                            // Вид и открытые виды берутся у документа вкладки, а не у активного документа
                            UIDocument uiDocument = new UIDocument(document);
                            Autodesk.Revit.DB.View activeGraphicalView = uiDocument.ActiveGraphicalView;

                            // Each menu entry below is built inside its own try block, so a
                            // failure in one entry leaves it out and the rest of the menu is still
                            // attached.
                            ContextMenu contextMenu = new ContextMenu();

                            try
                            {
                                // Checkable toggle whose check mark shows the current sort state
                                // at the moment the menu is built.
                                MenuItem removeItem = new MenuItem
                                {
                                    Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm1"),
                                    IsCheckable = true,
                                    IsChecked = _sort,
                                    ToolTip = ModPlusAPI.Language.GetItem(Revitdlls, "tcm2")
                                };
                                removeItem.SetValue(ToolTipService.InitialShowDelayProperty, 200);
                                // Flips the sort, opens the sort gate, applies the new order,
                                // saves it, then schedules a rebuild so the next menu shows the
                                // updated check mark.
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    _sort = !_sort;
                                    _changeSortSettings = true;
                                    ChangeSortSettings();

                                    SortByDocumentName = _sort;

                                    _timer.Start();
                                });
                                removeItem.Click += handler;
                                contextMenu.Items.Add(removeItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            contextMenu.Items.Add(new Separator());

                            // Move to front of revit
                            try
                            {
                                MenuItem moveToRevitFrontItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm3") };
                                // Posts Revit's SwitchWindows command. PostCommand runs it after
                                // the current API context returns, not inline.
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                    UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.SwitchWindows)));
                                moveToRevitFrontItem.Click += handler;
                                contextMenu.Items.Add(moveToRevitFrontItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            // Sheets
                            try
                            {
                                // Lists the sheets that show the tab's active view. The tooltip is
                                // set to appear on the disabled item as well, which is the case
                                // when no sheet places the view.
                                MenuItem sheetMenuItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm4"), ToolTip = ModPlusAPI.Language.GetItem(Revitdlls, "tcm5") };
                                sheetMenuItem.SetValue(ToolTipService.InitialShowDelayProperty, 200);
                                sheetMenuItem.SetValue(ToolTipService.ShowOnDisabledProperty, true);

                                List<Sheet> sheets;
                                // Regular views reach sheets through Viewport elements, matched by
                                // ViewId, and the owning sheet comes from SheetId. Schedules are
                                // placed through ScheduleSheetInstance instead, matched by
                                // ScheduleId, with the sheet taken from OwnerViewId. Results that
                                // are not a ViewSheet are dropped by the OfType filter.
                                if (activeGraphicalView.ViewType != ViewType.Schedule)
                                {
                                    sheets = new FilteredElementCollector(document)
                                        .WhereElementIsNotElementType()
                                        .OfClass(typeof(Viewport))
                                        .OfType<Viewport>()
                                        .Where(v => v.ViewId != null && v.ViewId == activeGraphicalView.Id)
                                        .Select(v => v.Document.GetElement(v.SheetId))
                                        .OfType<ViewSheet>()
                                        .Select(v => new Sheet(v))
                                        .ToList();
                                }
                                else
                                {
                                    sheets = new FilteredElementCollector(document)
                                        .WhereElementIsNotElementType()
                                        .OfClass(typeof(ScheduleSheetInstance))
                                        .OfType<ScheduleSheetInstance>()
                                        .Where(s => s.ScheduleId != null && s.ScheduleId == activeGraphicalView.Id)
                                        .Select(s => s.Document.GetElement(s.OwnerViewId))
                                        .OfType<ViewSheet>()
                                        .Select(v => new Sheet(v))
                                        .ToList();
                                }
                                if (sheets.Any())
                                {
                                    // The sheets list is captured when the menu is built, so
                                    // sheets placed or removed afterwards are not reflected until
                                    // the next rebuild.
                                    RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                    {
                                        List<ElementId> ids = new List<ElementId>();
                                        // A single sheet is opened directly. With several, for
                                        // example three, a modal picker opens and only the sheets
                                        // selected there are used. Cancelling the picker leaves
                                        // ids empty, so nothing is opened.
                                        if (sheets.Count == 1)
                                        {
                                            ids.Add(sheets.First().Id);
                                        }
                                        else
                                        {
                                            var window = new SelectSheetWindow(sheets);
                                            if (ModPlus.ShowModal(window) == true)
                                                ids.AddRange(window.LbSheets.SelectedItems.OfType<Sheet>().Select(s => s.Id));
                                        }

                                        // Each chosen sheet is made active in turn, so the last id
                                        // in the list ends up as the active view.
                                        foreach (ElementId id in ids)
                                        {
                                            uiDocument.ActiveView = (ViewSheet)document.GetElement(id);
                                        }
                                    });
                                    sheetMenuItem.Click += handler;
                                }
                                else
                                {
                                    sheetMenuItem.IsEnabled = false;
                                }

                                contextMenu.Items.Add(sheetMenuItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            contextMenu.Items.Add(new Separator());

                            // Проводник
                            try
                            {
                                MenuItem miOpenFolder = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm6") };
                                // Enablement is rechecked each time the menu opens, not when it is
                                // built, so a document saved to disk after the rebuild becomes
                                // usable here. Without a file on disk the item is disabled.
                                contextMenu.Opened += delegate { miOpenFolder.IsEnabled = System.IO.File.Exists(document.PathName); };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() => ModPlusAPI.IO.FileSystemHelper.OpenExplorerAndSelectFile(document.PathName));
                                miOpenFolder.Click += handler;
                                contextMenu.Items.Add(miOpenFolder);

                                // Copies the document's local path to the clipboard. Like the item
                                // above, it is enabled only while that path points at an existing
                                // file.
                                MenuItem miCopyPath = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm7") };
                                contextMenu.Opened += delegate { miCopyPath.IsEnabled = System.IO.File.Exists(document.PathName); };
                                RoutedEventHandler handlerCopyPath = (a, b) => ModPlusAPI.SafeExecute.Execute(() => Clipboard.SetText(document.PathName));
                                miCopyPath.Click += handlerCopyPath;
                                contextMenu.Items.Add(miCopyPath);
                            }
                            catch 
                            {
                                // ignored
                            }

                            // CopyServerPath
                            try
                            {
                                MenuItem miCopyServerPath = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm8") };
                                // Only workshared documents have a server path. The central model
                                // path is preferred and the cloud path is the fallback.
                                // Non-workshared documents get null, so the item is disabled.
                                ModelPath modelPath = document.IsWorkshared ? document.GetWorksharingCentralModelPath() ?? document.GetCloudModelPath() : null;
                                if (modelPath != null && !modelPath.Empty)
                                {
                                    // The conversion to a user-visible path happens on click, from
                                    // the modelPath captured when the menu was built.
                                    RoutedEventHandler handlerCopyPath = (a, b) => ModPlusAPI.SafeExecute.Execute(() => Clipboard.SetText(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath)));
                                    miCopyServerPath.Click += handlerCopyPath;
                                }
                                else
                                {
                                    miCopyServerPath.IsEnabled = false;
                                }

                                contextMenu.Items.Add(miCopyServerPath);
                            }
                            catch 
                            {
                                // ignored
                            }

                            contextMenu.Items.Add(new Separator());

                            try
                            {
                                // Closes every open UI view of the tab's document except its
                                // active graphical view, then runs the command of the tab's own
                                // close button, found by name in the tab's visual tree. When no
                                // such button or command exists, only the other views are closed.
                                MenuItem setActiveItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm9") };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    // The view id was captured at build time, so if another view
                                    // became active since then, that other view is the one that
                                    // gets closed.
                                    ElementId id = activeGraphicalView.Id;
                                    IList<UIView> uiViews = uiDocument.GetOpenUIViews();
                                    foreach (UIView uiView in uiViews)
                                    {
                                        if (uiView.ViewId == id)
                                            continue;
                                        uiView.Close();
                                    }

                                    List<Button> buttons = tabItem.GetVisualDescendents<Button>().ToList();
                                    Button close = buttons.FirstOrDefault(button => button.Name == "mDocumentCloseButton");
                                    if (close != null && close.Command != null)
                                    {
                                        close.Command.Execute(null);
                                    }
                                });

                                setActiveItem.Click += handler;
                                contextMenu.Items.Add(setActiveItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            // Close other views
                            try
                            {
                                // Same view-closing pass as the entry above, but the tab itself
                                // stays open.
                                MenuItem closeOtherDocsItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm11") };
                                // Enabled only while the document shows more than one open view,
                                // counted again every time the menu opens.
                                contextMenu.Opened += delegate { closeOtherDocsItem.IsEnabled = uiDocument.GetOpenUIViews().Count > 1; };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    ElementId id = activeGraphicalView.Id;
                                    IList<UIView> uiViews = uiDocument.GetOpenUIViews();
                                    foreach (UIView uiView in uiViews)
                                    {
                                        if (uiView.ViewId == id)
                                            continue;
                                        uiView.Close();
                                    }
                                });

                                closeOtherDocsItem.Click += handler;
                                contextMenu.Items.Add(closeOtherDocsItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            // CLOSE
                            try
                            {
                                MenuItem closeItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm10") };
                                // The close button is looked up lazily on the first opening of the
                                // menu, because the tab's visual tree may not yet be realised when
                                // the menu is built. The item stays disabled while no button with
                                // a command has been found.
                                Button closeButton = null;
                                contextMenu.Opened += delegate
                                {
                                    if (closeButton == null)
                                        closeButton = tabItem.GetVisualDescendents<Button>().FirstOrDefault(c => c.Name == "mDocumentCloseButton");
                                    closeItem.IsEnabled = closeButton != null && closeButton.Command != null;
                                };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() => closeButton.Command.Execute(null));
                                closeItem.Click += handler;
                                contextMenu.Items.Add(closeItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            contextMenu.Items.Add(new Separator());

                            try
                            {
                                // Saves and closes every other non-linked open document, then
                                // posts CloseInactiveViews. The document kept is the active UI
                                // document at click time, which is not necessarily this tab's
                                // document.
                                MenuItem closeButDontSaveItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm12") };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    Document currentDocument = UiApplication.ActiveUIDocument.Document;

                                    // A snapshot is taken with ToList before closing, because
                                    // closing documents changes Application.Documents while it
                                    // would otherwise still be enumerated.
                                    IEnumerable<Document> documents = UiApplication.Application.Documents
                                        .OfType<Document>()
                                        .ToList();

                                    foreach (Document doc in documents)
                                    {
                                        if (doc.Equals(currentDocument) || doc.IsLinked)
                                            continue;
                                        new UIDocument(doc).SaveAndClose();
                                    }

                                    UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CloseInactiveViews));
                                });
                                closeButDontSaveItem.Click += handler;
                                contextMenu.Items.Add(closeButDontSaveItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            try
                            {
                                // Same save-and-close pass over the other documents as above, but
                                // without posting CloseInactiveViews.
                                MenuItem closeAndLeaveOpenItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm13") };
                                // Enabled only when more than one document is open, counted again
                                // each time the menu opens.
                                contextMenu.Opened += delegate { closeAndLeaveOpenItem.IsEnabled = document.Application.Documents.Size > 1; };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    Document currentDocument = UiApplication.ActiveUIDocument.Document;

                                    IEnumerable<Document> documents = UiApplication.Application.Documents
                                        .OfType<Document>()
                                        .ToList();

                                    foreach (Document doc in documents)
                                    {
                                        if (doc.Equals(currentDocument) || doc.IsLinked)
                                            continue;
                                        new UIDocument(doc).SaveAndClose();
                                    }
                                });
                                closeAndLeaveOpenItem.Click += handler;
                                contextMenu.Items.Add(closeAndLeaveOpenItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            try
                            {
                                // Closes every other non-linked open document with Close(false),
                                // which discards their unsaved changes, then posts
                                // CloseInactiveViews.
                                MenuItem closeAllItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm14") };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    Document currentDocument = UiApplication.ActiveUIDocument.Document;

                                    IEnumerable<Document> documents = UiApplication.Application.Documents
                                        .OfType<Document>()
                                        .ToList();

                                    foreach (Document doc in documents)
                                    {
                                        if (doc.Equals(currentDocument) || doc.IsLinked)
                                            continue;
                                        doc.Close(false);
                                    }

                                    UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CloseInactiveViews));
                                });
                                closeAllItem.Click += handler;
                                contextMenu.Items.Add(closeAllItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            try
                            {
                                // Same discard-and-close pass as above, without posting
                                // CloseInactiveViews, and enabled only when more than one document
                                // is open at the moment the menu opens.
                                MenuItem closeAllAndLeaveOpenItem = new MenuItem { Header = ModPlusAPI.Language.GetItem(Revitdlls, "tcm15") };
                                contextMenu.Opened += delegate { closeAllAndLeaveOpenItem.IsEnabled = UiApplication.Application.Documents.Size > 1; };
                                RoutedEventHandler handler = (a, b) => ModPlusAPI.SafeExecute.Execute(() =>
                                {
                                    Document currentDocument = UiApplication.ActiveUIDocument.Document;

                                    IEnumerable<Document> documents = UiApplication.Application.Documents
                                        .OfType<Document>()
                                        .ToList();

                                    foreach (Document doc in documents)
                                    {
                                        if (doc.Equals(currentDocument) || doc.IsLinked)
                                            continue;
                                        doc.Close(false);
                                    }
                                });
                                closeAllAndLeaveOpenItem.Click += handler;
                                contextMenu.Items.Add(closeAllAndLeaveOpenItem);
                            }
                            catch 
                            {
                                // ignored
                            }

                            // Replaces any menu from an earlier rebuild. The old menu's handlers
                            // and captured document references are no longer reachable through
                            // this tab.
                            tabItem.ContextMenu = contextMenu;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionBox.ShowInExceptionBox(exception);
            }
        }

        /// <summary>
        /// Applies or clears sorting in every document pane, then recolours the tabs. It does
        /// nothing until _changeSortSettings has been set. Sorting orders the pane items by their
        /// ToolTip property in ascending order, and Refresh is required for the view to reorder
        /// items already shown.
        /// </summary>
        private void ChangeSortSettings()
        {
            if (!_changeSortSettings)
                return;

            LayoutDocumentPaneGroupControl documentPaneGroupControl = GetDocumentPaneGroupControl(UiApplication);
            IEnumerable<LayoutDocumentPaneControl> paneControls = GetDocumentPanes(documentPaneGroupControl);

            foreach (LayoutDocumentPaneControl paneControl in paneControls)
            {
                // The sort descriptions are cleared before any sort is added back, so repeated
                // calls never stack duplicate descriptions, and with _sort false the pane returns
                // to its unsorted order.
                paneControl.Items.SortDescriptions.Clear();
                if (_sort)
                    paneControl.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("ToolTip", System.ComponentModel.ListSortDirection.Ascending));

                paneControl.Items.Refresh();
            }

            // Recolouring runs after the reorder, so the colours follow the tabs' new positions.
            ModPlus.TabColorizer.Colorize();
        }
    }
}
