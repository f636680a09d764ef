/*
 * Keeps a user-chosen set of Revit ribbon tabs hidden, storing both the on/off switch and the tab
 * list in the user config under the Revit section. Init stores the application and, when the
 * switch is on, subscribes to view activation. The IsOn setter saves the switch and adds or
 * removes that subscription through the stored application, so Init must run before IsOn is set.
 * HideTabs walks every ribbon tab and sets its visibility from the list that Load caches and Save
 * replaces, and the view handler reruns it only when the active document changes.
 */
namespace RenbeRia.Services.Internal
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using Autodesk.Windows;
    using ModPlusAPI;

    /// <summary>
    /// Сервис для опциональной возможности скрыть нежелательные вкладки
    /// </summary>
    internal class HideTabsService
    {
        private static HideTabsService _instance;
        private UIApplication _uiApplication;
        private List<string> _toHide;
        private bool _isOn;

        /// <summary>
        /// HideTabs never changes the visibility of these tab ids; CanProcessed also excludes any
        /// id containing "family" in any letter case.
        /// </summary>
        private readonly string[] _ignore =
        {
            "ModPlus",
            "Modify",
            "Second_Modify",
            "InPlaceModelFamilyTab",
            "InPlaceMassFamilyTab",
            "InPlaceZoneFamilyTab",
            "FamilyEditorTab"
        };

        /// <summary>
        /// While a family document is active, HideTabs skips these tab ids and leaves their
        /// visibility as it already was.
        /// </summary>
        private readonly string[] _hideInFamilies =
        {
            "Architecture",
            "Structure",
            "Steel",
            "thePrecastTab",
            "Systems",
            "Insert",
            "Annotate",
            "Analyze",
            "MassingSite",
            "Collaborate",
            "View",
            "Manage"
        };

        /// <summary>
        /// Hash of the last document the view handler processed; -1 before the first one.
        /// </summary>
        private int _currentDocHash = -1;

        /// <inheritdoc />
        private HideTabsService()
        {
            // A missing value, or anything that does not parse as true, leaves the service off.
            _isOn = bool.TryParse(
                        UserConfigFile.GetValue("Revit", nameof(HideTabs)),
                        out var b) && b;
        }

        /// <summary>
        /// Static instance of <see cref="HideTabsService"/>
        /// </summary>
        public static HideTabsService Instance => _instance ?? (_instance = new HideTabsService());

        /// <summary>
        /// Activation of tabs service
        /// </summary>
        public bool IsOn
        {
            get => _isOn;
            set
            {
                _isOn = value;
                UserConfigFile.SetValue(
                    "Revit",
                    nameof(HideTabs),
                    value.ToString(),
                    true);

                if (value)
                    _uiApplication.ViewActivated += UiApplicationOnViewActivated;
                else
                    _uiApplication.ViewActivated -= UiApplicationOnViewActivated;
            }
        }

        /// <summary>
        /// Initialize service
        /// </summary>
        /// <param name="uiApplication"><see cref="UIApplication"/></param>
        public void Init(UIApplication uiApplication)
        {
            _uiApplication = uiApplication;
            if (IsOn)
                _uiApplication.ViewActivated += UiApplicationOnViewActivated;
        }

        /// <summary>
        /// Hide tabs
        /// </summary>
        /// <param name="doc">Current document</param>
        /// <param name="throwException">Вызывать ошибку</param>
        public void HideTabs(Document doc, bool throwException = false)
        {
            try
            {
                var toHide = Load().ToList();
                var ribbonControl = ComponentManager.Ribbon;
                foreach (RibbonTab ribbonTab in ribbonControl.Tabs)
                {
                    if (doc != null && doc.IsFamilyDocument && _hideInFamilies.Contains(ribbonTab.Id))
                        continue;

                    // A tab is shown when the service is off or its id is not listed, so a call
                    // with IsOn false makes every processable tab visible again. E.g. with
                    // "Analyze" listed and IsOn true, only that tab is hidden.
                    if (CanProcessed(ribbonTab))
                        ribbonTab.IsVisible = !IsOn || !toHide.Contains(ribbonTab.Id);
                }
            }
            catch
            {
                // Errors are swallowed unless the caller asks for them, and tabs already handled
                // keep their new visibility.
                if (throwException)
                    throw;
            }
        }

        /// <summary>
        /// Load tabs to hide
        /// </summary>
        /// <returns></returns>
        public List<string> Load()
        {
            // Config is read only on the first call; later calls return the same list until Save
            // replaces it. Empty pieces from the comma split, such as one left by a trailing
            // comma, are dropped.
            if (_toHide == null)
            {
                _toHide = new List<string>();
                var t = UserConfigFile.GetValue("Revit", "TabsToHide");
                foreach (var s in t.Split(','))
                {
                    if (!string.IsNullOrEmpty(s))
                        _toHide.Add(s);
                }
            }

            return _toHide;
        }

        /// <summary>
        /// Save tabs to hide
        /// </summary>
        public void Save(List<string> tabsToHide)
        {
            // Caches a copy, so later edits to the caller's list don't change it, and writes the
            // ids as one comma-separated value that Load can split back.
            _toHide = tabsToHide.ToList();
            UserConfigFile.SetValue(
                "Revit",
                "TabsToHide",
                string.Join(",", tabsToHide),
                true);
        }

        /// <summary>
        /// Can tab be processed
        /// </summary>
        /// <param name="ribbonTab"><see cref="RibbonTab"/></param>
        public bool CanProcessed(RibbonTab ribbonTab)
        {
            return ribbonTab != null
                   && ribbonTab.Id != null
                   && !_ignore.Contains(ribbonTab.Id)
                   && !ribbonTab.Id.ToLower().Contains("family");
        }

        private void UiApplicationOnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            if (e.Document == null)
                return;

            var hash = e.Document.GetHashCode();
            // Switching views within one document keeps the same hash and skips the work. E.g.
            // views of A, A and then B run HideTabs once for A and once for B, and returning to A
            // runs it again.
            if (_currentDocHash != hash)
            {
                HideTabs(e.Document);
                _currentDocHash = hash;
            }
        }
    }
}
