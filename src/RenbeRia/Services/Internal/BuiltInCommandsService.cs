/*
 * Shows a panel of extra commands on the Modify ribbon tab when the Revit selection changes, and
 * runs those commands when their buttons are clicked. A selection change removes any earlier panel
 * and passes the selected ids through FillRules into the shared RuleMatcher to decide which
 * enabled commands apply. If any apply, three one-shot timers start; their handler moves to the UI
 * dispatcher and builds the panel once on a visible Modify tab. Each button holds an ExtCommand
 * subclass that reads the live selection, collects target ids, and replaces the selection or, with
 * Ctrl held, adds to it; most model edits run inside a named transaction. State shared by all of
 * this (settings, timers, dispatcher, matcher, build flag) lives in static fields set by the
 * static constructor, and Subscribe must be called to hook the selection monitor.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Timers;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI;
    using Autodesk.Windows;
    using ModPlusAPI;
    using ModPlusAPI.Exceptions;
    using ModPlusAPI.IO;
    using ModPlusAPI.Services;
    using ModPlusAPI.Windows;
    using RenbeRia.App;
    using RenbeRia.Utils;
    using Models;
    using Models.Internal;
    using View.Internal;
    using RibbonButton = Autodesk.Windows.RibbonButton;
    using RibbonPanel = Autodesk.Windows.RibbonPanel;
    using RibbonTab = Autodesk.Windows.RibbonTab;

    /// <summary>
    /// Service for working with builtin commands
    /// </summary>
    internal static class BuiltInCommandsService
    {
        /// <summary>
        /// Win32 virtual-key code for the Control key, passed to GetKeyState in IsCtrlPressed.
        /// </summary>
        private const int VkControl = 0x11;
        /// <summary>
        /// GetKeyState sets the high-order bit of its 16-bit result while the key is down, so
        /// masking with this value tests "pressed" and ignores the low toggle bit.
        /// </summary>
        private const int KeyPressedMask = 0x8000;
        /// <summary>
        /// Selection size up to which FillRules runs the costlier per-element lookups (viewer
        /// dependent views, reinforcement in host); above it those rules fall back to category or
        /// type tests only. For example, 50 selected elements still get the full checks, while 51
        /// do not.
        /// </summary>
        private const int MaxSelectionCountForHeavyChecks = 50;

        /// <summary>
        /// Three one-shot timers (50, 100 and 200 ms, AutoReset off) share TimerOnElapsed, so one
        /// selection change gets up to three tries at finding a visible Modify tab.
        /// </summary>
        private static readonly Timer FirstTimer;
        private static readonly Timer SecondTimer;
        private static readonly Timer ThirdTimer;
        /// <summary>
        /// Dispatcher of the main Revit window, used by Invoke to run ribbon changes on the UI
        /// thread; may be null if neither source yields one.
        /// </summary>
        private static readonly Dispatcher Dispatcher;
        /// <summary>
        /// Shared matcher filled by OnSelectionChanged and read later by TimerOnElapsed; it holds
        /// the result of the latest selection until the next change clears it.
        /// </summary>
        private static readonly RuleMatcher Matcher;
        private static readonly UserSettingsService UserSettingsService;
        /// <summary>
        /// Current settings; IsOn gates all selection handling, Use is passed to FillRules as the
        /// per-command switch, and CommandPosition picks where the panel goes.
        /// </summary>
        private static BuiltInCommandsSettings _settings;
        /// <summary>
        /// Set to false when a new match starts the timers and to true by the first timer firing
        /// that builds a panel, so later firings for the same selection do nothing.
        /// </summary>
        private static bool _isBuildInProcess;

        // -------------------------------------------------------------------

        /// <summary>
        /// Not 'real' command handler. Handler get selected active element or element that user clicked a moment ago (add to selection).
        /// </summary>
        /// <param name="builtInCommand">Builtin command</param>
        /// <returns>Command handler</returns>
        internal static ICommand GetCommandHandler(Enums.BuiltInCommand builtInCommand)
        {
            // Returns a new handler object on every call, so each ribbon button owns its own
            // handler and its own AddToSelection state. CreateViewPlan has no arm here and would
            // reach the ArgumentOutOfRangeException; its handlers need a ViewFamily and come from
            // GetCreateViewPlanCommandHandler instead.
            return builtInCommand switch
            {
                Enums.BuiltInCommand.OpenView => new OpenViewCommandHandler(),
                Enums.BuiltInCommand.SelectElementsInGroup => new SelectElementsInGroupCommandHandler(),
                Enums.BuiltInCommand.SelectElementsInAssembly => new SelectElementsInAssemblyCommandHandler(),
                Enums.BuiltInCommand.SelectParentGroups => new SelectParentGroupsCommandHandler(),
                Enums.BuiltInCommand.SelectParentAssemblies => new SelectParentAssembliesCommandHandler(),
                Enums.BuiltInCommand.SelectElementsInBeamSystem => new SelectElementsInBeamSystemCommandHandler(),
                Enums.BuiltInCommand.SelectElementsInTruss => new SelectElementsInTrussCommandHandler(),
                Enums.BuiltInCommand.SelectFamilyComponents => new SelectFamilyComponentsCommandHandler(),
                Enums.BuiltInCommand.SelectParentFamily => new SelectParentFamilyCommandHandler(),
                Enums.BuiltInCommand.WorkPlaneByHostPlane => new WorkPlaneByHostPlaneCommandHandler(),
                Enums.BuiltInCommand.SelectRebarsInSystem => new SelectRebarsInSystemCommandHandler(),
                Enums.BuiltInCommand.SelectRebarsInHost => new SelectRebarsInHostCommandHandler(),
                Enums.BuiltInCommand.SelectReinforcementSystem => new SelectReinforcementSystemCommandHandler(),
                Enums.BuiltInCommand.SelectHost => new SelectHostCommandHandler(),
                Enums.BuiltInCommand.SelectDimensionReferencedElements => new SelectDimensionReferencedElementsCommandHandler(),
                Enums.BuiltInCommand.OpenLinkFolder => new OpenLinkFolderCommandHandler(),
                Enums.BuiltInCommand.ReloadLink => new ReloadLinkCommandHandler(),
                Enums.BuiltInCommand.UnloadLink => new UnloadLinkCommandHandler(),
                Enums.BuiltInCommand.SubCategoryVisibility => new SubCategoryVisibilityCommandHandler(),
                Enums.BuiltInCommand.SelectByLevel => new SelectElementsByLevelCommandHandler(),
                Enums.BuiltInCommand.FindInserts => new FindInsertsCommandHandler(),
                Enums.BuiltInCommand.SelectSpatialBoundaries => new SelectSpatialBoundariesCommandHandler(),
                Enums.BuiltInCommand.SetVolumeOfInterest => new SetVolumeOfInterestCommandHandler(),
                Enums.BuiltInCommand.SelectElementAnnotations => new SelectElementAnnotationsCommandHandler(),
                Enums.BuiltInCommand.AddSharedNestedToAssembly => new AddSharedNestedToAssemblyCommandHandler(),
                _ => throw new ArgumentOutOfRangeException(nameof(builtInCommand), builtInCommand, null)
            };
        }

        /// <summary>
        /// Builds one handler per plan kind; buttonName is only used to label the transaction that
        /// creates the views.
        /// </summary>
        internal static ICommand GetCreateViewPlanCommandHandler(ViewFamily viewFamily, string buttonName)
        {
            return new CreateViewPlanCommandHandler(viewFamily, buttonName);
        }

        /// <summary>
        /// Adds each id to the set one by one; duplicates are absorbed by the HashSet, and the
        /// method is shared by SetSelection and FindInsertsCommandHandler.
        /// </summary>
        private static void AddRange(this HashSet<ElementId> idSet, IEnumerable<ElementId> ids)
        {
            foreach (ElementId id in ids)
                idSet.Add(id);
        }

        /// <summary>
        /// Определяет нажата ли клавиша Control в текущий момент.
        /// </summary>
        private static bool IsCtrlPressed()
        {
            // Reads the OS key state first; if the native call throws, for instance because user32
            // cannot be loaded, the error is logged and WPF's keyboard modifiers are used instead.
            try
            {
                // 1-й приоритет: глобальный стейт клавиатуры на уровне ОС.
                if ((GetKeyState(VkControl) & KeyPressedMask) != 0)
                    return true;
            }
            catch (Exception exception)
            {
                // The exception is logged and swallowed so the fallback below still runs.
                Log.Error("IsCtrlPressed: exception in GetKeyState", exception);
            }

            // 2-й приоритет: WPF-стейт — сработает если вдруг WinAPI недоступен.
            return (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        }

        /// <summary>
        /// Native Win32 key-state query; the result's high bit is tested against KeyPressedMask.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// Runs once before any member is used and sets every static readonly field; its order
        /// matters because logging is used by every later step and the settings must exist before
        /// the selection handler reads _settings.IsOn.
        /// </summary>
        static BuiltInCommandsService()
        {
            // Log starts before anything else so the rename step and settings loading below can
            // already write to the log file.
            Log.Init();
            Log.Info("=== Static constructor started ===");

            try
            {
                // If a settings file exists under the name spelled "BuilIn", its text has each
                // "BuilIn" replaced by "BuiltIn" and it is moved to the name spelled with "Built".
                // If the target file already exists, File.Move throws and the catch below only
                // logs it, leaving both files as they are.
                var incorrectPath = Path.Combine(Constants.UserDataDirectory, "RevitBuilInCommandsSettings.xml");
                if (File.Exists(incorrectPath))
                {
                    Log.Info($"Found incorrect settings file, fixing typo: {incorrectPath}");
                    FixTypo(incorrectPath);
                    // The move happens after FixTypo so the renamed file already carries the
                    // rewritten content.
                    File.Move(incorrectPath, Path.Combine(Constants.UserDataDirectory, "RevitBuiltInCommandsSettings.xml"));
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error while fixing settings file typo", exception);
            }

            // Settings are stored under the key RevitBuiltInCommandsSettings, the same base name
            // the renamed file gets above.
            UserSettingsService = new UserSettingsService("RevitBuiltInCommandsSettings");
            // _settings is filled here from storage; SaveSettings only writes storage, so callers
            // that change settings must also call SetSettings for the running service to see the
            // new values.
            SetSettings(LoadSettings());
            Log.Info($"Settings loaded. IsOn={_settings.IsOn}, CommandPosition={_settings.CommandPosition}");

            // AutoReset false makes each timer fire once per Start; OnSelectionChanged restarts
            // all three on each matching selection.
            FirstTimer = new Timer(50) { AutoReset = false };
            FirstTimer.Elapsed += TimerOnElapsed;

            SecondTimer = new Timer(100) { AutoReset = false };
            SecondTimer.Elapsed += TimerOnElapsed;

            ThirdTimer = new Timer(200) { AutoReset = false };
            ThirdTimer.Elapsed += TimerOnElapsed;

            // https://forums.autodesk.com/t5/revit-api-forum/crash-on-selectionchanged/m-p/12005222#M59158
            // Do not use Dispatcher.CurrentDispatcher
            Dispatcher = HwndSource.FromHwnd(ComponentManager.ApplicationWindow)?.Dispatcher
                         ?? Dispatcher.FromThread(System.Threading.Thread.CurrentThread);

            // Dispatcher comes from the HwndSource of the main application window and otherwise
            // from the dispatcher attached to the constructing thread; Dispatcher.FromThread
            // returns null when that thread has none, which is why Invoke checks for null.
            Log.Info($"Dispatcher initialized: {(Dispatcher != null ? "OK" : "NULL")}");

            // Matcher is created last; nothing reads it until Subscribe has hooked selection
            // changes.
            Matcher = new RuleMatcher();

            Log.Info("=== Static constructor finished ===");
        }

        /// <summary>
        /// Load settings for builtin commands
        /// </summary>
        /// <returns>Instance of <see cref="BuiltInCommandsSettings"/></returns>
        public static BuiltInCommandsSettings LoadSettings() => UserSettingsService.Get<BuiltInCommandsSettings>();

        /// <summary>
        /// Save settings for builtin commands
        /// </summary>
        /// <param name="settings">Instance of <see cref="BuiltInCommandsSettings"/></param>
        public static void SaveSettings(BuiltInCommandsSettings settings) => UserSettingsService.Set(settings);

        /// <summary>
        /// Set settings instance
        /// </summary>
        /// <param name="settings">Instance of <see cref="BuiltInCommandsSettings"/></param>
        public static void SetSettings(BuiltInCommandsSettings settings) => _settings = settings;

        /// <summary>
        /// Hooks the service to selection changes; until this is called no panel is ever shown. A
        /// missing selection monitor is only logged, while an exception during subscription is
        /// logged and rethrown to the caller.
        /// </summary>
        internal static void Subscribe()
        {
            try
            {
                // SelectionMonitor is null until ModPlus provides one, so subscribing then would
                // throw; the method returns without subscribing.
                if (ModPlus.SelectionMonitor == null)
                {
                    Log.Error("Subscribe: ModPlus.SelectionMonitor is NULL! Cannot subscribe to selection changes.");
                    return;
                }

                // Each call adds a handler, so this should run once per session.
                ModPlus.SelectionMonitor.OnSelectionChanged += SelectionMonitorOnOnSelectionChanged;
                Log.Info("Subscribe: successfully subscribed to SelectionMonitor.OnSelectionChanged");
            }
            catch (Exception exception)
            {
                Log.Error("Subscribe: exception while subscribing", exception);
                // The exception is rethrown after logging so the caller sees the subscription
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Entry point for every selection change; the IsOn switch is read on each event, so
        /// turning the setting off takes effect on the next change without unsubscribing.
        /// </summary>
        private static void SelectionMonitorOnOnSelectionChanged(object sender, ElementSelectionChangedEventArgs e)
        {
            // When off, the earlier panel is left in place, because RemovePanel runs only inside
            // OnSelectionChanged.
            if (!_settings.IsOn)
            {
                Log.Debug("SelectionChanged: skipped (settings.IsOn = false)");
                return;
            }

            // The count is built only when logging is active, so enumerating the ids is skipped
            // otherwise.
            if (Log.IsEnabled)
                Log.Debug($"SelectionChanged: doc='{e.Document?.Title}', selectedCount={e.SelectedElementIds?.Count() ?? 0}");

            OnSelectionChanged(e.Document, e.SelectedElementIds);
        }

        /// <summary>
        /// Resets the panel and matcher, evaluates the rules, and starts the timers only when at
        /// least one command matched. An empty selection therefore only removes the panel. Any
        /// exception, including a null id sequence failing in ToList, is logged and swallowed so
        /// the selection event never throws.
        /// </summary>
        private static void OnSelectionChanged(Document doc, IEnumerable<ElementId> selectedIds)
        {
            try
            {
                // The old panel goes first so a panel built for the previous selection never stays
                // visible for the new one.
                RemovePanel();
                // Clearing before FillRules means a timer still pending from the previous
                // selection finds no matches from that selection.
                Matcher.Clear();
                // The ids are materialised once because FillRules indexes them and reads their
                // count.
                var ids = selectedIds.ToList();
                if (ids is { Count: > 0 })
                {
                    Log.Debug($"OnSelectionChanged: processing {ids.Count} element(s)");
                    // _settings.Use is passed as the per-command switch, so disabled commands
                    // never become pending and are never matched.
                    FillRules(Matcher, _settings.Use, doc, ids);
                    if (Matcher.HasAny)
                    {
                        Log.Info("OnSelectionChanged: rules matched, starting timers to build panel");
                        // Reset so one of the new timer firings may build a panel for this
                        // selection.
                        _isBuildInProcess = false;
                        // The three timers fire at 50, 100 and 200 ms; if no visible Modify tab
                        // exists at 50 ms, the later firings retry, and the first one that builds
                        // the panel makes the rest skip. If the tab is still absent at 200 ms, no
                        // panel is built for this selection.
                        FirstTimer.Start();
                        SecondTimer.Start();
                        ThirdTimer.Start();
                    }
                    else
                    {
                        Log.Debug("OnSelectionChanged: no rules matched for current selection");
                    }
                }
                else
                {
                    Log.Debug("OnSelectionChanged: no elements selected");
                }
            }
            catch (Exception exception)
            {
                Log.Error("OnSelectionChanged: exception", exception);
            }
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so all ribbon work is passed through Invoke
        /// to the UI dispatcher; exceptions inside are logged so a failed build cannot reach the
        /// timer.
        /// </summary>
        private static void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Work queued with BeginInvoke may run after another firing has already built the
            // panel, which is why the build flag is rechecked inside the delegate.
            Invoke(() =>
            {
                try
                {
                    // Another firing for the same selection has already built the panel.
                    if (_isBuildInProcess)
                    {
                        Log.Debug("TimerOnElapsed: skipped (build already in process)");
                        return;
                    }

                    // The ribbon can be absent, for example before the UI is ready; the firing
                    // then does nothing.
                    var ribbon = ComponentManager.Ribbon;
                    if (ribbon == null)
                    {
                        Log.Error("TimerOnElapsed: ComponentManager.Ribbon is NULL");
                        return;
                    }

                    Log.Debug($"TimerOnElapsed: ribbon has {ribbon.Tabs.Count} tab(s). Looking for 'Modify' tab...");

                    // Only used for the log message below when no suitable tab was seen.
                    var tabFoundAndProcessed = false;
                    foreach (RibbonTab ribbonTab in ribbon.Tabs)
                    {
                        // After a panel is built the flag is true, so this return stops the loop
                        // at the next tab and at most one panel is added per selection.
                        if (_isBuildInProcess)
                            return;

                        if (ribbonTab.Id == "Modify")
                        {
                            Log.Debug($"TimerOnElapsed: found Modify-like tab. Id='{ribbonTab.Id}', Title='{ribbonTab.Title}', IsVisible={ribbonTab.IsVisible}");
                        }

                        // The tab must have Id "Modify" and be visible; a hidden Modify tab is
                        // skipped so the next timer can retry.
                        if (ribbonTab.Id != "Modify" || !ribbonTab.IsVisible)
                            continue;

                        tabFoundAndProcessed = true;
                        // Set before the buttons are built so that any firing queued meanwhile
                        // skips.
                        _isBuildInProcess = true;
                        Log.Info($"TimerOnElapsed: building panel on tab '{ribbonTab.Id}'");

                        // One panel per build; its source Id is the key RemovePanel looks for on
                        // every tab.
                        var ribbonPanel = new RibbonPanel();
                        // The Id "ModPlus_Modify" must stay in step with the string in
                        // RemovePanel, otherwise old panels are never removed.
                        var ribbonPanelSource = new RibbonPanelSource
                        {
                            Id = "ModPlus_Modify",
                            Name = "ModPlus",
                            Title = "ModPlus"
                        };
                        #region Fill buttons

                        // Buttons appear in the order of these checks, not in enum order; each is
                        // added only if FillRules matched its command for the current selection.
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.OpenView))
                            ribbonPanelSource.Items.Add(AddButton_OpenView());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectElementsInGroup))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementsInGroup());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectElementsInAssembly))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementsInAssembly());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectParentGroups))
                            ribbonPanelSource.Items.Add(AddButton_SelectParentGroups());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectParentAssemblies))
                            ribbonPanelSource.Items.Add(AddButton_SelectParentAssemblies());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.AddSharedNestedToAssembly))
                            ribbonPanelSource.Items.Add(AddButton_AddSharedNestedToAssembly());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectElementsInBeamSystem))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementsInBeamSystem());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectElementsInTruss))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementsInTruss());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectFamilyComponents))
                            ribbonPanelSource.Items.Add(AddButton_SelectFamilyComponents());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectParentFamily))
                            ribbonPanelSource.Items.Add(AddButton_SelectParentFamily());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectRebarsInSystem))
                            ribbonPanelSource.Items.Add(AddButton_SelectRebarsInSystem());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectRebarsInHost))
                            ribbonPanelSource.Items.Add(AddButton_SelectRebarsInHost());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectReinforcementSystem))
                            ribbonPanelSource.Items.Add(AddButton_SelectReinforcementSystem());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.WorkPlaneByHostPlane))
                            ribbonPanelSource.Items.Add(AddButton_WorkPlaneByHostPlane());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectHost))
                            ribbonPanelSource.Items.Add(AddButton_SelectHost());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectDimensionReferencedElements))
                            ribbonPanelSource.Items.Add(AddButton_SelectDimensionReferencedElements());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.OpenLinkFolder))
                            ribbonPanelSource.Items.Add(AddButton_OpenLinkFolder());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.ReloadLink))
                            ribbonPanelSource.Items.Add(AddButton_ReloadLink());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.UnloadLink))
                            ribbonPanelSource.Items.Add(AddButton_UnloadLink());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SubCategoryVisibility))
                            ribbonPanelSource.Items.Add(AddButton_SubCategoryVisibility());
                        // CreateViewPlan gets a split button holding four plan kinds instead of a
                        // single button.
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.CreateViewPlan))
                            ribbonPanelSource.Items.Add(AddButton_CreateViewPlan());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectByLevel))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementsByLevel());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.FindInserts))
                            ribbonPanelSource.Items.Add(AddButton_FindInserts());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectSpatialBoundaries))
                            ribbonPanelSource.Items.Add(AddButton_SelectSpatialBoundaries());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SetVolumeOfInterest))
                            ribbonPanelSource.Items.Add(AddButton_SetVolumeOfInterest());
                        if (Matcher.ShouldCreateButton(Enums.BuiltInCommand.SelectElementAnnotations))
                            ribbonPanelSource.Items.Add(AddButton_SelectElementAnnotations());

                        #endregion

                        Log.Info($"TimerOnElapsed: created panel source with {ribbonPanelSource.Items.Count} button(s)");

                        // The source is attached after all items are added, so the panel is built
                        // with its full set of buttons.
                        ribbonPanel.Source = ribbonPanelSource;

                        // With position Start the panel goes directly after the panel whose source
                        // Id is "spacer_shr"; without that panel, or with any other position, it
                        // is appended at the end of the tab.
                        if (_settings.CommandPosition == Enums.BuiltInCommandPosition.Start)
                        {
                            // FirstOrDefault takes the first panel with that source Id if several
                            // exist.
                            var lastPanelWithZeroHeight = ribbonTab.Panels.FirstOrDefault(p => p.Source.Id == "spacer_shr");
                            if (lastPanelWithZeroHeight != null)
                            {
                                var lastPanelWithZeroHeightIndex = ribbonTab.Panels.IndexOf(lastPanelWithZeroHeight);
                                // Inserting at index + 1 places the panel right after the spacer;
                                // for a spacer at index 0 the panel becomes the second one on the
                                // tab.
                                ribbonTab.Panels.Insert(lastPanelWithZeroHeightIndex + 1, ribbonPanel);
                                Log.Info($"TimerOnElapsed: panel inserted after spacer at index {lastPanelWithZeroHeightIndex + 1}");
                            }
                            else
                            {
                                ribbonTab.Panels.Add(ribbonPanel);
                                Log.Info("TimerOnElapsed: spacer not found, panel added to end");
                            }
                        }
                        else
                        {
                            // Default placement: last panel on the Modify tab.
                            ribbonTab.Panels.Add(ribbonPanel);
                            Log.Info("TimerOnElapsed: panel added to end of tab");
                        }
                    }

                    if (!tabFoundAndProcessed)
                    {
                        Log.Debug("TimerOnElapsed: no visible Modify tab found this iteration");
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("TimerOnElapsed: exception", exception);
                }
            });
        }

        /// <summary>
        /// Runs the action on the UI dispatcher: inline when already on that thread, otherwise
        /// queued asynchronously with BeginInvoke at Normal priority, so the caller does not wait.
        /// If the dispatcher is null or shutting down, nothing runs and only an error is logged.
        /// </summary>
        private static void Invoke(Action action)
        {
            try
            {
                // Queueing work on a dispatcher that is shutting down would never run, so this
                // returns early.
                if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    Log.Error($"Invoke: dispatcher is unavailable. Null={Dispatcher == null}, ShutdownStarted={Dispatcher?.HasShutdownStarted}, ShutdownFinished={Dispatcher?.HasShutdownFinished}");
                    return;
                }

                // CheckAccess avoids queueing when the caller is already on the UI thread, such as
                // a direct call from a UI event.
                if (Dispatcher.CheckAccess()) action();
                else Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
            }
            catch (Exception exception)
            {
                Log.Error("Invoke: exception", exception);
            }
        }

        /// <summary>
        /// Removes every panel whose source Id is "ModPlus_Modify" from every tab, not only Modify,
        /// so a panel left on any tab is cleared. A null ribbon throws inside the try and is only
        /// logged.
        /// </summary>
        private static void RemovePanel()
        {
            try
            {
                var ribbonControl = ComponentManager.Ribbon;
                foreach (RibbonTab ribbonTab in ribbonControl.Tabs)
                {
                    // Iterating a ToList copy lets panels be removed from the live collection
                    // without breaking the enumeration.
                    foreach (var ribbonPanel in ribbonTab.Panels.ToList())
                    {
                        if (ribbonPanel.Source.Id == "ModPlus_Modify")
                        {
                            ribbonTab.Panels.Remove(ribbonPanel);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("RemovePanel: exception", exception);
            }
        }

        /// <summary>
        /// Shared template for the single-command buttons: large, vertical, with text and both icon
        /// sizes. The tooltip title is "ModPlus: " plus the display name, and the content comes
        /// from GetTooltipContent, so selection commands carry the extra note. Callers set Id and
        /// CommandHandler afterwards.
        /// </summary>
        private static RibbonButton GetButtonBase(Enums.BuiltInCommand builtInCommand)
        {
            return new RibbonButton
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true,
                Text = RibbonBuilder.ConvertLName(GetDisplayName(builtInCommand)),
                ToolTip = new RibbonToolTip
                {
                    Title = $"ModPlus: {GetDisplayName(builtInCommand)}", 
                    Content = GetTooltipContent(builtInCommand),
                    IsHelpEnabled = false
                },
                Image = GetSmallIcon(builtInCommand),
                LargeImage = GetLargeIcon(builtInCommand)
            };
        }

        /// <summary>
        /// Each AddButton method combines the template with a unique MODPLUS_ Id and a fresh
        /// handler from GetCommandHandler for the same command; keep the enum value passed to both
        /// calls identical so the icon, text and behaviour agree.
        /// </summary>
        private static RibbonButton AddButton_OpenView()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.OpenView);
            ribbonButton.Id = "MODPLUS_VIEWPORT_OPENVIEW";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.OpenView);
            return ribbonButton;
        }

        /// <summary>
        /// Same pattern as the other AddButton methods, for the group-member selection command.
        /// </summary>
        private static RibbonButton AddButton_SelectElementsInGroup()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectElementsInGroup);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENTS_IN_GROUP";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectElementsInGroup);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectElementsInAssembly()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectElementsInAssembly);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENTS_IN_ASSEMBLY";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectElementsInAssembly);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectParentGroups()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectParentGroups);
            ribbonButton.Id = "MODPLUS_SELECT_PARENT_GROUPS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectParentGroups);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectParentAssemblies()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectParentAssemblies);
            ribbonButton.Id = "MODPLUS_SELECT_PARENT_ASSEMBLIES";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectParentAssemblies);
            return ribbonButton;
        }

        /// <summary>
        /// Button for adding nested shared family instances to the selected assemblies; it is
        /// matched whenever an assembly instance is selected.
        /// </summary>
        private static RibbonButton AddButton_AddSharedNestedToAssembly()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.AddSharedNestedToAssembly);
            ribbonButton.Id = "MODPLUS_ADD_SHARED_NESTED_TO_ASSEMBLY";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.AddSharedNestedToAssembly);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectElementsInBeamSystem()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectElementsInBeamSystem);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENTS_IN_BEAM_SYSTEM";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectElementsInBeamSystem);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectElementsInTruss()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectElementsInTruss);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENTS_IN_TRUSS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectElementsInTruss);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectFamilyComponents()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectFamilyComponents);
            ribbonButton.Id = "MODPLUS_SELECT_FAMILY_COMPONENTS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectFamilyComponents);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectParentFamily()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectParentFamily);
            ribbonButton.Id = "MODPLUS_SELECT_PARENT_FAMILY";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectParentFamily);
            return ribbonButton;
        }

        private static RibbonButton AddButton_WorkPlaneByHostPlane()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.WorkPlaneByHostPlane);
            ribbonButton.Id = "MODPLUS_WORK_PLANE_BY_HOST_PLANE";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.WorkPlaneByHostPlane);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectRebarsInSystem()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectRebarsInSystem);
            ribbonButton.Id = "MODPLUS_SELECT_REBARS_IN_SYSTEM";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectRebarsInSystem);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectRebarsInHost()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectRebarsInHost);
            ribbonButton.Id = "MODPLUS_SELECT_REBARS_IN_HOST";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectRebarsInHost);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectReinforcementSystem()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectReinforcementSystem);
            ribbonButton.Id = "MODPLUS_SELECT_REINFORCEMENT_SYSTEM";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectReinforcementSystem);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectHost()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectHost);
            ribbonButton.Id = "MODPLUS_SELECT_HOST";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectHost);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectDimensionReferencedElements()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectDimensionReferencedElements);
            ribbonButton.Id = "MODPLUS_SELECT_DIMENSION_REFERENCED_ELEMENTS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectDimensionReferencedElements);
            return ribbonButton;
        }

        /// <summary>
        /// Open-folder button; it is only created for a single selected element, because FillRules
        /// checks this command in its single-element block.
        /// </summary>
        private static RibbonButton AddButton_OpenLinkFolder()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.OpenLinkFolder);
            ribbonButton.Id = "MODPLUS_OPEN_LINK_FOLDER";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.OpenLinkFolder);
            return ribbonButton;
        }

        private static RibbonButton AddButton_ReloadLink()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.ReloadLink);
            ribbonButton.Id = "MODPLUS_RELOAD_LINK";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.ReloadLink);
            return ribbonButton;
        }

        private static RibbonButton AddButton_UnloadLink()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.UnloadLink);
            ribbonButton.Id = "MODPLUS_UNLOAD_LINK";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.UnloadLink);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SubCategoryVisibility()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SubCategoryVisibility);
            ribbonButton.Id = "MODPLUS_SUBCATEGORY_VISIBILITY";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SubCategoryVisibility);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectElementsByLevel()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectByLevel);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENTS_BY_LEVEL";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectByLevel);
            return ribbonButton;
        }

        private static RibbonButton AddButton_FindInserts()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.FindInserts);
            ribbonButton.Id = "MODPLUS_FIND_INSERTS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.FindInserts);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectSpatialBoundaries()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectSpatialBoundaries);
            ribbonButton.Id = "MODPLUS_SELECT_SPATIAL_BOUNDARIES";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectSpatialBoundaries);
            return ribbonButton;
        }

        /// <summary>
        /// Builds the split button for plan creation. The parent carries the command's own name,
        /// icons and description; its four sub-buttons each create one kind of plan. As
        /// CreateViewPlan is not in IsSelectionCommand, using GetDisplayDescription here gives the
        /// same tooltip text GetTooltipContent would.
        /// </summary>
        private static RibbonButton AddButton_CreateViewPlan()
        {
            // IsSynchronizedWithCurrentItem is false so the parent keeps its own text and image
            // instead of showing the last used sub-button.
            var ribbonButton = new RibbonSplitButton
            {
                Id = "MODPLUS_CREATE_VIEWPLAN",
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true,
                Text = RibbonBuilder.ConvertLName(GetDisplayName(Enums.BuiltInCommand.CreateViewPlan)),
                ToolTip = new RibbonToolTip
                {
                    Title = $"ModPlus: {GetDisplayName(Enums.BuiltInCommand.CreateViewPlan)}", 
                    Content = GetDisplayDescription(Enums.BuiltInCommand.CreateViewPlan),
                    IsHelpEnabled = false
                },
                ListImageSize = RibbonImageSize.Large, 
                ListStyle = RibbonSplitButtonListStyle.List, 
                IsSynchronizedWithCurrentItem = false,
                Image = GetSmallIcon(Enums.BuiltInCommand.CreateViewPlan),
                LargeImage = GetLargeIcon(Enums.BuiltInCommand.CreateViewPlan)
            };
            // Each sub-button starts empty; its text and images are copied from the matching
            // built-in button on the View tab.
            var floorPlan = new RibbonButton
            {
                Id = "MODPLUS_CREATE_FLOORPLAN",
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true
            };

            // Floor plan
            floorPlan.CopyPropertiesFromRibbonButton("ID_VIEW_NEW_PLAN");
            // floorPlan.Text is read after the copy, so the handler receives the built-in button's
            // caption; if the source button was not found, it receives the unset Text value
            // instead.
            floorPlan.CommandHandler = GetCreateViewPlanCommandHandler(ViewFamily.FloorPlan, floorPlan.Text);
            ribbonButton.Items.Add(floorPlan);
            // Ceiling plan
            var ceilingPlan = new RibbonButton
            {
                Id = "MODPLUS_CREATE_CEILINGPLAN",
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true
            };
            // Ceiling plan sub-button, copied from the built-in "ID_VIEW_NEW_RCP" button and bound
            // to ViewFamily.CeilingPlan.
            ceilingPlan.CopyPropertiesFromRibbonButton("ID_VIEW_NEW_RCP");
            ceilingPlan.CommandHandler = GetCreateViewPlanCommandHandler(ViewFamily.CeilingPlan, ceilingPlan.Text);
            ribbonButton.Items.Add(ceilingPlan);
            // Structural
            var structuralPlan = new RibbonButton
            {
                Id = "MODPLUS_CREATE_STRUCTURALPLAN",
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true
            };
            // Structural plan sub-button, bound to ViewFamily.StructuralPlan.
            structuralPlan.CopyPropertiesFromRibbonButton("ID_VIEW_NEW_STRUCTURAL_PLAN");
            structuralPlan.CommandHandler = GetCreateViewPlanCommandHandler(ViewFamily.StructuralPlan, structuralPlan.Text);
            ribbonButton.Items.Add(structuralPlan);
            // Area plan
            var areaPlan = new RibbonButton
            {
                Id = "MODPLUS_CREATE_AREAPLAN",
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Large,
                ShowImage = true,
                ShowText = true
            };
            // Area plan sub-button; its handler asks for an area scheme instead of a view family
            // type.
            areaPlan.CopyPropertiesFromRibbonButton("ID_VIEW_NEW_AREASCHEME");
            areaPlan.CommandHandler = GetCreateViewPlanCommandHandler(ViewFamily.AreaPlan, areaPlan.Text);
            ribbonButton.Items.Add(areaPlan);
            
            return ribbonButton;
        }

        private static RibbonButton AddButton_SetVolumeOfInterest()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SetVolumeOfInterest);
            ribbonButton.Id = "MODPLUS_SET_VOLUME_OF_INTEREST";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SetVolumeOfInterest);
            return ribbonButton;
        }

        private static RibbonButton AddButton_SelectElementAnnotations()
        {
            var ribbonButton = GetButtonBase(Enums.BuiltInCommand.SelectElementAnnotations);
            ribbonButton.Id = "MODPLUS_SELECT_ELEMENT_ANNOTATIONS";
            ribbonButton.CommandHandler = GetCommandHandler(Enums.BuiltInCommand.SelectElementAnnotations);
            return ribbonButton;
        }

        /// <summary>
        /// Get display name of selection rule
        /// </summary>
        /// <param name="builtInCommand">Builtin command</param>
        /// <returns>Display name</returns>
        public static string GetDisplayName(Enums.BuiltInCommand builtInCommand)
        {
            // Maps each command to a localised caption from the RevitDlls resource set; an unknown
            // value throws. SelectElementsInGroup, SelectElementsInAssembly,
            // SelectElementsInBeamSystem, SelectElementsInTruss, SelectDimensionReferencedElements
            // and SelectByLevel all read key h104, so their buttons share a caption and differ by
            // icon and description.
            return builtInCommand switch
            {
                Enums.BuiltInCommand.OpenView => Language.GetItem("RevitDlls", "h102"), // Открыть вид
                Enums.BuiltInCommand.SelectElementsInGroup => Language.GetItem("RevitDlls", "h104"), // Выбрать элементы в группе
                Enums.BuiltInCommand.SelectElementsInAssembly => Language.GetItem("RevitDlls", "h104"), // Выбрать элементы в группе
                Enums.BuiltInCommand.SelectParentGroups => Language.GetItem("RevitDlls", "h131"), // Выбрать группу владельца
                Enums.BuiltInCommand.SelectParentAssemblies => Language.GetItem("RevitDlls", "h132"), // Выбрать сборку владельца
                Enums.BuiltInCommand.SelectElementsInBeamSystem => Language.GetItem("RevitDlls", "h104"), // Выбрать элементы в группе
                Enums.BuiltInCommand.SelectElementsInTruss => Language.GetItem("RevitDlls", "h104"), // Выбрать элементы в группе
                Enums.BuiltInCommand.SelectDimensionReferencedElements => Language.GetItem("RevitDlls", "h104"),
                Enums.BuiltInCommand.SelectByLevel => Language.GetItem("RevitDlls", "h104"),
                Enums.BuiltInCommand.SelectFamilyComponents => Language.GetItem("RevitDlls", "h108"), // Выбрать компоненты семейства
                Enums.BuiltInCommand.SelectParentFamily => Language.GetItem("RevitDlls", "h141"), // Выбрать семейство хоста
                Enums.BuiltInCommand.WorkPlaneByHostPlane => Language.GetItem("RevitDlls", "h110"), // Рабочая плоскость по грани хоста
                Enums.BuiltInCommand.SelectRebarsInSystem => Language.GetItem("RevitDlls", "h116"), // Выбрать стержни в системе
                Enums.BuiltInCommand.SelectRebarsInHost => Language.GetItem("RevitDlls", "h116"), // Выбрать стержни в системе
                Enums.BuiltInCommand.SelectHost => Language.GetItem("RevitDlls", "h119"), // Выбрать хоста
                Enums.BuiltInCommand.OpenLinkFolder => Language.GetItem("RevitDlls", "h160"), // Открыть папку
                Enums.BuiltInCommand.ReloadLink => Language.GetItem("RevitDlls", "h127"), // Перезагрузить связь
                Enums.BuiltInCommand.UnloadLink => Language.GetItem("RevitDlls", "h157"), // Выгрузить связь
                Enums.BuiltInCommand.SubCategoryVisibility => Language.GetItem("RevitDlls", "h150"), // Видимость подкатегорий
                Enums.BuiltInCommand.FindInserts => Language.GetItem("RevitDlls", "h155"), // Найти вставки
                Enums.BuiltInCommand.SelectSpatialBoundaries => Language.GetItem("RevitDlls", "h162"), // Выбрать ограничивающие элементы
                Enums.BuiltInCommand.CreateViewPlan => Language.GetItem("RevitDlls", "h152"), // Создать план для уровня
                Enums.BuiltInCommand.SelectReinforcementSystem => Language.GetItem("RevitDlls", "h190"), // Перейти к РС
                Enums.BuiltInCommand.SetVolumeOfInterest => Language.GetItem("RevitDlls", "h197"), // Установить VOI
                Enums.BuiltInCommand.SelectElementAnnotations => Language.GetItem("RevitDlls", "h221"), // Выбрать аннотации элемента
                Enums.BuiltInCommand.AddSharedNestedToAssembly => Language.GetItem("RevitDlls", "h243"), // Добавить вложенные в сборку
                _ => throw new ArgumentOutOfRangeException(nameof(builtInCommand), builtInCommand, null),
            };
        }

        /// <summary>
        /// Get display description of selection rule
        /// </summary>
        /// <param name="builtInCommand">Builtin command</param>
        /// <returns>Display description</returns>
        public static string GetDisplayDescription(Enums.BuiltInCommand builtInCommand)
        {
            // Each command maps to its own description key; this text becomes tooltip content via
            // GetTooltipContent or directly on the plan split button, and an unknown value throws.
            return builtInCommand switch
            {
                Enums.BuiltInCommand.OpenView => Language.GetItem("RevitDlls", "h103"), // Открывает вид для выбранного элемента
                Enums.BuiltInCommand.SelectElementsInGroup => Language.GetItem("RevitDlls", "h105"), // Выбирает все элементы в группе
                Enums.BuiltInCommand.SelectElementsInAssembly => Language.GetItem("RevitDlls", "h106"), // Выбирает все элементы в сборке
                Enums.BuiltInCommand.SelectParentGroups => Language.GetItem("RevitDlls", "h133"), // Выбрать группу владельца (может быть несколько)
                Enums.BuiltInCommand.SelectParentAssemblies => Language.GetItem("RevitDlls", "h134"), // Выбрать сборку владельца (может быть несколько)
                Enums.BuiltInCommand.SelectElementsInBeamSystem => Language.GetItem("RevitDlls", "h107"), // Выбирает все элементы в системе балок
                Enums.BuiltInCommand.SelectElementsInTruss => Language.GetItem("RevitDlls", "h159"), // Выбирает все элементы в ферме
                Enums.BuiltInCommand.SelectFamilyComponents => Language.GetItem("RevitDlls", "h109"), // Выбирает все компоненты семейства
                Enums.BuiltInCommand.SelectParentFamily => Language.GetItem("RevitDlls", "h142"), // Выбрать семейство хоста
                Enums.BuiltInCommand.WorkPlaneByHostPlane => Language.GetItem("RevitDlls", "h111"), // Рабочая плоскость параллельно выбранной грани в 3D
                Enums.BuiltInCommand.SelectRebarsInSystem => Language.GetItem("RevitDlls", "h117"), // Выбрал все стержни с общим заданием на 3д площадка
                Enums.BuiltInCommand.SelectRebarsInHost => Language.GetItem("RevitDlls", "h130"), // Выбирает все элементы армирования для выбранного
                Enums.BuiltInCommand.SelectHost => Language.GetItem("RevitDlls", "h120"), // Выбирает хоста для выбранного элемента
                Enums.BuiltInCommand.SelectDimensionReferencedElements => Language.GetItem("RevitDlls", "h125"), // Выбирает элементы, размеры которых выбраны
                Enums.BuiltInCommand.OpenLinkFolder => Language.GetItem("RevitDlls", "h161"), // Открывает папку с указанным файлом связи
                Enums.BuiltInCommand.ReloadLink => Language.GetItem("RevitDlls", "h128"), // Перезагружает выбранную связь
                Enums.BuiltInCommand.UnloadLink => Language.GetItem("RevitDlls", "h158"), // Выгружает выбранную связь
                Enums.BuiltInCommand.SubCategoryVisibility => Language.GetItem("RevitDlls", "h151"), // Изменение видимости подкатегорий в активном виде
                Enums.BuiltInCommand.SelectByLevel => Language.GetItem("RevitDlls", "h154"),
                Enums.BuiltInCommand.FindInserts => Language.GetItem("RevitDlls", "h156"), // Выбрать все элементы, вставленные в хост (включая связанные)
                Enums.BuiltInCommand.SelectSpatialBoundaries => Language.GetItem("RevitDlls", "h163"), // Выбрать все элементы, ограничивающие помещения, зоны и области
                Enums.BuiltInCommand.CreateViewPlan => Language.GetItem("RevitDlls", "h153"), // Создать план для выбранного уровня
                Enums.BuiltInCommand.SelectReinforcementSystem => Language.GetItem("RevitDlls", "h191"), // Выбрать исходную РС для стержня в РС
                Enums.BuiltInCommand.SetVolumeOfInterest => Language.GetItem("RevitDlls", "h198"), // Установить Volume Of Interest в активном 3D-виде
                Enums.BuiltInCommand.SelectElementAnnotations => Language.GetItem("RevitDlls", "h222"), // Выбрать аннотации элемента в активном виде
                Enums.BuiltInCommand.AddSharedNestedToAssembly => Language.GetItem("RevitDlls", "h244"), // Добавить вложенные семейства в основную сборку
                _ => throw new ArgumentOutOfRangeException(nameof(builtInCommand), builtInCommand, null),
            };
        }

        /// <summary>
        /// Selection commands get the text from key h223 appended after a blank line; if that text
        /// is empty or whitespace, only the description is returned.
        /// </summary>
        private static string GetTooltipContent(Enums.BuiltInCommand builtInCommand)
        {
            var description = GetDisplayDescription(builtInCommand);
            if (!IsSelectionCommand(builtInCommand))
                return description;

            // Read on every call, so the current language setting is used each time a button is
            // built.
            var shiftNote = Language.GetItem("RevitDlls", "h223");
            return string.IsNullOrWhiteSpace(shiftNote)
                ? description
                : $"{description}{System.Environment.NewLine}{System.Environment.NewLine}{shiftNote}";
        }

        /// <summary>
        /// Lists exactly the commands whose handlers end in SetSelection, the path where holding
        /// Ctrl adds to the current selection instead of replacing it; all other commands return
        /// false.
        /// </summary>
        private static bool IsSelectionCommand(Enums.BuiltInCommand builtInCommand)
        {
            return builtInCommand switch
            {
                Enums.BuiltInCommand.SelectElementsInGroup => true,
                Enums.BuiltInCommand.SelectElementsInAssembly => true,
                Enums.BuiltInCommand.SelectParentGroups => true,
                Enums.BuiltInCommand.SelectParentAssemblies => true,
                Enums.BuiltInCommand.SelectElementsInBeamSystem => true,
                Enums.BuiltInCommand.SelectElementsInTruss => true,
                Enums.BuiltInCommand.SelectFamilyComponents => true,
                Enums.BuiltInCommand.SelectParentFamily => true,
                Enums.BuiltInCommand.SelectRebarsInSystem => true,
                Enums.BuiltInCommand.SelectRebarsInHost => true,
                Enums.BuiltInCommand.SelectHost => true,
                Enums.BuiltInCommand.SelectDimensionReferencedElements => true,
                Enums.BuiltInCommand.SelectByLevel => true,
                Enums.BuiltInCommand.FindInserts => true,
                Enums.BuiltInCommand.SelectSpatialBoundaries => true,
                Enums.BuiltInCommand.SelectReinforcementSystem => true,
                Enums.BuiltInCommand.SelectElementAnnotations => true,
                _ => false
            };
        }

        /// <summary>
        /// Maps commands to icon base names; related commands share a name, so SelectParentGroups
        /// uses the group icon and SelectRebarsInHost and SelectReinforcementSystem use the
        /// rebars-in-system icon. An unknown value throws, which stops the button from being built.
        /// </summary>
        private static string GetIconName(Enums.BuiltInCommand builtInCommand)
        {
            return builtInCommand switch
            {
                Enums.BuiltInCommand.OpenView => "mprOpenView",
                Enums.BuiltInCommand.SelectElementsInGroup => "mprSelectElementsInGroup",
                Enums.BuiltInCommand.SelectParentGroups => "mprSelectElementsInGroup",
                Enums.BuiltInCommand.SelectElementsInAssembly => "mprSelectElementsInAssembly",
                Enums.BuiltInCommand.SelectParentAssemblies => "mprSelectElementsInAssembly",
                Enums.BuiltInCommand.AddSharedNestedToAssembly => "mprAddSharedNestedToAssembly",
                Enums.BuiltInCommand.SelectElementsInBeamSystem => "mprSelectElementsInBeamSystem",
                Enums.BuiltInCommand.SelectElementsInTruss => "mprSelectElementsInTruss",
                Enums.BuiltInCommand.SelectFamilyComponents => "mprSelectFamilyComponents",
                Enums.BuiltInCommand.SelectParentFamily => "mprSelectFamilyComponents",
                Enums.BuiltInCommand.WorkPlaneByHostPlane => "mprWorkPlaneByHostPlane",
                Enums.BuiltInCommand.SelectRebarsInSystem => "mprSelectRebarsInSystem",
                Enums.BuiltInCommand.SelectRebarsInHost => "mprSelectRebarsInSystem",
                Enums.BuiltInCommand.SelectReinforcementSystem => "mprSelectRebarsInSystem",
                Enums.BuiltInCommand.SelectHost => "mprSelectHost",
                Enums.BuiltInCommand.SelectDimensionReferencedElements => "mprSelectDimensionReferencedElements",
                Enums.BuiltInCommand.OpenLinkFolder => "mprOpenLinkFolder",
                Enums.BuiltInCommand.ReloadLink => "mprReloadLink",
                Enums.BuiltInCommand.UnloadLink => "mprUnloadLink",
                Enums.BuiltInCommand.SubCategoryVisibility => "mprSubCategoryVisibility",
                Enums.BuiltInCommand.SelectByLevel => "mprSelectElementsByLevel",
                Enums.BuiltInCommand.FindInserts => "mprFindInserts",
                Enums.BuiltInCommand.SelectSpatialBoundaries => "mprSelectSpatialBoundaries",
                Enums.BuiltInCommand.CreateViewPlan => "mprCreateViewPlan",
                Enums.BuiltInCommand.SetVolumeOfInterest => "mprSetVolumeOfInterest",
                Enums.BuiltInCommand.SelectElementAnnotations => "mprSelectElementAnnotations",
                _ => throw new ArgumentOutOfRangeException(nameof(builtInCommand), builtInCommand, null),
            };
        }

        /// <summary>
        /// Large icon
        /// </summary>
        /// <param name="builtInCommand">Builtin command</param>
        /// <returns></returns>
        public static BitmapImage GetLargeIcon(Enums.BuiltInCommand builtInCommand, bool isDarkTheme) => GetLargeIcon(GetIconName(builtInCommand), isDarkTheme);

        /// <summary>
        /// Large icon
        /// </summary>
        /// <param name="builtInCommand">Builtin command</param>
        /// <returns></returns>
        private static BitmapImage GetLargeIcon(Enums.BuiltInCommand builtInCommand) => GetLargeIcon(GetIconName(builtInCommand), IsDarkTheme());

        /// <summary>
        /// Large icons (32*32)
        /// </summary>
        private static BitmapImage GetLargeIcon(string name, bool isDarkTheme)
        {
            // Builds a WPF pack URI into the component resources; for example, OpenView in a dark
            // theme resolves to mprOpenView_32x32_dark.png, in a light theme to
            // mprOpenView_32x32.png.
            return new BitmapImage(new Uri(isDarkTheme ? GetIconBaseUri() + $"{name}_32x32_dark.png" : GetIconBaseUri() + $"{name}_32x32.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Small icons (16*16)
        /// </summary>
        private static BitmapImage GetSmallIcon(Enums.BuiltInCommand builtInCommand) => GetSmallIcon(GetIconName(builtInCommand));

        /// <summary>
        /// Small icons (16*16)
        /// </summary>
        private static BitmapImage GetSmallIcon(string name)
        {
            // Small icons always follow the current UI theme, as they have no overload with an
            // explicit theme flag.
            return new BitmapImage(new Uri(IsDarkTheme() ? GetIconBaseUri() + $"{name}_16x16_dark.png" : GetIconBaseUri() + $"{name}_16x16.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Base of every icon URI; the assembly name inside it must match the assembly that embeds
        /// the PNG resources, or every icon fails to load.
        /// </summary>
        private static string GetIconBaseUri()
        {
            return "pack://application:,,,/RenbeRia_2024;component/Resources/BuiltInCommands/";
        }

        /// <summary>
        /// Read every time an icon is built, so buttons created after a theme switch get the
        /// matching icons.
        /// </summary>
        private static bool IsDarkTheme()
        {
            return UIThemeManager.CurrentTheme == UITheme.Dark;
        }

        /// <summary>
        /// Rewrites the file in place, replacing every occurrence of "BuilIn" with "BuiltIn"; any
        /// read or write error is swallowed, leaving the file unchanged so the later move can still
        /// run.
        /// </summary>
        private static void FixTypo(string filePath)
        {
            try
            {
                var text = File.ReadAllText(filePath);
                // A plain text replacement, so element names and values inside the XML that
                // contain this sequence change too.
                var fixedText = text.Replace("BuilIn", "BuiltIn");
                File.WriteAllText(filePath, fixedText);
            }
            catch
            {
                // ignore
            }
        }

        // -------------------------------------------------------------------

        internal static HashSet<Enums.BuiltInCommand> GetMatchedCommands(Document doc, IList<ElementId> ids, Func<Enums.BuiltInCommand, bool> isOn)
        {
            // Uses its own RuleMatcher so callers can evaluate any id list and switch function
            // without disturbing the shared matcher behind the ribbon panel. An empty list skips
            // FillRules and yields an empty set; the result is a copy the caller may keep.
            var matcher = new RuleMatcher();
            if (ids.Count > 0)
                FillRules(matcher, isOn, doc, ids);
            return matcher.GetMatched();
        }

        /// <summary>
        /// Matches rules for current element ids.
        /// </summary>
        private static void FillRules(RuleMatcher matcher, Func<Enums.BuiltInCommand, bool> isOn, Document doc, IList<ElementId> ids)
        {
            // Runs the selected elements through every enabled rule and records matches in the
            // matcher. Rules checked for any element in the selection are handled in one loop over
            // the elements; rules that need exactly one element are checked afterwards. Reads the
            // active UI document and view, so it must run while a document is active.
            Element singleElement = null;
            var idsCount = ids.Count;

            // The active graphical view is used by the single-element rules for the 3D view, view
            // template and hideable-subcategory checks.
            var uiDoc = ModPlus.UiApplication.ActiveUIDocument;
            var view = uiDoc.ActiveGraphicalView;

            // Тяжелые проверки выполняются только для небольших выборок —
            // на больших выборках используются только проверки по категории.
            var doHeavyChecks = idsCount <= MaxSelectionCountForHeavyChecks;

            if (Log.IsEnabled && !doHeavyChecks)
                Log.Debug($"FillRules: indirect checks are used, selected count = {idsCount}");

            // Reset fills the pending set with every enabled multi-selection rule; the
            // single-element rules are not pending and are gated by isOn below instead.
            matcher.Reset(isOn);

            // Для прогонки проверок достаточно одного совпадающего элемента —
            // после выхода HasPending=false нужный набор правил уже сформирован.
            foreach (var element in ids.Select(doc.GetElement))
            {
                // Each rule needs only one matching element, and Match removes it from the pending
                // set; once nothing is pending the rest of the elements are skipped. For example,
                // a selection of one group and 500 walls can stop early once every enabled rule
                // has matched.
                if (!matcher.HasPending)
                    break;

                // Ids that no longer resolve to an element are skipped rather than failing the
                // loop.
                if (element == null)
                    continue;

                // The IsPending test comes first in every check, so type tests and API calls are
                // skipped for rules already matched or disabled.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectElementsInGroup) && element is Group)
                    matcher.Match(Enums.BuiltInCommand.SelectElementsInGroup);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectElementsInAssembly) && element is AssemblyInstance)
                    matcher.Match(Enums.BuiltInCommand.SelectElementsInAssembly);

                // The same assembly instance matches both this rule and SelectElementsInAssembly;
                // whether nested shared instances can be added is only worked out when the button
                // is clicked.
                if (matcher.IsPending(Enums.BuiltInCommand.AddSharedNestedToAssembly) && element is AssemblyInstance)
                    matcher.Match(Enums.BuiltInCommand.AddSharedNestedToAssembly);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectElementsInBeamSystem) && element is BeamSystem)
                    matcher.Match(Enums.BuiltInCommand.SelectElementsInBeamSystem);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectElementsInTruss) && element is Truss)
                    matcher.Match(Enums.BuiltInCommand.SelectElementsInTruss);

                // Either area or path reinforcement matches, as both expose their rebars in
                // system.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectRebarsInSystem) &&
                    (element is AreaReinforcement or PathReinforcement))
                    matcher.Match(Enums.BuiltInCommand.SelectRebarsInSystem);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectReinforcementSystem) && element is RebarInSystem)
                    matcher.Match(Enums.BuiltInCommand.SelectReinforcementSystem);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectDimensionReferencedElements) && element is Dimension)
                    matcher.Match(Enums.BuiltInCommand.SelectDimensionReferencedElements);

                if (matcher.IsPending(Enums.BuiltInCommand.CreateViewPlan) && element is Level)
                    matcher.Match(Enums.BuiltInCommand.CreateViewPlan);

                if (matcher.IsPending(Enums.BuiltInCommand.FindInserts) && element is HostObject)
                    matcher.Match(Enums.BuiltInCommand.FindInserts);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectSpatialBoundaries) && element is SpatialElement)
                    matcher.Match(Enums.BuiltInCommand.SelectSpatialBoundaries);

                // Only family instances with at least one sub-component match, so plain instances
                // do not produce the button.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectFamilyComponents) &&
                    element is FamilyInstance { } componentsOwner &&
                    componentsOwner.GetSubComponentIds().Any())
                    matcher.Match(Enums.BuiltInCommand.SelectFamilyComponents);

                // Matches nested instances, those with a non-null SuperComponent.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectParentFamily) &&
                    element is FamilyInstance familyInstance && familyInstance.SuperComponent != null)
                    matcher.Match(Enums.BuiltInCommand.SelectParentFamily);

                // Matches any element that is a member of a group, i.e. whose GroupId is neither
                // null nor InvalidElementId.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectParentGroups))
                {
                    var groupId = element.GroupId;
                    if (groupId != null && groupId != ElementId.InvalidElementId)
                        matcher.Match(Enums.BuiltInCommand.SelectParentGroups);
                }

                if (matcher.IsPending(Enums.BuiltInCommand.SelectParentAssemblies))
                {
                    var assemblyId = element.AssemblyInstanceId;
                    if (assemblyId != null && assemblyId != ElementId.InvalidElementId)
                        matcher.Match(Enums.BuiltInCommand.SelectParentAssemblies);
                }

                // Revit links, image instances and linked CAD imports qualify for reload; for
                // unload, linked CAD imports do not.
                if (matcher.IsPending(Enums.BuiltInCommand.ReloadLink) && Utils.IsReloadableLink(element))
                    matcher.Match(Enums.BuiltInCommand.ReloadLink);

                if (matcher.IsPending(Enums.BuiltInCommand.UnloadLink) && Utils.IsUnloadableLink(element))
                    matcher.Match(Enums.BuiltInCommand.UnloadLink);

                if (matcher.IsPending(Enums.BuiltInCommand.SelectHost) && Utils.WithHost(element))
                    matcher.Match(Enums.BuiltInCommand.SelectHost);

                // Viewports always match. For other elements, small selections use IsViewer, which
                // requires a dependent View to exist; large selections only test for the Viewers
                // category. For example, with 51 selected elements a viewer matches by category
                // alone.
                if (matcher.IsPending(Enums.BuiltInCommand.OpenView) &&
                    (element is Viewport || (doHeavyChecks ? Utils.IsViewer(element, out _) : element.Is(BuiltInCategory.OST_Viewers))))
                    matcher.Match(Enums.BuiltInCommand.OpenView);

                // Above the threshold every host object or family instance matches without
                // checking for reinforcement; the handler then finds no ids and leaves the
                // selection unchanged when there is none.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectRebarsInHost) &&
                    (element is HostObject or FamilyInstance) &&
                    (!doHeavyChecks || Utils.GetReinforcementIds(element).Any()))
                    matcher.Match(Enums.BuiltInCommand.SelectRebarsInHost);

                // Any element with a model category matches; whether it has annotations in the
                // view is only worked out by the click handler.
                if (matcher.IsPending(Enums.BuiltInCommand.SelectElementAnnotations) &&
                    element.Category is { CategoryType: CategoryType.Model })
                    matcher.Match(Enums.BuiltInCommand.SelectElementAnnotations);
            }

            // Проверки которые работают только с одним выбранным элементом
            if (idsCount == 1 && (singleElement = doc.GetElement(ids[0])) != null)
            {
                // Requires an active 3D view and a family instance hosted on a face, a reference
                // plane or a level, the same three cases the click handler handles.
                if (isOn(Enums.BuiltInCommand.WorkPlaneByHostPlane) &&
                    view is View3D &&
                    singleElement is FamilyInstance { HostFace: not null } or FamilyInstance { Host: ReferencePlane } or FamilyInstance { Host: Level })
                {
                    matcher.Match(Enums.BuiltInCommand.WorkPlaneByHostPlane);
                }

                // Offered only when the active view has no view template and the element's
                // category has at least one subcategory the view can hide; the handler lists
                // exactly those subcategories.
                if (isOn(Enums.BuiltInCommand.SubCategoryVisibility) && view.ViewTemplateId == ElementId.InvalidElementId &&
                    singleElement.Category is { } category &&
                    category.SubCategories.OfType<Category>().Any(c => view.CanCategoryBeHidden(c.Id)))
                {
                    matcher.Match(Enums.BuiltInCommand.SubCategoryVisibility);
                }

                if (isOn(Enums.BuiltInCommand.SelectByLevel) && singleElement is Level)
                    matcher.Match(Enums.BuiltInCommand.SelectByLevel);

                // Matches a loaded Revit link from a local path, an image with an absolute path,
                // or a linked CAD import; the handler repeats these checks on the first selected
                // element.
                if (isOn(Enums.BuiltInCommand.OpenLinkFolder))
                {
                    if (singleElement is RevitLinkInstance rli &&
                        uiDoc.Document.GetElement(rli.GetTypeId()) is RevitLinkType rlt &&
                        rlt.IsFromLocalPath())
                    {
                        matcher.Match(Enums.BuiltInCommand.OpenLinkFolder);
                    }
                    else if (singleElement is ImageInstance imageInstance &&
                             uiDoc.Document.GetElement(imageInstance.GetTypeId()) is ImageType { PathType: PathType.Absolute })
                    {
                        matcher.Match(Enums.BuiltInCommand.OpenLinkFolder);
                    }
                    else if (singleElement is ImportInstance { IsLinked: true })
                    {
                        matcher.Match(Enums.BuiltInCommand.OpenLinkFolder);
                    }
                }

                // Matches a single element of the Volume of Interest category, i.e. a scope box.
                if (isOn(Enums.BuiltInCommand.SetVolumeOfInterest) && singleElement.Is(BuiltInCategory.OST_VolumeOfInterest))
                    matcher.Match(Enums.BuiltInCommand.SetVolumeOfInterest);
            }

            // The matched set is only formatted when logging is active.
            if (Log.IsEnabled)
                Log.Debug($"FillRules: matched rules = [{matcher.GetMatchedRulesString()}]");
        }

        /// <summary>
        /// Copies caption and images from a built-in ribbon item found by Id on the "View" tab,
        /// searching nested items. If several View tabs hold it, the last one found wins; if none
        /// does, the button keeps its values.
        /// </summary>
        internal static void CopyPropertiesFromRibbonButton(this RibbonButton button, string sourceButtonId)
        {
            foreach (var tab in ComponentManager.Ribbon.Tabs)
            {
                // Only the View tab is searched.
                if (tab.Id != "View") continue;
                var sourceButton = tab.FindItem(sourceButtonId, true);
                if (sourceButton == null) continue;
                button.Text = sourceButton.Text;
                button.Image = sourceButton.Image;
                button.LargeImage = sourceButton.LargeImage;
            }
        }

        // ---------------------------------------------------------------

        private abstract class ExtCommand : ICommand
        {
            public event EventHandler CanExecuteChanged;
            /// <summary>
            /// Captured from the keyboard at the moment the button is clicked, then read by
            /// SetSelection in the handler.
            /// </summary>
            protected bool AddToSelection { get; private set; }

            /// <summary>
            /// Buttons are never disabled; each handler checks the document and selection itself
            /// and returns without action when nothing applies.
            /// </summary>
            public bool CanExecute(object parameter) => true;

            public abstract void Execute();

            /// <summary>
            /// Called by the ribbon on click; the parameter is ignored.
            /// </summary>
            public void Execute(object parameter)
            {
                // Ctrl is read before the handler runs, so holding Ctrl during the click decides
                // whether SetSelection extends or replaces the selection.
                AddToSelection = BuiltInCommandsService.IsCtrlPressed();

                // The derived Execute runs through SafeExecute.Execute rather than being called
                // directly.
                SafeExecute.Execute(Execute);
            }
            
            /// <summary>
            /// Resolves the current selection ids to elements and drops ids that no longer resolve,
            /// so handlers never see null elements.
            /// </summary>
            protected static List<Element> GetSelectedElements(UIDocument uiDoc)
            {
                var doc = uiDoc.Document;
                var list = new List<Element>();
                foreach (var id in uiDoc.Selection.GetElementIds())
                {
                    var el = doc.GetElement(id);
                    if (el != null)
                        list.Add(el);
                }

                return list;
            }

            /// <summary>
            /// Replaces the selection with ids, or with Ctrl held sets it to the union of the
            /// current selection and ids. For example, current {1, 2} and new {2, 3} give {1, 2, 3}
            /// with Ctrl and {2, 3} without.
            /// </summary>
            protected void SetSelection(UIDocument uiDoc, ICollection<ElementId> ids)
            {
                // A HashSet removes ids present in both the old and new selection before
                // SetElementIds is called.
                if (AddToSelection)
                {
                    var idSet = new HashSet<ElementId>(uiDoc.Selection.GetElementIds());
                    idSet.AddRange(ids);
                    uiDoc.Selection.SetElementIds(idSet);
                }
                else
                {
                    uiDoc.Selection.SetElementIds(ids);   
                }
            }
        }
        // ------------------------------------------------------------------

        private class OpenViewCommandHandler : ExtCommand
        {
            /// <summary>
            /// Collects views from viewports, from selected views and from viewer elements, then
            /// opens them. A HashSet keeps each view once even if both its viewport and its viewer
            /// are selected.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var views = new HashSet<View>();
                foreach (var element in GetSelectedElements(uiDoc))
                {
                    if (element is Viewport viewport
                        && uiDoc.Document.GetElement(viewport.ViewId) is View elementView)
                    {
                        views.Add(elementView);
                    }
                    else if (element is View selectedElementView)
                    {
                        views.Add(selectedElementView);
                    }
                    else if (Utils.IsViewer(element, out var view))
                    {
                        views.Add(view);
                    }
                }

                if (views.Any())
                {
                    // The selection is cleared before switching views.
                    uiDoc.Selection.SetElementIds(new List<ElementId>());
                    // Views are activated one after another, so each opens and the last one in the
                    // set stays active.
                    foreach (var view in views)
                    {
                        uiDoc.ActiveView = view;
                    }
                }
            }
        }

        private class SelectElementsInGroupCommandHandler : ExtCommand
        {
            /// <summary>
            /// Collects all members of the selected groups, with nested groups and assemblies
            /// expanded into their own members by Utils.GetMemberIds, and selects them.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                // IdHolder drops null and invalid ids and duplicates, so members shared by several
                // selected groups appear once.
                var idHolder = new IdHolder();
                foreach (var group in GetSelectedElements(uiDoc).OfType<Group>())
                    idHolder.AddRange(Utils.GetMemberIds(group));
                // If no ids were found the selection is left as it was.
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectElementsInAssemblyCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                foreach (var assemblyInstance in GetSelectedElements(uiDoc).OfType<AssemblyInstance>())
                    idHolder.AddRange(Utils.GetMemberIds(assemblyInstance));
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectParentGroupsCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Every selected element contributes its GroupId; elements outside any group give
                // InvalidElementId, which IdHolder drops.
                foreach (var groupId in GetSelectedElements(uiDoc).Select(e => e.GroupId))
                    idHolder.Add(groupId);
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectParentAssembliesCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Same as parent groups, using AssemblyInstanceId; elements outside an assembly
                // contribute nothing.
                foreach (var assemblyId in GetSelectedElements(uiDoc).Select(e => e.AssemblyInstanceId))
                    idHolder.Add(assemblyId);
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectElementsInBeamSystemCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Beam system members are its beam ids, expanded through the same container logic
                // as groups.
                foreach (var bSystem in GetSelectedElements(uiDoc).OfType<BeamSystem>())
                    idHolder.AddRange(Utils.GetMemberIds(bSystem));
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectElementsInTrussCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Truss members are returned directly, without container expansion.
                foreach (var truss in GetSelectedElements(uiDoc).OfType<Truss>())
                    idHolder.AddRange(Utils.GetMemberIds(truss));
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectFamilyComponentsCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Utils.GetComponents walks sub-components recursively, so components nested at
                // any depth are selected.
                foreach (var familyInstance in GetSelectedElements(uiDoc).OfType<FamilyInstance>())
                    idHolder.AddRange(Utils.GetComponents(familyInstance));
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectParentFamilyCommandHandler : ExtCommand
        {
            /// <summary>
            /// Selects the direct parent (SuperComponent) of each selected nested instance;
            /// instances without a parent are skipped.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                foreach (var familyInstance in GetSelectedElements(uiDoc).OfType<FamilyInstance>())
                {
                    var superComponent = familyInstance.SuperComponent;
                    if (superComponent != null)
                        idHolder.Add(superComponent.Id);
                }

                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class WorkPlaneByHostPlaneCommandHandler : ExtCommand
        {
            /// <summary>
            /// Sets the active 3D view's work plane from the host of the first suitable selected
            /// family instance and shows it. Checks of the view and instance happen before the
            /// event is raised; the transaction itself runs later inside ModPlus.RevitEvent.Run.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                // Requires an active graphical view that is a View3D; otherwise nothing happens.
                if (uiDoc?.ActiveGraphicalView is not View3D view) return;
                
                // The first family instance with a host face, a reference-plane host or a level
                // host is taken; any others are ignored.
                var familyInstance = GetSelectedElements(uiDoc).OfType<FamilyInstance>()
                    .FirstOrDefault(f => f.HostFace != null || f.Host is ReferencePlane || f.Host is Level);
                if (familyInstance == null) return;

                ModPlus.RevitEvent.Run(() =>
                    SafeExecute.Execute(() =>
                    {
                        // Host face takes priority over reference plane, which takes priority over
                        // level; an instance with a host face uses it even if its host is also a
                        // reference plane.
                        if (familyInstance.HostFace != null)
                        {
                            using (var t= new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h110")))
                            {
                                t.Start();
                                view.SketchPlane = SketchPlane.Create(uiDoc.Document, familyInstance.HostFace);
                                view.ShowActiveWorkPlane();
                                t.Commit();
                            }
                        }
                        else if (familyInstance.Host is ReferencePlane referencePlane)
                        {
                            using (var t = new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h110")))
                            {
                                t.Start();
                                view.SketchPlane = SketchPlane.Create(uiDoc.Document, referencePlane.GetPlane());
                                view.ShowActiveWorkPlane();
                                t.Commit();
                            }
                        }
                        else if (familyInstance.Host is Level level)
                        {
                            using (var t = new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h110")))
                            {
                                t.Start();
                                view.SketchPlane = SketchPlane.Create(uiDoc.Document, level.GetPlaneReference());
                                view.ShowActiveWorkPlane();
                                t.Commit();
                            }
                        }
                    }));
            }
        }

        private class SelectRebarsInSystemCommandHandler : ExtCommand
        {
            /// <summary>
            /// Collects the rebars in system of each selected area or path reinforcement.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                foreach (var element in GetSelectedElements(uiDoc))
                {
                    if (element is AreaReinforcement areaReinforcement)
                        idHolder.AddRange(areaReinforcement.GetRebarInSystemIds());
                    if (element is PathReinforcement pathReinforcement)
                        idHolder.AddRange(pathReinforcement.GetRebarInSystemIds());
                }

                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectRebarsInHostCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Host objects and family instances both qualify; Utils.GetReinforcementIds yields
                // nothing for elements that cannot host rebar.
                foreach (var element in GetSelectedElements(uiDoc).Where(e => e is HostObject or FamilyInstance))
                    idHolder.AddRange(Utils.GetReinforcementIds(element));
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectReinforcementSystemCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                // Moves from each selected rebar in system to its owning area or path
                // reinforcement.
                foreach (var rebarInSystem in GetSelectedElements(uiDoc).OfType<RebarInSystem>())
                    idHolder.Add(rebarInSystem.SystemId);
                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectHostCommandHandler : ExtCommand
        {
            /// <summary>
            /// Selects the host of each selected element as Utils.GetHostId resolves it; for a
            /// rebar in system that is its area or path reinforcement. Elements without a host give
            /// InvalidElementId, which IdHolder drops.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                foreach (var element in GetSelectedElements(uiDoc))
                {
                    var hostId = Utils.GetHostId(element);
                    if (hostId != null)
                        idHolder.Add(hostId);
                }

                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class SelectDimensionReferencedElementsCommandHandler : ExtCommand
        {
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var idHolder = new IdHolder();
                foreach (var dimension in GetSelectedElements(uiDoc).OfType<Dimension>())
                {
                    // Each reference a dimension measures adds its element id; IdHolder drops
                    // invalid ones.
                    idHolder.AddRange(dimension.References.OfType<Reference>().Select(r => r.ElementId));
                }

                if (idHolder.Any()) SetSelection(uiDoc, idHolder.GetIds());
            }
        }

        private class OpenLinkFolderCommandHandler : ExtCommand
        {
            /// <summary>
            /// Opens Explorer on the file behind the first selected element only, whatever the rest
            /// of the selection is.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var element = GetSelectedElements(uiDoc).FirstOrDefault();
                if (element == null) return;
                
                // For a Revit link the file must come from a local path, the link document must be
                // loaded and the file must exist on disk; otherwise the other branches are tried
                // and, failing those, nothing happens.
                if (element is RevitLinkInstance rli &&
                    uiDoc.Document.GetElement(rli.GetTypeId()) is RevitLinkType rlt &&
                    rlt.IsFromLocalPath() &&
                    rli.GetLinkDocument() is { } linkDoc &&
                    File.Exists(linkDoc.PathName))
                {
                    FileSystemHelper.OpenExplorerAndSelectFile(linkDoc.PathName);
                }
                else if (element is ImageInstance imageInstance &&
                         uiDoc.Document.GetElement(imageInstance.GetTypeId()) is ImageType { PathType: PathType.Absolute } imageType)
                {
                    FileSystemHelper.OpenExplorerAndSelectFile(imageType.Path);
                }
                else if (element is ImportInstance { IsLinked: true } cadLinkInstance &&
                         uiDoc.Document.GetElement(element.GetTypeId()) is CADLinkType cadLinkType)
                {
                    // The CAD link's external file reference is resolved to an absolute path and
                    // converted to the user-visible path form before Explorer is opened.
                    var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(cadLinkType.GetExternalFileReference().GetAbsolutePath());
                    FileSystemHelper.OpenExplorerAndSelectFile(path);
                }
            }
        }

        private class ReloadLinkCommandHandler : ExtCommand
        {
            /// <summary>
            /// Reloads the types of selected links. Image and CAD types are reloaded together
            /// inside one transaction through ModPlus.RevitEvent.Run, while Revit link types are
            /// reloaded one by one directly, each outside any transaction.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                // Instances are mapped to their type ids, invalid ids are dropped, and the types
                // are fetched; two instances of one type each add their type to the list.
                var elements = GetSelectedElements(uiDoc)
                    .Where(Utils.IsReloadableLink)
                    .Select(e => e.GetTypeId())
                    .Where(id => id != ElementId.InvalidElementId)
                    .Select(uiDoc.Document.GetElement)
                    .ToList();
                if (elements.Any())
                {
                    var revitLinkTypes = new List<RevitLinkType>();
                    var imageTypes = new List<ImageType>();
                    var cadLinkTypes = new List<CADLinkType>();
                    // The checks are independent ifs, and each element lands in at most one list
                    // as the three types are distinct.
                    foreach (var element in elements)
                    {
                        if (element is RevitLinkType revitLinkType)
                            revitLinkTypes.Add(revitLinkType);
                        if (element is ImageType imageType)
                            imageTypes.Add(imageType);
                        if (element is CADLinkType cadLinkType)
                            cadLinkTypes.Add(cadLinkType);
                    }

                    // The transaction is only raised when there is at least one image or CAD type
                    // to reload.
                    if (imageTypes.Any() || cadLinkTypes.Any())
                    {
                        ModPlus.RevitEvent.Run(() =>
                        {
                            using (var t = new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h127")))
                            {
                                t.Start();
                                foreach (var imageType in imageTypes)
                                {
                                    imageType.Reload();
                                }

                                foreach (var cadLinkType in cadLinkTypes)
                                {
                                    cadLinkType.Reload();
                                }

                                t.Commit();
                            }
                        });
                    }

                    // Each Revit link reload is separate, so a failure on one does not stop the
                    // next.
                    if (revitLinkTypes.Any())
                    {
                        foreach (var revitLinkType in revitLinkTypes)
                        {
                            // Only the InvalidOperationException whose message contains this exact
                            // text is turned into the user message err11; any other exception
                            // propagates out of Execute.
                            try
                            {
                                revitLinkType.Reload();
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException ioex) when (ioex.Message.Contains("The link \"this RevitLinkType\" is loaded into multiple documents and cannot be reloaded"))
                            {
                                // недопустимая операция: > 1 документ загружены RevitLinkType, не может быть перезагружен
                                ExceptionBox.ShowInExceptionBox(new UserException(Language.GetItem("RevitDlls", "err11"), true));
                            }
                        }
                    }
                }
            }
        }

        private class UnloadLinkCommandHandler : ExtCommand
        {
            /// <summary>
            /// Unloads the Revit link types behind the selected Revit link instances. Image
            /// instances pass the filter, but their ImageType is not a RevitLinkType, so selecting
            /// only images does nothing.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var elements = GetSelectedElements(uiDoc)
                    .Where(Utils.IsUnloadableLink)
                    .Select(e => e.GetTypeId())
                    .Where(id => id != ElementId.InvalidElementId)
                    .Select(uiDoc.Document.GetElement)
                    .ToList();
                if (elements.Any())
                {
                    var revitLinkTypes = new List<RevitLinkType>();
                    
                    foreach (var element in elements)
                    {
                        if (element is RevitLinkType revitLinkType)
                            revitLinkTypes.Add(revitLinkType);
                    }
                    
                    // Unload is called with null and outside any transaction, directly from the
                    // click handler.
                    if (revitLinkTypes.Any())
                    {
                        foreach (var revitLinkType in revitLinkTypes) 
                            revitLinkType.Unload(null);
                    }
                }
            }
        }

        private class SubCategoryVisibilityCommandHandler : ExtCommand
        {
            /// <summary>
            /// Lets the user toggle the hidden state of the first selected element's subcategories
            /// in the active view. Only subcategories the view can hide are offered, sorted by name
            /// with the ordinal comparer; changes apply only if the dialog returns true and at
            /// least one value changed.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var element = GetSelectedElements(uiDoc).FirstOrDefault();
                if (element == null) return;
                // Elements without a category, or whose category has no subcategories, do nothing.
                if (element.Category is { } category && !category.SubCategories.IsEmpty)
                {
                    var view = uiDoc.ActiveGraphicalView;
                    var result = new List<Models.Internal.SubCategory>();
                    foreach (var subCategory in category.SubCategories.OfType<Category>().OrderBy(c => c.Name, new OrdinalStringComparer()))
                    {
                        if (view.CanCategoryBeHidden(subCategory.Id))
                        {
                            // Each row records the current hidden state so the dialog can report
                            // which entries changed.
                            result.Add(new Models.Internal.SubCategory(subCategory, view.GetCategoryHidden(subCategory.Id)));
                        }
                    }

                    if (result.Count <= 0) return;
                    var win = new ChangeSubCategoryVisibilityWindow(result);
                    // A dialog closed with false or null ends the command without changes.
                    if (!ModPlus.ShowModal(win).GetValueOrDefault()) return;
                    // Only changed subcategories are written, so one transaction touches just what
                    // the user edited.
                    var subCategories = result.Where(c => c.IsHiddenChanged).ToList();
                    if (subCategories.Count <= 0) return;
                    // view is captured when the click is handled; the transaction later applies
                    // changes to that view even if another view is active by then.
                    ModPlus.RevitEvent.Run(() =>
                        SafeExecute.Execute(() =>
                        {
                            using (var t = new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h150")))
                            {
                                t.Start();
                                foreach (var subCategory in subCategories)
                                {
                                    view.SetCategoryHidden(subCategory.Id, subCategory.IsHidden);
                                }

                                t.Commit();
                            }
                        }));
                }
            }
        }

        /// <summary>
        /// One handler per plan kind, created by GetCreateViewPlanCommandHandler; the view family
        /// and caption are fixed at construction.
        /// </summary>
        private class CreateViewPlanCommandHandler : ExtCommand
        {
            private readonly ViewFamily _viewFamily;
            private readonly string _buttonName;

            public CreateViewPlanCommandHandler(ViewFamily viewFamily, string buttonName)
            {
                _viewFamily = viewFamily;
                _buttonName = buttonName;
            }

            /// <summary>
            /// Creates one plan of the configured kind per selected level, then opens the new
            /// views. Area plans need an area scheme; other kinds need a view family type. Missing
            /// prerequisites or a cancelled choice end the command silently.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var levels = GetSelectedElements(uiDoc).OfType<Level>().ToList();
                if (levels.Count == 0) return;

                ViewFamilyType viewType = null;
                AreaScheme areaScheme = null;

                // Area plans are created from an area scheme instead of a ViewFamilyType, so this
                // branch leaves viewType null and sets areaScheme.
                if (_viewFamily == ViewFamily.AreaPlan)
                {
                    var areaSchemes = new FilteredElementCollector(uiDoc.Document).OfClass(typeof(AreaScheme)).OfType<AreaScheme>()
                        .OrderBy(s => s.Name, new OrdinalStringComparer()).ToList();
                    // With no area schemes in the document, nothing can be created.
                    if (areaSchemes.Count == 0) return;
                    // A single scheme is used without asking; with two or more, the user picks one
                    // from a list sorted by name.
                    if (areaSchemes.Count == 1)
                    {
                        areaScheme = areaSchemes.First();
                    }
                    else
                    {
                        // Cancelling or closing without a selected scheme ends the command.
                        var win = new SelectAreaSchemeWindow(areaSchemes);
                        if (ModPlus.ShowModal(win).GetValueOrDefault() &&
                            win.CbSchemes.SelectedItem is AreaScheme selectedAreaScheme)
                        {
                            areaScheme = selectedAreaScheme;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // The first ViewFamilyType of the requested family found by the collector is
                    // used; the user is not asked to choose.
                    viewType = new FilteredElementCollector(uiDoc.Document).WhereElementIsElementType()
                        .OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == _viewFamily);
                    if (viewType == null) return;
                }

                // The document edits run later inside ModPlus.RevitEvent.Run; the levels, scheme
                // and type captured above are used there.
                ModPlus.RevitEvent.Run(() =>
                    SafeExecute.Execute(() =>
                    {
                        var views = new List<View>();
                        using (var t = new Transaction(uiDoc.Document, $"{Language.GetItem("RevitDlls", "h152")}: {_buttonName}"))
                        {
                            t.Start();
                            foreach (var level in levels)
                            {
                                // For area plans areaScheme is set, otherwise viewType is, so the
                                // null-forgiving operator matches the branch taken earlier. For
                                // example, two selected levels with FloorPlan create two floor
                                // plans in one transaction.
                                views.Add(_viewFamily == ViewFamily.AreaPlan
                                    ? ViewPlan.CreateAreaPlan(uiDoc.Document, areaScheme!.Id, level.Id)
                                    : ViewPlan.Create(uiDoc.Document, viewType!.Id, level.Id));
                            }

                            t.Commit();
                        }

                        // Views are opened after the commit; each is activated in turn and the
                        // last one stays active.
                        foreach (var view in views)
                        {
                            uiDoc.ActiveView = view;
                        }
                    }));
            }
        }

        private class SelectElementsByLevelCommandHandler : ExtCommand
        {
            /// <summary>
            /// Selects every non-type element in the whole document tied to the first selected
            /// level, not only elements in the active view.
            /// </summary>
            public override void Execute()
            {
                // Elements that expose their level through these parameters instead of LevelId are
                // caught as well.
                var levelParams = new List<BuiltInParameter>
                {
                    BuiltInParameter.FAMILY_LEVEL_PARAM,
                    BuiltInParameter.SCHEDULE_LEVEL_PARAM
                };

                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var level = GetSelectedElements(uiDoc).OfType<Level>().FirstOrDefault();
                if (level != null)
                {
                    // An element matches if its LevelId equals the level or if either listed
                    // parameter stores that level's id.
                    bool LevelIdMatch(Element element, ElementId levelId)
                    {
                        // Guards against matching elements whose level parameters hold
                        // InvalidElementId.
                        if (levelId == ElementId.InvalidElementId) return false;
                        if (element.LevelId == levelId) return true;
                        foreach (var levelParam in levelParams)
                        {
                            Parameter param = element.get_Parameter(levelParam);
                            if (param != null && param.StorageType == StorageType.ElementId && param.AsElementId() == levelId) return true;
                        }

                        return false;
                    }

                    // The collector walks every non-type element in the document, so on large
                    // models this is the slowest part of the command.
                    var ids = new FilteredElementCollector(uiDoc.Document).WhereElementIsNotElementType()
                        .Where(e => LevelIdMatch(e, level.Id)).Select(e => e.Id).ToList();
                    if (ids.Count > 0)
                        SetSelection(uiDoc, ids);
                }
            }
        }
        private class FindInsertsCommandHandler : ExtCommand
        {
            /// <summary>
            /// Collects inserts of each selected host object and its dependent curtain system cut
            /// curves, then selects them. A HashSet is used directly here, so the ids are not
            /// filtered through IdHolder.
            /// </summary>
            public override void Execute()
            {
                var uiDoc= ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var ids = new HashSet<ElementId>();
                foreach (var hostElement in GetSelectedElements(uiDoc).OfType<HostObject>())
                {
                    // The four true arguments ask FindInserts to include rectangular openings,
                    // shadows, embedded walls and shared embedded inserts.
                    AddRange(ids, hostElement.FindInserts(true, true, true, true));
                    // GetDependentElements with a null filter returns all dependents; only those
                    // in the OST_CurtaSystemCutCurves category are kept.
                    foreach (var e in hostElement.GetDependentElements(null).Select(uiDoc.Document.GetElement))
                    {
                        if (e.Is(BuiltInCategory.OST_CurtaSystemCutCurves))
                            ids.Add(e.Id);
                    }
                }

                if (ids.Count > 0)
                    SetSelection(uiDoc, ids);
            }
        }

        private class SelectSpatialBoundariesCommandHandler : ExtCommand
        {
            /// <summary>
            /// Selects the elements bounding each selected room, space or area. Rooms and spaces
            /// whose geometry can be calculated are read from their boundary faces; other spatial
            /// elements, or ones whose calculation fails, use boundary segments.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var ids = new IdHolder();
                // Geometry calculation gives actual room/space faces;
                // boundary segments remain a fallback for uncalculable areas.
                var boundaryOptions = new SpatialElementBoundaryOptions();
                // Created on first need and reused for every room and space in the selection with
                // the same options.
                SpatialElementGeometryCalculator geometryCalculator = null;
                foreach (var spatialElement in GetSelectedElements(uiDoc).OfType<SpatialElement>())
                {
                    // Only rooms and spaces go through the geometry calculator, and only when
                    // CanCalculateGeometry allows it; areas always use boundary segments.
                    if ((spatialElement is Autodesk.Revit.DB.Architecture.Room or Space) &&
                        SpatialElementGeometryCalculator.CanCalculateGeometry(spatialElement))
                    {
                        // The calculator is created once, on the first room or space that
                        // qualifies.
                        geometryCalculator ??= new SpatialElementGeometryCalculator(uiDoc.Document, boundaryOptions);
                        // On success the segment fallback is skipped; on failure the segments
                        // below are still tried.
                        if (TryAddGeometryBoundaryIds(geometryCalculator, spatialElement, ids))
                            continue;
                    }

                    // Fallback and the only path for areas and for rooms or spaces without
                    // calculable geometry.
                    AddSegmentBoundaryIds(spatialElement, boundaryOptions, ids);
                }

                if (ids.Any())
                    SetSelection(uiDoc, ids.GetIds());
            }

            /// <summary>
            /// Adds the element behind every boundary face of the calculated room or space
            /// geometry. Returns false only when the calculation throws, which lets the caller fall
            /// back to segments.
            /// </summary>
            private static bool TryAddGeometryBoundaryIds(SpatialElementGeometryCalculator calculator, SpatialElement spatialElement, IdHolder ids)
            {
                SpatialElementGeometryResults results;
                try
                {
                    // A Revit ApplicationException from the calculation means no geometry, so the
                    // caller falls back to segments.
                    results = calculator.CalculateSpatialElementGeometry(spatialElement);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    return false;
                }

                // Each face can have several boundary infos, one per bounding element.
                foreach (var face in results.GetGeometry().Faces.OfType<Face>())
                {
                    foreach (var faceInfo in results.GetBoundaryFaceInfo(face))
                    {
                        var boundaryElement = faceInfo.SpatialBoundaryElement;
                        // A host element in this document is preferred; a boundary from a linked
                        // model is recorded as the link instance, since the linked element itself
                        // cannot be selected here.
                        if (boundaryElement.HostElementId != ElementId.InvalidElementId)
                        {
                            ids.Add(boundaryElement.HostElementId);
                        }
                        else if (boundaryElement.LinkInstanceId != ElementId.InvalidElementId)
                        {
                            ids.Add(boundaryElement.LinkInstanceId);
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Adds the element id of every boundary segment in every loop; ids that are invalid,
            /// for example segments from room separation, are dropped by IdHolder. A failed
            /// calculation is ignored so the other selected elements still contribute.
            /// </summary>
            private static void AddSegmentBoundaryIds(SpatialElement spatialElement, SpatialElementBoundaryOptions boundaryOptions, IdHolder ids)
            {
                try
                {
                    // A null result means there are no boundaries, and the method returns without
                    // adding anything.
                    var boundaryLocations = spatialElement.GetBoundarySegments(boundaryOptions);
                    if (boundaryLocations == null) return;
                    foreach (var segmentLoop in boundaryLocations)
                    {
                        foreach (var segment in segmentLoop)
                        {
                            ids.Add(segment.ElementId);
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Ignore spatial elements with failed boundary calculations.
                }
            }
        }

        private class SetVolumeOfInterestCommandHandler : ExtCommand
        {
            /// <summary>
            /// Assigns the first selected scope box to the active view's Volume of Interest
            /// parameter. Nothing happens when no scope box is selected or when the active view
            /// lacks that parameter.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var element = GetSelectedElements(uiDoc).FirstOrDefault(e => e.Is(BuiltInCategory.OST_VolumeOfInterest));
                // The parameter is looked up before the event is raised, so the transaction only
                // writes a value.
                if (element != null && uiDoc.ActiveGraphicalView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP) is { } parameter)
                {
                    ModPlus.RevitEvent.Run(() =>
                    {
                        using (var t = new Transaction(uiDoc.Document, Language.GetItem("RevitDlls", "h197")))
                        {
                            t.Start();
                            // Setting the parameter to the scope box id crops the view to that
                            // box.
                            parameter.Set(element.Id);
                            t.Commit();
                        }
                    });
                }
            }
        }

        private class SelectElementAnnotationsCommandHandler : ExtCommand
        {
            /// <summary>
            /// Selects the annotations in the active view that are tied to the selected model
            /// elements, their parts or, for floors, their span direction symbols. Non-model
            /// elements in the selection are ignored. If nothing is found the user gets a warning
            /// instead of a selection change.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                // Частичные представления делят аннотации с полным: в фильтр владельца
                // передаем ведущий вид, иначе выборка окажется пустой.
                var activeViewId = uiDoc.ActiveGraphicalView.Id;
                // For a dependent view the primary view id is used as owner; otherwise the active
                // view's own id stays.
                var ownerViewId = uiDoc.ActiveGraphicalView.GetPrimaryViewId();
                if (ownerViewId != null && ownerViewId != ElementId.InvalidElementId)
                    activeViewId = ownerViewId;

                // Индекс строится один раз: фильтр владельца + сопоставление по
                // зависимым элементам вместо полного перебора аннотаций на каждый выделенный элемент.
                var annotationIndex = new ViewAnnotationIndex(uiDoc.Document, activeViewId);
                var ids = new IdHolder();
                if (annotationIndex.HasAnnotations)
                {
                    // Only model-category elements are matched, the same condition FillRules used
                    // to offer the button.
                    foreach (var element in GetSelectedElements(uiDoc)
                                 .Where(e => e.Category is { CategoryType: CategoryType.Model }))
                    {
                        ids.AddRange(annotationIndex.GetAnnotationIds(element));
                    }
                }

                // With no annotations found, a warning (key h237) is shown and the selection is
                // left as it was.
                if (ids.Any())
                    SetSelection(uiDoc, ids.GetIds());
                else
                    MessageBox.Show(Language.GetItem("RevitDlls", "h237"), MessageBoxIcon.Warning);
            }
        }

        private class AddSharedNestedToAssemblyCommandHandler : ExtCommand
        {
            /// <summary>
            /// Adds nested shared family instances to the selected assemblies they belong to.
            /// Candidates are collected before the event is raised; the transaction commits only if
            /// at least one assembly accepted its ids, otherwise it is rolled back.
            /// </summary>
            public override void Execute()
            {
                var uiDoc = ModPlus.UiApplication?.ActiveUIDocument;
                if (uiDoc == null) return;
                var doc = uiDoc.Document;
                var assemblies = new List<KeyValuePair<AssemblyInstance, List<ElementId>>>();
                foreach (var assemblyInstance in GetSelectedElements(uiDoc).OfType<AssemblyInstance>())
                {
                    // Only assemblies with at least one candidate are kept, so an empty list ends
                    // the command without a transaction.
                    var ids = Utils.GetSharedNestedIdsToAddToAssembly(assemblyInstance);
                    if (ids.Count > 0)
                        assemblies.Add(new KeyValuePair<AssemblyInstance, List<ElementId>>(assemblyInstance, ids));
                }

                if (assemblies.Count == 0)
                    return;

                // The list of assemblies and ids is captured and applied later inside
                // ModPlus.RevitEvent.Run.
                ModPlus.RevitEvent.Run(() =>
                    SafeExecute.Execute(() =>
                    {
                        var modified = false;
                        using (var t = new Transaction(doc, Language.GetItem("RevitDlls", "h243")))
                        {
                            t.Start();
                            foreach (var assembly in assemblies)
                            {
                                // A Revit ArgumentException for one assembly is logged and the
                                // loop continues with the next one.
                                try
                                {
                                    assembly.Key.AddMemberIds(assembly.Value);
                                    modified = true;
                                }
                                catch (Autodesk.Revit.Exceptions.ArgumentException exception)
                                {
                                    Log.Error($"AddSharedNestedToAssembly: failed to add members to assembly {assembly.Key.Id}", exception);
                                }
                            }

                            // Committing only on change keeps an undo entry from being created
                            // when every assembly rejected its ids.
                            if (modified)
                                t.Commit();
                            else
                                t.RollBack();
                        }
                    }));
            }
        }
        /// <summary>
        /// Element traversal helpers shared by the handlers, FillRules and ViewAnnotationIndex;
        /// they read the document only and never open transactions.
        /// </summary>
        private static class Utils
        {
            /// <summary>
            /// Category filter reused by IsViewer to find a viewer's dependent View elements.
            /// </summary>
            private static readonly ElementCategoryFilter ViewsFilter = new ElementCategoryFilter(BuiltInCategory.OST_Views);

            /// <summary>
            /// Returns nested family instances below the assembly's members that belong to no
            /// assembly and that Revit accepts as members of this one. Existing members are seeded
            /// into the visited set, so they are neither returned nor searched twice.
            /// </summary>
            public static List<ElementId> GetSharedNestedIdsToAddToAssembly(AssemblyInstance assemblyInstance)
            {
                var doc = assemblyInstance.Document;
                var result = new List<ElementId>();
                var memberIds = assemblyInstance.GetMemberIds();
                // Seeding with the current members keeps a nested instance that is already a
                // member from being added again.
                var visitedIds = new HashSet<ElementId>(memberIds);
                foreach (var memberId in memberIds)
                {
                    if (doc.GetElement(memberId) is not FamilyInstance familyInstance)
                        continue;

                    AddSharedNestedIdsToAddToAssembly(familyInstance, assemblyInstance.Id, visitedIds, result);
                }

                return result;
            }

            /// <summary>
            /// Depth-first walk of sub-components; each id is visited once across the whole
            /// assembly, since the HashSet Add returns false for ids already seen.
            /// </summary>
            private static void AddSharedNestedIdsToAddToAssembly(FamilyInstance familyInstance, ElementId assemblyId, HashSet<ElementId> visitedIds, List<ElementId> result)
            {
                var doc = familyInstance.Document;
                foreach (var subComponentId in familyInstance.GetSubComponentIds())
                {
                    // A failed Add means the id was already a member or already visited, so it is
                    // skipped along with its subtree.
                    if (!visitedIds.Add(subComponentId))
                        continue;

                    if (doc.GetElement(subComponentId) is not FamilyInstance nestedFamilyInstance)
                        continue;

                    // The candidate must belong to no assembly and pass
                    // AreElementsValidForAssembly for this assembly id, checked one id at a time.
                    if (nestedFamilyInstance.AssemblyInstanceId == ElementId.InvalidElementId &&
                        AssemblyInstance.AreElementsValidForAssembly(doc, new List<ElementId> { subComponentId }, assemblyId))
                    {
                        result.Add(subComponentId);
                    }

                    // Recursion continues even when this instance is not added, so valid instances
                    // deeper down are still found.
                    AddSharedNestedIdsToAddToAssembly(nestedFamilyInstance, assemblyId, visitedIds, result);
                }
            }

            /// <summary>
            /// Возвращает Id элементов в группе/сборке с раскрытием вложенных групп/сборок
            /// (чтобы не оставить «дыры» в выборке).
            /// </summary>
            public static IEnumerable<ElementId> GetMemberIds(Element element)
            {
                // Lazily yields the leaf members of a group, assembly or beam system, with nested
                // containers replaced by their own members and their container ids left out. For
                // example, group G holding wall W and group H with door D yields W and D. Truss
                // members are yielded as they are, and any other element yields nothing.
                switch (element)
                {
                    // Group and assembly members both go through ProcessMember, so groups in
                    // assemblies and assemblies in groups are expanded alike.
                    case Group group:
                        foreach (var elementId in group.GetMemberIds())
                        foreach (var id in ProcessMember(element.Document, elementId))
                            yield return id;
                        break;
                    case AssemblyInstance assemblyInstance:
                        foreach (var elementId in assemblyInstance.GetMemberIds())
                        foreach (var id in ProcessMember(element.Document, elementId))
                            yield return id;
                        break;
                    case BeamSystem beamSystem:
                        foreach (var elementId in beamSystem.GetBeamIds())
                        foreach (var id in ProcessMember(element.Document, elementId))
                            yield return id;
                        break;
                    // Truss members are not passed through ProcessMember.
                    case Truss truss:
                        foreach (var id in truss.Members)
                            yield return id;
                        break;
                }
            }

            /// <summary>
            /// Возвращает компоненты семейства (рекурсивно)
            /// </summary>
            public static IEnumerable<ElementId> GetComponents(FamilyInstance familyInstance)
            {
                // Yields the sub-components of a family instance depth-first, with deeper
                // components before their parent. For example, A containing B, with B containing
                // C, yields C and then B. The top instance itself is not yielded.
                var subIds = familyInstance.GetSubComponentIds().ToList();
                foreach (var elementId in subIds)
                {
                    var element = familyInstance.Document.GetElement(elementId);
                    // Only instances that have sub-components are descended into; all others are
                    // yielded directly.
                    if (element is FamilyInstance subFamilyInstance && subFamilyInstance.GetSubComponentIds().Any())
                        foreach (var id in GetComponents(subFamilyInstance))
                            yield return id;
                    yield return elementId;
                }
            }

            /// <summary>
            /// Revit link instances, image instances and linked CAD imports count as reloadable;
            /// non-linked imports do not.
            /// </summary>
            public static bool IsReloadableLink(Element element)
            {
                return element is RevitLinkInstance or ImageInstance or ImportInstance { IsLinked: true };
            }

            /// <summary>
            /// Only Revit link and image instances qualify, so linked CAD imports never get the
            /// unload button.
            /// </summary>
            public static bool IsUnloadableLink(Element element) => element is RevitLinkInstance or ImageInstance;

            /// <summary>
            /// A rebar in system always qualifies; other elements qualify when GetHostId returns a
            /// valid id.
            /// </summary>
            public static bool WithHost(Element element)
            {
                return element is RebarInSystem || GetHostId(element) is { } hostId && hostId != ElementId.InvalidElementId;
            }

            /// <summary>
            /// Resolves a host id by checking element types in order; the first match wins.
            /// Reinforcement types go first, then family instances, openings, stacked wall members,
            /// divided surfaces and insulation or lining. Anything else returns InvalidElementId.
            /// </summary>
            public static ElementId GetHostId(Element element)
            {
                // Rebar is tested before the general family instance case, so a rebar reports its
                // rebar host.
                if (element is Rebar rebar) return rebar.GetHostId();
                if (element is AreaReinforcement areaReinforcement) return areaReinforcement.GetHostId();
                if (element is PathReinforcement pathReinforcement) return pathReinforcement.GetHostId();
                // For a rebar in system the "host" is its owning area or path reinforcement; if
                // SystemId resolves to neither, the method falls through and ends with
                // InvalidElementId.
                if (element is RebarInSystem rebarInSystem)
                {
                    if (element.Document.GetElement(rebarInSystem.SystemId) is AreaReinforcement ar)
                    {
                        return ar.Id;
                    }

                    if (element.Document.GetElement(rebarInSystem.SystemId) is PathReinforcement pr)
                    {
                        return pr.Id;
                    }
                }

                if (element is RebarContainer rebarContainer) return rebarContainer.GetHostId();
                // Family instances without a host are not matched here and fall through to the
                // later checks.
                if (element is FamilyInstance { Host: { } } familyInstance) return familyInstance.Host.Id;
                if (element is Opening { Host: { } } opening) return opening.Host.Id;
                // A wall inside a stacked wall resolves to the stacked wall that owns it.
                if (element is Wall { IsStackedWallMember: true } wall) return wall.StackedWallOwnerId;
                if (element is DividedSurface { Host: { } } dividedSurface) return dividedSurface.Host.Id;
                if (element is InsulationLiningBase insulationLiningBase) return insulationLiningBase.HostElementId;
                // Callers treat InvalidElementId as "no host"; IdHolder drops it and WithHost
                // rejects it.
                return ElementId.InvalidElementId;
            }

            /// <summary>
            /// True only for a Viewers-category element that has at least one dependent View, which
            /// is returned; otherwise view is null.
            /// </summary>
            public static bool IsViewer(Element element, out View view)
            {
                if (element.Category.Is(BuiltInCategory.OST_Viewers) && (view = element.GetDependentElements(ViewsFilter)
                    .Select(element.Document.GetElement).OfType<View>().FirstOrDefault()) != null)
                {
                    return true;
                }

                view = null;
                return false;
            }

            /// <summary>
            /// Все элементы армирования в узле:
            /// - стержни
            /// - арматурные каркасы
            /// - полосы армирования
            /// - армированные площадки
            /// </summary>
            /// <param name="element"></param>
            /// <returns></returns>
            public static IEnumerable<ElementId> GetReinforcementIds(Element element)
            {
                // Yields the area reinforcements, path reinforcements, fabric areas, fabric
                // sheets, rebar containers and rebars of a host. Elements that cannot host rebar,
                // or when the structural discipline is disabled, yield nothing.
                if (TryGetRebarHostData(element, out var rebarHostData))
                {
                    foreach (var elementId in rebarHostData.GetAreaReinforcementsInHost().Select(e => e.Id)) yield return elementId;
                    foreach (var elementId in rebarHostData.GetPathReinforcementsInHost().Select(e => e.Id)) yield return elementId;
                    foreach (var elementId in rebarHostData.GetFabricAreasInHost().Select(e => e.Id)) yield return elementId;
                    foreach (var elementId in rebarHostData.GetFabricSheetsInHost().Select(e => e.Id)) yield return elementId;
                    foreach (var elementId in rebarHostData.GetRebarContainersInHost().Select(e => e.Id)) yield return elementId;
                    // Rebars are checked one by one because the host data can list rebars whose
                    // GetHostId is another element; those are skipped.
                    foreach (var elementId in rebarHostData.GetRebarsInHost().Select(e => e.Id))
                    {
                        var curElement = element.Document.GetElement(elementId);
                        // Only Rebar objects are filtered by host id; other element kinds in this
                        // list pass through.
                        if (curElement is Rebar rebar && rebar.GetHostId() != element.Id)
                        {
                            continue;
                        }

                        yield return elementId;
                    }
                }
            }

            /// <summary>
            /// Returns the element's id together with the ids of all its parts, as gathered by
            /// AddElementParts; the set always contains the element itself.
            /// </summary>
            public static HashSet<ElementId> GetElementWithPartsIds(Element element)
            {
                var ids = new HashSet<ElementId>() { element.Id };
                AddElementParts(element, ids);
                return ids;
            }


            /// <summary>
            /// Добавляет в список id всех частей основного элемента
            /// </summary>
            /// <param name="element">Основной элемент</param>
            /// <param name="ids">Список id целевых элементов (основных и их частей)</param>
            private static void AddElementParts(Element element, HashSet<ElementId> ids)
            {
                // для семейств
                var doc = element.Document;
                // Sub-components are followed recursively, and the Add check stops the recursion
                // when an id was already collected.
                if (element is FamilyInstance familyInstance)
                    foreach (var subComponentId in familyInstance.GetSubComponentIds())
                        if (ids.Add(subComponentId) && doc.GetElement(subComponentId) is { } subElement)
                            AddElementParts(subElement, ids);

                // для курт. элементов
                foreach (var cGrid in GetCurtainGrids(element))
                {
                    // Each curtain grid adds its panels, mullions and grid lines; panels are
                    // descended into further.
                    AddCurtainGridParts(doc, cGrid, ids);
                }

                // для Stair
                if (element is Autodesk.Revit.DB.Architecture.Stairs stairs)
                    AddStairsParts(stairs, ids);

                // для Railing
                if (element is Autodesk.Revit.DB.Architecture.Railing railing)
                    AddRailingParts(railing, ids);

                // для AreaReinforcement/PathReinforcement — добавляются стержни в системе
                if (element is AreaReinforcement or PathReinforcement)
                    AddReinforcementRebarInSystemIds(element, ids);
            }

            /// <summary>
            /// Adds the stair's runs, landings and supports; a Revit ApplicationException is
            /// ignored and leaves whatever was already added.
            /// </summary>
            private static void AddStairsParts(Autodesk.Revit.DB.Architecture.Stairs stairs, HashSet<ElementId> ids)
            {
                try
                {
                    ids.UnionWith(stairs.GetStairsRuns());
                    ids.UnionWith(stairs.GetStairsLandings());
                    ids.UnionWith(stairs.GetStairsSupports());
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Adds the top rail and handrail ids, skipping InvalidElementId; a Revit
            /// ApplicationException is ignored.
            /// </summary>
            private static void AddRailingParts(Autodesk.Revit.DB.Architecture.Railing railing, HashSet<ElementId> ids)
            {
                try
                {
                    var topRailTypeId = railing.TopRail;
                    if (topRailTypeId != null && topRailTypeId != ElementId.InvalidElementId) ids.Add(topRailTypeId);

                    var handRailIds = railing.GetHandRails();
                    foreach (var handRailId in handRailIds)
                    {
                        if (handRailId != ElementId.InvalidElementId) ids.Add(handRailId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Adds the rebars in system of an area or path reinforcement; other element types give
            /// null and add nothing.
            /// </summary>
            private static void AddReinforcementRebarInSystemIds(Element reinforcement, HashSet<ElementId> ids)
            {
                try
                {
                    IList<ElementId> rebarIds = reinforcement switch
                    {
                        AreaReinforcement ar => ar.GetRebarInSystemIds(),
                        PathReinforcement pr => pr.GetRebarInSystemIds(),
                        _ => null,
                    };

                    if (rebarIds != null) ids.UnionWith(rebarIds);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Добавляет в список id основных элементов из InsulationLinings, которые есть в списке. (Markup Insulation)
            /// </summary>
            /// <param name="doc">Текущий документ</param>
            /// <param name="ids">Список id элементов</param>
            public static void AddInsulationLiningHosts(Document doc, HashSet<ElementId> ids)
            {
                // For each insulation or lining in ids, adds its host element, so an annotation
                // tied to a lining also counts for the pipe or duct it wraps.
                ElementId hostId;
                List<ElementId> hostIds = null;
                foreach (var id in ids)
                {
                    if (doc.GetElement(id) is InsulationLiningBase { } insulationLiningBase &&
                        (hostId = insulationLiningBase.HostElementId) != null &&
                        hostId != ElementId.InvalidElementId)
                    {
                        (hostIds ??= new List<ElementId>()).Add(hostId);
                    }
                }

                // Hosts are gathered into a separate list and merged after the loop, since adding
                // to ids while enumerating it would throw.
                if (hostIds != null) ids.UnionWith(hostIds);
            }

            /// <summary>
            /// Возвращает списки всех CurtainGrid для выбранного элемента.
            /// Curtain Grid будет в свою очередь использован для выборки элементов (панелей и т.д.)
            /// </summary>
            /// <param name="element">Главный элемент</param>
            /// <returns>Список всех CurtainGrid для выбранного элемента</returns>
            private static IEnumerable<CurtainGrid> GetCurtainGrids(Element element)
            {
                // Curtain systems and extrusion or footprint roofs expose a set of grids;
                // otherwise a wall's single curtain grid is used if present, and any other element
                // yields nothing.
                CurtainGridSet curtainGridSet = null;
                if (element is CurtainSystem curtainSystem)
                {
                    curtainGridSet = curtainSystem.CurtainGrids;
                }
                else if (element is ExtrusionRoof extrusionRoof)
                {
                    curtainGridSet = extrusionRoof.CurtainGrids;
                }
                else if (element is FootPrintRoof footPrintRoof)
                {
                    curtainGridSet = footPrintRoof.CurtainGrids;
                }

                if (curtainGridSet != null)
                {
                    foreach (var curtainGrid in curtainGridSet.OfType<CurtainGrid>())
                    {
                        yield return curtainGrid;
                    }
                }
                else
                {
                    // Only reached when the element had no grid set; a wall without a curtain grid
                    // yields nothing.
                    if (element is Wall { } wall && wall.CurtainGrid is { } singleCurtainGrid)
                    {
                        yield return singleCurtainGrid;
                    }
                }
            }

            /// <summary>
            /// Добавляет в ids списки Id компонентов указанного CurtainGrid (панели, импосты, линии сетки).
            /// </summary>
            /// <param name="doc">Текущий документ</param>
            /// <param name="curtainGrid">Текущий curtain grid</param>
            /// <param name="ids">Список id элементов</param>
            private static void AddCurtainGridParts(Document doc, CurtainGrid curtainGrid, HashSet<ElementId> ids)
            {
                // Panels are followed into their own parts, since a panel can itself be a family
                // instance or wall with sub-elements.
                try
                {
                    foreach (var panelId in curtainGrid.GetPanelIds())
                        if (ids.Add(panelId) && doc.GetElement(panelId) is { } subElement)
                            AddElementParts(subElement, ids);
                    // Mullions and grid lines are added without further descent.
                    foreach (var mullionId in curtainGrid.GetMullionIds()) ids.Add(mullionId);
                    foreach (var uGridLineId in curtainGrid.GetUGridLineIds()) ids.Add(uGridLineId);
                    foreach (var vGridLineId in curtainGrid.GetVGridLineIds()) ids.Add(vGridLineId);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Пытается получить список ElementId элементов, к которым привязана аннотация.
            /// </summary>
            /// <param name="annotation">Текущий элемент</param>
            /// <returns>true, если удалось получить хотя бы один Id</returns>
            public static bool TryGetAnnotatedElementIds(Element annotation, out HashSet<ElementId> ids)
            {
                // Fills ids with the elements an annotation refers to, choosing the lookup by
                // annotation type. Returns false for unknown types and also when a known type
                // resolves no ids, so callers can skip it either way.
                ids = new HashSet<ElementId>();
                // Case order matters: tags and dimensions are tested before the general hosted
                // family instance case, and the bending detail guard is tried last.
                switch (annotation)
                {
                    case Dimension dimension: // размерная надпись
                        AddDimensionReferences(dimension, ids);
                        break;
                    case IndependentTag independentTag: // тег
                        AddTaggedElements(independentTag, ids);
                        break;
                    case SpatialElementTag spatialElementTag: // тег пом (зоны, назначения, обобщ мод)
                        AddTaggedSpatialElement(spatialElementTag, ids);
                        break;
                    case MultiReferenceAnnotation multiReferenceAnnotation: // мультиразмер
                        AddMultiReferenceAnnotationElements(multiReferenceAnnotation, ids);
                        break;
                    // Any family instance with a host reaches this case, which adds only the host
                    // id.
                    case FamilyInstance { Host: { } host }: // доп. компоненты лестницы, поручня. панороамное окно, стены, узла и т.д.
                        ids.Add(host.Id);
                        break;
                    case Autodesk.Revit.DB.Architecture.StairsPath { } stairsPath:
                        AddStairsPathStairs(stairsPath, ids);
                        break;
                    // The guard runs IsBendingDetail, which swallows API errors, so elements that
                    // are not bending details go to the default case.
                    case var _ when IsBendingDetail(annotation):
                        AddBendingDetailHosts(annotation, ids);
                        break;
                    default:
                        return false;
                }

                // ids is always a new set, so false here means a known type that resolved nothing.
                return ids.Count > 0;
            }

            /// <summary>
            /// Adds the stair a stairs path belongs to: the local stair if its id is valid,
            /// otherwise the link instance holding the stair.
            /// </summary>
            private static void AddStairsPathStairs(Autodesk.Revit.DB.Architecture.StairsPath stairsPath, HashSet<ElementId> ids)
            {
                try
                {
                    Autodesk.Revit.DB.LinkElementId stairsId = stairsPath.StairsId;
                    if (stairsId == null) return;
                    ElementId stairsElementId = stairsId.HostElementId;
                    if (stairsElementId != null && stairsElementId != ElementId.InvalidElementId)
                    {
                        ids.Add(stairsElementId);
                    }
                    else
                    {
                        ElementId linkInstanceId = stairsId.LinkInstanceId;
                        if (linkInstanceId != null && linkInstanceId != ElementId.InvalidElementId) ids.Add(linkInstanceId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Wraps the API check so a Revit ApplicationException counts as "not a bending
            /// detail".
            /// </summary>
            private static bool IsBendingDetail(Element element)
            {
                try
                {
                    return RebarBendingDetail.IsBendingDetail(element);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Adds the host of a rebar bending detail when one is found; a null host or invalid id
            /// adds nothing.
            /// </summary>
            private static void AddBendingDetailHosts(Element bendingDetail, HashSet<ElementId> ids)
            {
                try
                {
                    ElementId hostId = RebarBendingDetail.GetHost(bendingDetail)?.ElementId;
                    if (hostId != null && hostId != ElementId.InvalidElementId) ids.Add(hostId);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Adds the element of every valid reference the dimension measures; a Revit
            /// ApplicationException ends the loop and keeps what was already added.
            /// </summary>
            private static void AddDimensionReferences(Dimension dimension, HashSet<ElementId> ids)
            {
                try
                {
                    foreach (Reference reference in dimension.References.OfType<Reference>())
                    {
                        ElementId elementId = reference.ElementId;
                        if (elementId != null && elementId != ElementId.InvalidElementId) ids.Add(elementId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Adds both the local element ids and the elements behind the tagged references, so
            /// tags on linked or local elements are both covered.
            /// </summary>
            private static void AddTaggedElements(IndependentTag independentTag, HashSet<ElementId> ids)
            {
                try
                {
                    foreach (ElementId elementId in independentTag.GetTaggedLocalElementIds())
                    {
                        if (elementId != ElementId.InvalidElementId) ids.Add(elementId);
                    }

                    // Null references and invalid ids are skipped.
                    foreach (Reference reference in independentTag.GetTaggedReferences())
                    {
                        ElementId elementId = reference?.ElementId;
                        if (elementId != null && elementId != ElementId.InvalidElementId) ids.Add(elementId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// Adds the room, area or space a room, area or space tag refers to; other tag kinds or
            /// a null target add nothing.
            /// </summary>
            private static void AddTaggedSpatialElement(SpatialElementTag spatialElementTag, HashSet<ElementId> ids)
            {
                try
                {
                    SpatialElement spatialElement = spatialElementTag switch
                    {
                        RoomTag rt => rt.Room,
                        AreaTag areaTag => areaTag.Area,
                        SpaceTag spaceTag => spaceTag.Space,
                        _ => null
                    };
                    if (spatialElement != null) ids.Add(spatialElement.Id);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }

            /// <summary>
            /// A multi-reference annotation is resolved through its dimension and its tag,
            /// whichever of the two exist, using the same helpers as standalone ones.
            /// </summary>
            private static void AddMultiReferenceAnnotationElements(MultiReferenceAnnotation annotation, HashSet<ElementId> ids)
            {
                Document doc = annotation.Document;

                if (doc.GetElement(annotation.DimensionId) is Dimension dimension)
                {
                    AddDimensionReferences(dimension, ids);
                }

                if (doc.GetElement(annotation.TagId) is IndependentTag tag)
                {
                    AddTaggedElements(tag, ids);
                }
            }

            /// Возвращает Id элементов в группе/сборке с раскрытием вложенных групп/сборок
            /// (итератор, чтобы не копировать тривиальные коллекции на каждый
            /// раз для больших сборок)
            private static IEnumerable<ElementId> ProcessMember(Document doc, ElementId memberId)
            {
                // Yields the member itself, or, if it is a group, assembly or beam system, its
                // expanded members instead; the container id is never yielded.
                var subElement = doc.GetElement(memberId);

                // A null element is not a container, so an id that no longer resolves is still
                // yielded as it is.
                if (IsContainerElement(subElement))
                {
                    foreach (var id in GetMemberIds(subElement))
                        yield return id;
                    yield break;
                }

                yield return memberId;
            }

            /// <summary>
            /// Containers whose members GetMemberIds expands; trusses are not included.
            /// </summary>
            private static bool IsContainerElement(Element element)
            {
                return element is Group or AssemblyInstance or BeamSystem;
            }

            /// <summary>
            /// Gets the host data or reports false; a null result and a disabled structural
            /// discipline both give false, while other exceptions propagate.
            /// </summary>
            private static bool TryGetRebarHostData(Element element, out RebarHostData rebarHostData)
            {
                try
                {
                    var data = RebarHostData.GetRebarHostData(element);
                    if (data != null)
                    {
                        rebarHostData = data;
                        return true;
                    }
                    rebarHostData = null;
                    return false;
                }
                catch (Autodesk.Revit.Exceptions.DisabledDisciplineException)
                {
                    rebarHostData = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Индекс аннотаций одного вида.
        /// Сопоставляет элементы с аннотациями по привязкам аннотаций вместо
        /// перебора всех аннотаций на каждый выделенный элемент.
        /// </summary>
        private class ViewAnnotationIndex
        {
            /// <summary>
            /// Maps each annotated element id to the annotations in the view that refer to it.
            /// </summary>
            private readonly Dictionary<ElementId, HashSet<ElementId>> _annotationIdsByElementId = new Dictionary<ElementId, HashSet<ElementId>>();
            /// <summary>
            /// All annotation ids owned by the view, including those whose targets could not be
            /// resolved; it drives HasAnnotations and the floor span symbol lookup.
            /// </summary>
            private readonly HashSet<ElementId> _annotationIds = new HashSet<ElementId>();

            /// <summary>
            /// Builds the index in one pass over elements owned by the view; an exception is logged
            /// and the index keeps whatever was added before it.
            /// </summary>
            public ViewAnnotationIndex(Document doc, ElementId viewId)
            {
                try
                {
                    foreach (var annotation in new FilteredElementCollector(doc)
                                 .WherePasses(new ElementOwnerViewFilter(viewId))
                                 .WhereElementIsNotElementType())
                    {
                        // Owned elements of other category types, and elements without a category,
                        // are skipped.
                        if (annotation.Category is not { CategoryType: CategoryType.Annotation })
                            continue;

                        // Recorded before target resolution, so annotations without resolvable
                        // targets still count for HasAnnotations and floor span symbols.
                        _annotationIds.Add(annotation.Id);

                        // Annotations whose targets cannot be resolved stay out of the map.
                        if (!Utils.TryGetAnnotatedElementIds(annotation, out var hostIdSet))
                            continue;

                        // Lining hosts are added, so an annotation on a lining is also found from
                        // the element it wraps.
                        Utils.AddInsulationLiningHosts(doc, hostIdSet);

                        // An annotation referring to several elements is listed under each of
                        // them.
                        foreach (var hostId in hostIdSet)
                        {
                            if (!_annotationIdsByElementId.TryGetValue(hostId, out var annotationIds))
                                _annotationIdsByElementId[hostId] = annotationIds = new HashSet<ElementId>();
                            annotationIds.Add(annotation.Id);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The error is logged only; the index keeps the entries added before it.
                    Log.Error("ViewAnnotationIndex: exception while building index", exception);
                }
            }

            /// <summary>
            /// False when the view owns no annotation-category elements, letting callers skip the
            /// per-element work.
            /// </summary>
            public bool HasAnnotations => _annotationIds.Count > 0;

            /// <summary>
            /// Возвращает Id аннотаций, привязанных к элементу или его частям,
            /// а для перекрытий — также символы направления пролета на этом виде.
            /// </summary>
            public IEnumerable<ElementId> GetAnnotationIds(Element element)
            {
                // Nothing to match when the view holds no annotations.
                if (!HasAnnotations)
                    yield break;

                // Looks up the element and each of its parts; an annotation tied to both an
                // element and one of its parts is yielded twice, and callers collect into
                // IdHolder, which removes the repeat.
                foreach (var id in Utils.GetElementWithPartsIds(element))
                {
                    if (!_annotationIdsByElementId.TryGetValue(id, out var annotationIds))
                        continue;

                    foreach (var annotationId in annotationIds)
                        yield return annotationId;
                }

                // Floor span direction symbols are added only when they are annotations owned by
                // this view.
                if (element is Floor floor)
                {
                    foreach (var symbolId in floor.GetSpanDirectionSymbolIds())
                    {
                        if (_annotationIds.Contains(symbolId))
                            yield return symbolId;
                    }
                }
            }
        }

        /// <summary>
        /// Collects ids as a set while dropping null and InvalidElementId, so handlers can add
        /// lookups without checking each result.
        /// </summary>
        private class IdHolder
        {
            private readonly HashSet<ElementId> _ids = new HashSet<ElementId>();

            public void Add(ElementId id)
            {
                // Duplicates are absorbed by the HashSet.
                if (id != null && id != ElementId.InvalidElementId) _ids.Add(id);
            }

            public void AddRange(IEnumerable<ElementId> ids)
            {
                foreach (var id in ids)
                {
                    Add(id);
                }
            }

            public bool Any() => _ids.Any();

            /// <summary>
            /// Returns the live set rather than a copy; it is handed straight to SetSelection.
            /// </summary>
            public ICollection<ElementId> GetIds() => _ids;
        }

        /// <summary>
        /// Session log file under the user data folder, shared by the whole service. Writes are
        /// serialised by a lock and stop for good once the size cap is reached or an IO error
        /// happens.
        /// </summary>
        private static class Log
        {
            /// <summary>
            /// Cap of 2,097,152 bytes; the header reports it as 2048 KB.
            /// </summary>
            private const long MaxFileSizeBytes = 2 * 1024 * 1024; // 2 MB

            private static string _filePath;
            private static readonly object SyncRoot = new object();
            private static long _currentSize;

            /// <summary>
            /// Включен ли лог. Устанавливается в false при исключении при инициализации
            /// и в true в Init после успешной настройки.
            /// </summary>
            private static volatile bool _enabled;

            /// <summary>
            /// Достигнут лимит размера или произошла ошибка записи - больше ничего не пишем.
            /// При достижении лимита в конец лога пишем "Logging has stopped because the file size limit has been reached"
            /// </summary>
            private static volatile bool _stopped;

            /// <summary>
            /// Lets callers skip building log strings when nothing would be written.
            /// </summary>
            public static bool IsEnabled => _enabled && !_stopped;

            /// <summary>
            /// Recreates the log folder and overwrites the file with a new header, so each session
            /// starts with an empty log. Any failure disables logging for the session.
            /// </summary>
            public static void Init()
            {
                try
                {
                    var logDir = Path.Combine(Constants.UserDataDirectory, "_logs");
                    Directory.CreateDirectory(logDir);
                    _filePath = Path.Combine(logDir, "Revit_BuiltInCommandsService.log");

                    var header =
                        $"=== Log started at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={Environment.NewLine}" +
                        $"Max file size: {MaxFileSizeBytes / 1024} KB{Environment.NewLine}";
                    // WriteAllText replaces the previous log, and the header size is taken from
                    // the file to start the size count.
                    File.WriteAllText(_filePath, header);
                    _currentSize = new FileInfo(_filePath).Length;
                    _stopped = false;
                    _enabled = true;
                }
                catch
                {
                    // A failed setup leaves logging off, with every later write returning at once.
                    _enabled = false;
                    _stopped = true;
                }
            }

            public static void Info(string message) => Write("INFO", message, null);
            public static void Debug(string message) => Write("DEBUG", message, null);
            public static void Error(string message) => Write("ERROR", message, null);

            public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

            private static void Write(string level, string message, Exception exception)
            {
                // Fast check without the lock; the flag is checked again inside it.
                if (!_enabled || _stopped) return;

                try
                {
                    lock (SyncRoot)
                    {
                        // Another thread may have hit the cap while this one waited for the lock.
                        if (_stopped) return;

                        var text = exception != null
                            ? $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}{exception}{Environment.NewLine}"
                            : $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";

                        // Size is counted in UTF-8 bytes to follow what is written to disk.
                        var textSize = System.Text.Encoding.UTF8.GetByteCount(text);

                        // A line that would bring the total to the cap or beyond stops logging.
                        // For example, 2,097,100 bytes already written plus a 60-byte line gives
                        // 2,097,160, which is past 2,097,152, so only the stop notice is appended
                        // and that line is dropped.
                        if (_currentSize + textSize >= MaxFileSizeBytes)
                        {
                            _stopped = true;
                            var stopMessage =
                                $"[{DateTime.Now:HH:mm:ss.fff}] [INFO] " +
                                $"Logging has stopped because the file size limit has been reached{Environment.NewLine}";
                            // The stop notice is written past the counted size, so the file ends
                            // slightly above the cap.
                            File.AppendAllText(_filePath, stopMessage);
                            return;
                        }

                        File.AppendAllText(_filePath, text);
                        _currentSize += textSize;
                    }
                }
                catch
                {
                    // Any IO error permanently disables logging for this session.
                    _stopped = true;
                }
            }
        }

        /// <summary>
        /// Сопоставление выбора с настроенными правилами. Переиспользует общие
        /// коллекции между выделениями.
        /// </summary>
        private class RuleMatcher
        {
            /// <summary>
            /// Enabled multi-selection rules not matched yet; FillRules loops over elements only
            /// while this set is non-empty.
            /// </summary>
            private readonly HashSet<Enums.BuiltInCommand> _pending = new HashSet<Enums.BuiltInCommand>();
            private readonly HashSet<Enums.BuiltInCommand> _matched = new HashSet<Enums.BuiltInCommand>();

            /// <summary>
            /// Rules checked across the whole selection; the five single-element commands are left
            /// out and are gated directly by isOn in FillRules.
            /// </summary>
            private static readonly Enums.BuiltInCommand[] MultiSelectionRules =
            {
                Enums.BuiltInCommand.OpenView,
                Enums.BuiltInCommand.SelectElementsInGroup,
                Enums.BuiltInCommand.SelectElementsInAssembly,
                Enums.BuiltInCommand.SelectParentGroups,
                Enums.BuiltInCommand.SelectParentAssemblies,
                Enums.BuiltInCommand.SelectElementsInBeamSystem,
                Enums.BuiltInCommand.SelectElementsInTruss,
                Enums.BuiltInCommand.SelectFamilyComponents,
                Enums.BuiltInCommand.SelectParentFamily,
                Enums.BuiltInCommand.SelectRebarsInSystem,
                Enums.BuiltInCommand.SelectRebarsInHost,
                Enums.BuiltInCommand.SelectReinforcementSystem,
                Enums.BuiltInCommand.SelectHost,
                Enums.BuiltInCommand.SelectDimensionReferencedElements,
                Enums.BuiltInCommand.ReloadLink,
                Enums.BuiltInCommand.UnloadLink,
                Enums.BuiltInCommand.CreateViewPlan,
                Enums.BuiltInCommand.FindInserts,
                Enums.BuiltInCommand.SelectSpatialBoundaries,
                Enums.BuiltInCommand.SelectElementAnnotations,
                Enums.BuiltInCommand.AddSharedNestedToAssembly
            };

            public bool HasAny => _matched.Count > 0;

            public bool HasPending => _pending.Count > 0;

            public void Clear()
            {
                _pending.Clear();
                _matched.Clear();
            }

            /// <summary>
            /// Clears both sets and makes every enabled multi-selection rule pending;
            /// single-element rules are never pending, but Match still records them.
            /// </summary>
            public void Reset(Func<Enums.BuiltInCommand, bool> isOn)
            {
                Clear();
                foreach (var rule in MultiSelectionRules)
                {
                    if (isOn(rule))
                        _pending.Add(rule);
                }
            }

            public bool IsPending(Enums.BuiltInCommand rule) => _pending.Contains(rule);

            /// <summary>
            /// Moves a rule from pending to matched; for a rule that was not pending, the Remove
            /// does nothing and the rule is still recorded.
            /// </summary>
            public void Match(Enums.BuiltInCommand rule)
            {
                _pending.Remove(rule);
                _matched.Add(rule);
            }

            public bool ShouldCreateButton(Enums.BuiltInCommand rule) => _matched.Contains(rule);

            /// <summary>
            /// Returns a copy, so the caller's set is not changed by later matching on this
            /// instance.
            /// </summary>
            public HashSet<Enums.BuiltInCommand> GetMatched() => new HashSet<Enums.BuiltInCommand>(_matched);

            public string GetMatchedRulesString() => string.Join(", ", _matched);
        }
    }
}
