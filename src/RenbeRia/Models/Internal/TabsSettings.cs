/*
 * Holds the document-tab settings and serves as the view model for their settings window. It keeps
 * plain layout flags and numbers, plus a colorizing section kept as two parallel sets: one for
 * project documents and one, prefixed Family, for family documents. Colour schemes live in a
 * lazily built observable collection that combines built-in schemes with user schemes parsed from
 * string lists. SaveCustomColorSchemes writes them back into those lists so the XML serializer,
 * which skips XmlIgnore members, can persist them. Most colorizing setters call
 * RaiseColorizePreviewPropertiesChanged, which re-announces the computed ColorizePreview
 * properties. Those properties read the family values only when UseProjectSettingsForFamilyTabs is
 * false and the family settings tab (index 1) is selected.
 */
namespace RenbeRia.Models.Internal
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using Autodesk.Revit.UI;
    using Enums;
    using RenbeRia.View.Internal;
    using ModPlusAPI;
    using ModPlusAPI.Mvvm;
    using ModPlusAPI.Windows;
    using ModPlusStyle.Controls;

    /// <summary>
    /// Document tabs settings
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TabsSettings : ObservableObject
    {
        /// <summary>
        /// Backing fields without initializers start at the language defaults: false for the flags
        /// and 0 for the border thicknesses. A fresh instance therefore shows no active or inactive
        /// border width until values are set or deserialized.
        /// </summary>
        private bool _sortByDocumentName;
        private bool _multiRow;
        private bool _eachDocumentOnNewRow;
        /// <summary>
        /// Created on the first read of ColorizeSchemes rather than in the constructor, so it is
        /// assembled from whatever the custom scheme and mask lists hold at that moment.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ColorizeScheme> _colorizeSchemes;
        /// <summary>
        /// 0 selects the project colorizing settings and 1 the family ones. The preview properties
        /// test for exactly 1, so any other value shows project settings.
        /// </summary>
        private int _selectedColorizeSettingsTabIndex;
        /// <summary>
        /// Cached selection; null means it has not been resolved yet, and the getter then looks it
        /// up by SelectedColorizeSchemeName.
        /// </summary>
        private ColorizeScheme _selectedColorizeScheme;
        private ColorizeScheme _familySelectedColorizeScheme;
        private int _inactiveBorderThickness;
        private int _familyInactiveBorderThickness;
        private int _activeBorderThickness;
        private int _familyActiveBorderThickness;
        private bool _colorizeByDocumentMask;
        private bool _familyColorizeByDocumentMask;
        private bool _colorizeByViewMask;
        private bool _familyColorizeByViewMask;

        /// <summary>
        /// These flags default to true, so a new settings object starts with the context menu,
        /// document headers, colorizing and shared family settings turned on.
        /// </summary>
        private bool _activeTabContextMenu = true;
        private bool _showDocumentHeaders = true;
        private bool _colorizeTabs = true;
        private bool _useProjectSettingsForFamilyTabs = true;

        /// <summary>
        /// Width of the colored border used when the colorize zone is one of the border zones. The
        /// family value is kept separately and is read only in the family branch of the preview.
        /// </summary>
        private int _colorizeTabsBorderThickness = 4;
        private int _familyColorizeTabsBorderThickness = 4;

        /// <summary>
        /// Background is the default zone. It disables the colorize border thickness (see
        /// IsEnabledColorizeTabsBorderThickness) and makes the preview fill tabs with scheme colors
        /// instead of drawing colored borders.
        /// </summary>
        private TabColorizeZone _colorizeTabsZone = TabColorizeZone.Background;
        private TabColorizeZone _familyColorizeTabsZone = TabColorizeZone.Background;

        private bool _resizeActiveTab = true;
        private bool _familyResizeActiveTab = true;

        /// <summary>
        /// Opacity is stored as a whole percentage; the preview divides it by 100, so the default
        /// 60 becomes 0.6.
        /// </summary>
        private int _inactiveTabsOpacity = 60;
        private int _familyInactiveTabsOpacity = 60;

        /// <summary>
        /// Light-theme defaults. SwitchTabBackgroundBrushes replaces both during construction
        /// according to the current UI theme.
        /// </summary>
        private SolidColorBrush _defaultInactiveTabBackground = (SolidColorBrush)new BrushConverter().ConvertFromString("#cccccc");
        private SolidColorBrush _defaultActiveTabBackground = Brushes.White;

        /// <summary>
        /// Initializes a new instance of the <see cref="TabsSettings"/> class.
        /// </summary>
        public TabsSettings()
        {
            // GetIsEnabledColorizing returns a constant, so this read-only value is always true.
            IsEnabledColorizing = GetIsEnabledColorizing();

            // The empty first entry gives the view mask list a blank choice. The localized names
            // are sorted with the default string comparer and appended after it, so the blank
            // stays at index 0.
            ViewMaskNames = new List<string>
            {
                string.Empty
            };

            // The appended view type names depend on the Revit UI language reported by ModPlus.
            // Russian, German, Spanish and Simplified Chinese each have a list of eleven names,
            // and any other language falls back to the English list.
            if (ModPlus.RevitLanguageType == Autodesk.Revit.ApplicationServices.LanguageType.Russian)
            {
                ViewMaskNames.AddRange(
                    new[] { "План этажа", "План потолка", "План несущих конструкций", "План зонирования", "Разрез", "Фасад", "3D вид", "Чертежный вид", "Легенда", "Лист", "Спецификация" }
                        .OrderBy(s => s));
            }
            else if (ModPlus.RevitLanguageType == Autodesk.Revit.ApplicationServices.LanguageType.German)
            {
                ViewMaskNames.AddRange(
                    new[] { "Grundriss", "Deckenplan", "Tragwerksplan", "Flächenplan", "Schnitt", "Ansicht", "3D-Ansicht", "Zeichenansicht", "Legende", "Plan", "Bauteilliste" }
                        .OrderBy(s => s));
            }
            else if (ModPlus.RevitLanguageType == Autodesk.Revit.ApplicationServices.LanguageType.Spanish)
            {
                ViewMaskNames.AddRange(
                    new[] { "Plano de planta", "Plano de techo", "Plano estructural", "Plano de área", "Sección", "Alzado", "Vista 3D", "Vista de diseño", "Leyenda", "Plano", "Tabla de planificación" }
                        .OrderBy(s => s));
            }
            else if (ModPlus.RevitLanguageType == Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Simplified)
            {
                ViewMaskNames.AddRange(
                    new[] { "楼层平面", "天花板平面", "结构平面", "面积平面", "剖面", "立面", "三维视图", "绘图视图", "图例", "图纸", "明细表" }
                        .OrderBy(s => s));
            }
            else
            {
                ViewMaskNames.AddRange(
                    new[] { "Floor Plan", "Reflected Ceiling Plan", "Structural Plan", "Area Plan", "Section", "Elevation", "3D View", "Drafting View", "Legend", "Sheet", "Schedule" }
                        .OrderBy(s => s));
            }

            // These lists must exist before ColorizeSchemes is first read, because
            // GetCustomColorSchemes and the mask loaders enumerate them. A deserializer may later
            // replace them through their setters, and the lazy collection then picks up those
            // values.
            CustomColorizeSchemes = new List<string>();
            CustomColorizeSchemeTitleMasks = new List<string>();
            CustomColorizeSchemeViewTitleMasks = new List<string>();
            FamilyCustomColorizeSchemeTitleMasks = new List<string>();
            FamilyCustomColorizeSchemeViewTitleMasks = new List<string>();
            // Runs last so the theme-dependent brushes and preview backgrounds are set before any
            // binding reads them. This constructor call is the only place in the class where they
            // are switched.
            SwitchTabBackgroundBrushes();
        }

        /// <summary>
        /// Get or set value - show context menu for active tab header
        /// </summary>
        public bool ActiveTabContextMenu
        {
            get => _activeTabContextMenu;
            set
            {
                // The equality guard, repeated in most setters here, suppresses redundant
                // PropertyChanged events. It also stops the cascading setters further down from
                // calling each other back and forth.
                if (_activeTabContextMenu == value)
                    return;
                _activeTabContextMenu = value;
                OnPropertyChanged(nameof(ActiveTabContextMenu));
            }
        }

        /// <summary>
        /// Get or set value - sort documents (tabs) by name
        /// </summary>
        public bool SortByDocumentName
        {
            get => _sortByDocumentName;
            set
            {
                if (_sortByDocumentName == value)
                    return;
                _sortByDocumentName = value;
                OnPropertyChanged(nameof(SortByDocumentName));
            }
        }

        /// <summary>
        /// Get or set value - arrange tabs in multi rows
        /// </summary>
        public bool MultiRow
        {
            get => _multiRow;
            set
            {
                if (_multiRow == value)
                    return;
                _multiRow = value;
                OnPropertyChanged(nameof(MultiRow));
                // Turning multi-row off also turns off EachDocumentOnNewRow, which in turn turns
                // off ShowDocumentHeaders. For example, with all three true, setting MultiRow to
                // false leaves all three false. If EachDocumentOnNewRow is already false, its
                // guard returns early and ShowDocumentHeaders keeps its value.
                if (!value)
                    EachDocumentOnNewRow = false;
            }
        }

        /// <summary>
        /// Get or set value - each document (group) tabs on new row
        /// </summary>
        public bool EachDocumentOnNewRow
        {
            get => _eachDocumentOnNewRow;
            set
            {
                if (_eachDocumentOnNewRow == value)
                    return;
                _eachDocumentOnNewRow = value;
                OnPropertyChanged(nameof(EachDocumentOnNewRow));
                // Clearing this flag clears the document headers, but setting it back to true does
                // not restore them; the user has to re-enable headers separately.
                if (!value)
                    ShowDocumentHeaders = false;
            }
        }

        /// <summary>
        /// Get or set value - show document headers
        /// </summary>
        public bool ShowDocumentHeaders
        {
            get => _showDocumentHeaders;
            set
            {
                if (_showDocumentHeaders == value)
                    return;
                _showDocumentHeaders = value;
                OnPropertyChanged(nameof(ShowDocumentHeaders));
            }
        }

        /// <summary>
        /// Get value - enabled colorizing of tabs
        /// </summary>
        public bool IsEnabledColorizing { get; }

        #region Colorize

        /// <summary>
        /// Get or set value - enable colorize document tabs
        /// </summary>
        public bool ColorizeTabs
        {
            get => _colorizeTabs;
            set
            {
                if (_colorizeTabs == value)
                    return;
                _colorizeTabs = value;
                OnPropertyChanged(nameof(ColorizeTabs));
            }
        }

        /// <summary>
        /// Get or set color schemes
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.ObjectModel.ObservableCollection<ColorizeScheme> ColorizeSchemes
        {
            // Builds the collection once. The CollectionChanged handler is attached before the
            // loaded schemes are added, so loaded schemes and schemes added later both get a
            // ColorChanged subscription that refreshes the preview.
            get
            {
                if (_colorizeSchemes == null)
                {
                    _colorizeSchemes = new System.Collections.ObjectModel.ObservableCollection<ColorizeScheme>();
                    _colorizeSchemes.CollectionChanged += (a, args) =>
                    {
                        // Only Add actions are handled. Remove, Replace and Reset neither
                        // subscribe nor unsubscribe anything.
                        if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                        {
                            // Add handler for every added scheme
                            foreach (ColorizeScheme newScheme in args.NewItems)
                            {
                                newScheme.ColorChanged += (_, _) =>
                                    RaiseColorizePreviewPropertiesChanged();
                            }
                        }
                    };
                    // GetColorSchemes yields the built-in schemes first and the custom ones after
                    // them, which fixes their order in the collection.
                    foreach (var scheme in GetColorSchemes())
                    {
                        _colorizeSchemes.Add(scheme);
                    }
                }

                return _colorizeSchemes;
            }
        }

        /// <summary>
        /// Get or execute - add new color scheme for colorizing tabs
        /// </summary>
        public ICommand AddNewColorizeSchemeCommand =>
            new RelayCommand<ModPlusWindow>(
                parentWin =>
                {
                    try
                    {
                        // The dialog receives the names of all existing schemes. Any result other
                        // than true leaves the collection and the selection unchanged.
                        var win = new NewColorizeSchemeNameWindow(
                            parentWin,
                            ColorizeSchemes.Select(s => s.Name).ToList());
                        if (win.ShowDialog() != true)
                            return;

                        // The new scheme passes true as the second constructor argument, as parsed
                        // custom schemes do. It starts with a single red-background, white-text
                        // rule so that it is never empty.
                        var newScheme = new ColorizeScheme(win.TbName.Text, true);
                        newScheme.ColorRules.Add(new ColorRule(Colors.Red, Colors.White));
                        // Adding triggers the CollectionChanged handler, which subscribes the
                        // preview refresh to this scheme's color changes.
                        ColorizeSchemes.Add(newScheme);
                        // Selecting the new scheme also stores its name in
                        // SelectedColorizeSchemeName, which is the value that persists the
                        // selection.
                        SelectedColorizeScheme = newScheme;
                        RaiseColorizePreviewPropertiesChanged();
                    }
                    catch (Exception exception)
                    {
                        ExceptionBox.Show(exception);
                    }
                });

        /// <summary>
        /// Get or execute - remove selected color scheme
        /// </summary>
        public ICommand RemoveSelectedColorizeSchemeCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // Removes the selected scheme and selects the last remaining one. If the
                        // collection becomes empty, Last throws, and the exception is shown in
                        // ExceptionBox instead of propagating.
                        ColorizeSchemes.Remove(SelectedColorizeScheme);
                        SelectedColorizeScheme = ColorizeSchemes.Last();
                        RaiseColorizePreviewPropertiesChanged();
                    }
                    catch (Exception exception)
                    {
                        ExceptionBox.Show(exception);
                    }
                });

        /// <summary>
        /// Get or execute - add new rule to selected color scheme
        /// </summary>
        public ICommand AddNewColorCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // Appends a default red/white rule to the selected scheme. The rule has no
                        // masks until edited; SaveCustomColorSchemes later writes masks in rule
                        // order.
                        SelectedColorizeScheme.ColorRules.Add(new ColorRule(Colors.Red, Colors.White));
                        RaiseColorizePreviewPropertiesChanged();
                    }
                    catch (Exception exception)
                    {
                        ExceptionBox.Show(exception);
                    }
                });

        /// <summary>
        /// Get or execute - remove color rule from selected color scheme
        /// </summary>
        public ICommand RemoveColorRuleCommand =>
            new RelayCommand<ColorRule>(
                colorRule =>
                {
                    try
                    {
                        // A scheme must keep at least one rule, so removing the only rule is
                        // refused with a localized alert. With two rules, the given rule is
                        // removed and one remains.
                        if (SelectedColorizeScheme.ColorRules.Count == 1)
                        {
                            ModPlusAPI.Windows.MessageBox.Show(Language.GetItem("RevitDlls", "c11"), MessageBoxIcon.Alert);
                            return;
                        }

                        SelectedColorizeScheme.ColorRules.Remove(colorRule);
                        RaiseColorizePreviewPropertiesChanged();
                    }
                    catch (Exception exception)
                    {
                        ExceptionBox.Show(exception);
                    }
                });

        /// <summary>
        /// Get or set - the index of the settings tab (project or family)
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int SelectedColorizeSettingsTabIndex
        {
            get => _selectedColorizeSettingsTabIndex;
            set
            {
                if (_selectedColorizeSettingsTabIndex == value)
                    return;
                _selectedColorizeSettingsTabIndex = value;
                OnPropertyChanged(nameof(SelectedColorizeSettingsTabIndex));
                // Switching between the project and family settings tabs changes which set of
                // values the preview properties read, so all of them are re-announced.
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - get or selected scheme
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ColorizeScheme SelectedColorizeScheme
        {
            // Resolved lazily. The first read picks the scheme whose name equals
            // SelectedColorizeSchemeName, or else the first scheme, and caches it. If the
            // collection is empty the result stays null and the lookup repeats on the next read.
            // With duplicate names, the first match in collection order wins.
            get => _selectedColorizeScheme ??= ColorizeSchemes.FirstOrDefault(s => s.Name == SelectedColorizeSchemeName)
                                            ?? ColorizeSchemes.FirstOrDefault();
            set
            {
                if (_selectedColorizeScheme == value)
                    return;
                _selectedColorizeScheme = value;
                // Only a non-null selection updates the stored name. Clearing the selection keeps
                // the last name, both for persistence and for the next lazy lookup.
                if (value != null)
                    SelectedColorizeSchemeName = value.Name;
                OnPropertyChanged(nameof(SelectedColorizeScheme));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set selected scheme name
        /// </summary>
        public string SelectedColorizeSchemeName { get; set; }

        /// <summary>
        /// Get or set value - use for family the same settings as for project
        /// </summary>
        public bool UseProjectSettingsForFamilyTabs
        {
            get => _useProjectSettingsForFamilyTabs;
            set
            {
                if (_useProjectSettingsForFamilyTabs == value)
                    return;
                _useProjectSettingsForFamilyTabs = value;
                OnPropertyChanged(nameof(UseProjectSettingsForFamilyTabs));
                // Toggling shared settings decides whether the family branch of the preview
                // properties can be taken, so the preview is refreshed.
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - get or selected family scheme
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ColorizeScheme FamilySelectedColorizeScheme
        {
            // Uses the same lazy resolution as SelectedColorizeScheme, but keyed by
            // FamilySelectedColorizeSchemeName. Project and family selections can therefore differ
            // while drawing from one shared collection.
            get => _familySelectedColorizeScheme ??= ColorizeSchemes.FirstOrDefault(s => s.Name == FamilySelectedColorizeSchemeName)
                                   ?? ColorizeSchemes.FirstOrDefault();
            set
            {
                if (_familySelectedColorizeScheme == value)
                    return;
                _familySelectedColorizeScheme = value;
                if (value != null)
                    FamilySelectedColorizeSchemeName = value.Name;
                OnPropertyChanged(nameof(FamilySelectedColorizeScheme));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set selected family scheme name
        /// </summary>
        public string FamilySelectedColorizeSchemeName { get; set; }

        /// <summary>
        /// Get or set tab colorize zone
        /// </summary>
        public TabColorizeZone ColorizeTabsZone
        {
            get => _colorizeTabsZone;
            set
            {
                if (_colorizeTabsZone == value)
                    return;
                _colorizeTabsZone = value;
                OnPropertyChanged(nameof(ColorizeTabsZone));
                // IsEnabledColorizeTabsBorderThickness is computed from this zone, so its change
                // is announced here too. The zone also decides whether the preview colors
                // backgrounds or borders.
                OnPropertyChanged(nameof(IsEnabledColorizeTabsBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set tab colorize zone for family documents
        /// </summary>
        public TabColorizeZone FamilyColorizeTabsZone
        {
            get => _familyColorizeTabsZone;
            set
            {
                if (_familyColorizeTabsZone == value)
                    return;
                _familyColorizeTabsZone = value;
                OnPropertyChanged(nameof(FamilyColorizeTabsZone));
                // Family counterpart: announces the family thickness-enabled flag, which is
                // computed from this zone.
                OnPropertyChanged(nameof(IsEnabledFamilyColorizeTabsBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get - value - is enabled border thickness for colorizing project tabs
        /// </summary>
        public bool IsEnabledColorizeTabsBorderThickness =>
            ColorizeTabsZone != TabColorizeZone.Background;

        /// <summary>
        /// Get - value - is enabled border thickness for colorizing family tabs
        /// </summary>
        public bool IsEnabledFamilyColorizeTabsBorderThickness =>
            FamilyColorizeTabsZone != TabColorizeZone.Background;

        /// <summary>
        /// Get or set - thickness of the tabs border in which the color is set
        /// </summary>
        public int ColorizeTabsBorderThickness
        {
            // Affects the preview only in a border zone. In the Background zone,
            // ActiveBorderThickness and InactiveBorderThickness are used instead.
            get => _colorizeTabsBorderThickness;
            set
            {
                if (_colorizeTabsBorderThickness == value)
                    return;
                _colorizeTabsBorderThickness = value;
                OnPropertyChanged(nameof(ColorizeTabsBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - thickness of the tabs border in which the color is set - for families
        /// </summary>
        public int FamilyColorizeTabsBorderThickness
        {
            get => _familyColorizeTabsBorderThickness;
            set
            {
                if (_familyColorizeTabsBorderThickness == value)
                    return;
                _familyColorizeTabsBorderThickness = value;
                OnPropertyChanged(nameof(FamilyColorizeTabsBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - thickness of the inactive tabs border
        /// </summary>
        public int InactiveBorderThickness
        {
            // Read by the preview for inactive tabs only when the project colorize zone is
            // Background.
            get => _inactiveBorderThickness;
            set
            {
                if (_inactiveBorderThickness == value)
                    return;
                _inactiveBorderThickness = value;
                OnPropertyChanged(nameof(InactiveBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - thickness of the inactive tabs border - for families
        /// </summary>
        public int FamilyInactiveBorderThickness
        {
            get => _familyInactiveBorderThickness;
            set
            {
                if (_familyInactiveBorderThickness == value)
                    return;
                _familyInactiveBorderThickness = value;
                OnPropertyChanged(nameof(FamilyInactiveBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - the color of the inactive tabs border
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Color InactiveBorderColor
        {
            get
            {
                try
                {
                    // A missing or unparsable name falls back to black, both when the parse yields
                    // no Color and when it throws, so this getter does not throw.
                    if (ColorConverter.ConvertFromString(InactiveBorderColorName) is Color color)
                        return color;
                    return Colors.Black;
                }
                catch
                {
                    return Colors.Black;
                }
            }
            set
            {
                // The color is stored as its converter string, for example Colors.Red becomes
                // "#FFFF0000", because only the name property is serialized. This setter has no
                // equality guard and always raises its change events.
                InactiveBorderColorName = new ColorConverter().ConvertToString(value);
                OnPropertyChanged(nameof(InactiveBorderColor));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set the color name of the inactive tabs border
        /// </summary>
        public string InactiveBorderColorName { get; set; }

        /// <summary>
        /// Get or set - the color of the inactive tabs border - for families
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Color FamilyInactiveBorderColor
        {
            // Parsed and stored the same way as InactiveBorderColor, with black as the fallback,
            // but through the family name property.
            get
            {
                try
                {
                    if (ColorConverter.ConvertFromString(FamilyInactiveBorderColorName) is Color color)
                        return color;
                    return Colors.Black;
                }
                catch
                {
                    return Colors.Black;
                }
            }
            set
            {
                FamilyInactiveBorderColorName = new ColorConverter().ConvertToString(value);
                OnPropertyChanged(nameof(FamilyInactiveBorderColor));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set the color name of the inactive tabs border - for families
        /// </summary>
        public string FamilyInactiveBorderColorName { get; set; }

        /// <summary>
        /// Get or set - thickness of the active tab border
        /// </summary>
        public int ActiveBorderThickness
        {
            get => _activeBorderThickness;
            set
            {
                if (_activeBorderThickness == value)
                    return;
                _activeBorderThickness = value;
                OnPropertyChanged(nameof(ActiveBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - thickness of the active tab border - for families
        /// </summary>
        public int FamilyActiveBorderThickness
        {
            get => _familyActiveBorderThickness;
            set
            {
                if (_familyActiveBorderThickness == value)
                    return;
                _familyActiveBorderThickness = value;
                OnPropertyChanged(nameof(FamilyActiveBorderThickness));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - the color of the active tab border
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Color ActiveBorderColor
        {
            // Parsed and stored like the inactive border color. It is used for the first, active
            // preview tab when the zone is Background.
            get
            {
                try
                {
                    if (ColorConverter.ConvertFromString(ActiveBorderColorName) is Color color)
                        return color;
                    return Colors.Black;
                }
                catch
                {
                    return Colors.Black;
                }
            }
            set
            {
                ActiveBorderColorName = new ColorConverter().ConvertToString(value);
                OnPropertyChanged(nameof(ActiveBorderColor));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set the color name of the active tab border
        /// </summary>
        public string ActiveBorderColorName { get; set; }

        /// <summary>
        /// Get or set - the color of the active tab border - for families
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Color FamilyActiveBorderColor
        {
            get
            {
                try
                {
                    if (ColorConverter.ConvertFromString(FamilyActiveBorderColorName) is Color color)
                        return color;
                    return Colors.Black;
                }
                catch
                {
                    return Colors.Black;
                }
            }
            set
            {
                FamilyActiveBorderColorName = new ColorConverter().ConvertToString(value);
                OnPropertyChanged(nameof(FamilyActiveBorderColor));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set the color name of the active tab border - for families
        /// </summary>
        public string FamilyActiveBorderColorName { get; set; }

        /// <summary>
        /// Get or set - value for resizing active tab
        /// </summary>
        public bool ResizeActiveTab
        {
            // The preview shows the active tab 26 units tall when this is true and 20 otherwise.
            get => _resizeActiveTab;
            set
            {
                if (_resizeActiveTab == value)
                    return;
                _resizeActiveTab = value;
                OnPropertyChanged(nameof(ResizeActiveTab));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - value for resizing active tab - for families
        /// </summary>
        public bool FamilyResizeActiveTab
        {
            get => _familyResizeActiveTab;
            set
            {
                if (_familyResizeActiveTab == value)
                    return;
                _familyResizeActiveTab = value;
                OnPropertyChanged(nameof(FamilyResizeActiveTab));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - project inactive tab opacity
        /// </summary>
        public int InactiveTabsOpacity
        {
            get => _inactiveTabsOpacity;
            set
            {
                if (_inactiveTabsOpacity == value)
                    return;
                _inactiveTabsOpacity = value;
                OnPropertyChanged(nameof(InactiveTabsOpacity));
                RaiseColorizePreviewPropertiesChanged();
            }
        }

        /// <summary>
        /// Get or set - family inactive tab opacity
        /// </summary>
        public int FamilyInactiveTabsOpacity
        {
            get => _familyInactiveTabsOpacity;
            set
            {
                if (_familyInactiveTabsOpacity == value)
                    return;
                _familyInactiveTabsOpacity = value;
                OnPropertyChanged(nameof(FamilyInactiveTabsOpacity));
                RaiseColorizePreviewPropertiesChanged();
            }
        }
        #endregion

        #region Preview

        /// <summary>
        /// Set preview text color for first tab
        /// </summary>
        public Brush ColorizePreviewFirstTabTextColor
        {
            get
            {
                // The family scheme is used only when family tabs have their own settings and the
                // family settings tab (index 1) is shown; every other combination uses the project
                // scheme. Index 0 of the scheme drives the first preview tab, which stands for the
                // active tab.
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                    return FamilySelectedColorizeScheme.GetTextBrush(0);
                return SelectedColorizeScheme.GetTextBrush(0);
            }
        }

        /// <summary>
        /// Set preview background for first tab
        /// </summary>
        public Brush ColorizePreviewFirstTabBackground
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // In a border zone the scheme color goes to the border, so the tab keeps the
                    // default active background. In the Background zone the first scheme color
                    // fills the tab, and a null brush from GetBrush falls back to the default.
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? _defaultActiveTabBackground
                        : FamilySelectedColorizeScheme.GetBrush(0) ?? _defaultActiveTabBackground;
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? _defaultActiveTabBackground
                    : SelectedColorizeScheme.GetBrush(0) ?? _defaultActiveTabBackground;
            }
        }

        /// <summary>
        /// Set preview text color for second tab
        /// </summary>
        public Brush ColorizePreviewSecondTabTextColor
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                    return FamilySelectedColorizeScheme.GetTextBrush(1);
                return SelectedColorizeScheme.GetTextBrush(1);
            }
        }

        /// <summary>
        /// Set preview background for second tab
        /// </summary>
        public Brush ColorizePreviewSecondTabBackground
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // The second and third preview tabs stand for inactive tabs. They read scheme
                    // colors 1 and 2 and fall back to the default inactive background.
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? _defaultInactiveTabBackground
                        : FamilySelectedColorizeScheme.GetBrush(1) ?? _defaultInactiveTabBackground;
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? _defaultInactiveTabBackground
                    : SelectedColorizeScheme.GetBrush(1) ?? _defaultInactiveTabBackground;
            }
        }

        /// <summary>
        /// Set preview text color for third tab
        /// </summary>
        public Brush ColorizePreviewThirdTabTextColor
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                    return FamilySelectedColorizeScheme.GetTextBrush(2);
                return SelectedColorizeScheme.GetTextBrush(2);
            }
        }

        /// <summary>
        /// Set preview background for third tab
        /// </summary>
        public Brush ColorizePreviewThirdTabBackground
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? _defaultInactiveTabBackground
                        : FamilySelectedColorizeScheme.GetBrush(2) ?? _defaultInactiveTabBackground;
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? _defaultInactiveTabBackground
                    : SelectedColorizeScheme.GetBrush(2) ?? _defaultInactiveTabBackground;
            }
        }

        /// <summary>
        /// Set preview border thickness for inactive tab
        /// </summary>
        public Thickness ColorizePreviewInactiveBorderThickness
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // Maps the zone to the side that carries the colorize thickness. For example,
                    // BorderLeft with FamilyColorizeTabsBorderThickness 4 gives
                    // Thickness(4,0,0,0), and BorderAll gives 4 on every side. Background uses the
                    // plain inactive border thickness instead, and an unknown zone value produces
                    // no border.
                    return FamilyColorizeTabsZone switch
                    {
                        TabColorizeZone.BorderLeft => new Thickness(FamilyColorizeTabsBorderThickness, 0, 0, 0),
                        TabColorizeZone.BorderBottom => new Thickness(0, 0, 0, FamilyColorizeTabsBorderThickness),
                        TabColorizeZone.BorderTop => new Thickness(0, FamilyColorizeTabsBorderThickness, 0, 0),
                        TabColorizeZone.BorderRight => new Thickness(0, 0, FamilyColorizeTabsBorderThickness, 0),
                        TabColorizeZone.BorderAll => new Thickness(FamilyColorizeTabsBorderThickness),
                        TabColorizeZone.Background => new Thickness(FamilyInactiveBorderThickness),
                        _ => new Thickness(0)
                    };
                }

                // Project branch of the same mapping. With the default zone Background and
                // InactiveBorderThickness 0, the inactive preview tabs get no border.
                return ColorizeTabsZone switch
                {
                    TabColorizeZone.BorderLeft => new Thickness(ColorizeTabsBorderThickness, 0, 0, 0),
                    TabColorizeZone.BorderBottom => new Thickness(0, 0, 0, ColorizeTabsBorderThickness),
                    TabColorizeZone.BorderTop => new Thickness(0, ColorizeTabsBorderThickness, 0, 0),
                    TabColorizeZone.BorderRight => new Thickness(0, 0, ColorizeTabsBorderThickness, 0),
                    TabColorizeZone.BorderAll => new Thickness(ColorizeTabsBorderThickness),
                    TabColorizeZone.Background => new Thickness(InactiveBorderThickness),
                    _ => new Thickness(0)
                };
            }
        }

        /// <summary>
        /// Set preview border thickness for active tab
        /// </summary>
        public Thickness ColorizePreviewActiveBorderThickness
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // Same mapping as the inactive thickness, except that the Background zone uses
                    // the active border thickness.
                    return FamilyColorizeTabsZone switch
                    {
                        TabColorizeZone.BorderLeft => new Thickness(FamilyColorizeTabsBorderThickness, 0, 0, 0),
                        TabColorizeZone.BorderBottom => new Thickness(0, 0, 0, FamilyColorizeTabsBorderThickness),
                        TabColorizeZone.BorderTop => new Thickness(0, FamilyColorizeTabsBorderThickness, 0, 0),
                        TabColorizeZone.BorderRight => new Thickness(0, 0, FamilyColorizeTabsBorderThickness, 0),
                        TabColorizeZone.BorderAll => new Thickness(FamilyColorizeTabsBorderThickness),
                        TabColorizeZone.Background => new Thickness(FamilyActiveBorderThickness),
                        _ => new Thickness(0)
                    };
                }

                return ColorizeTabsZone switch
                {
                    TabColorizeZone.BorderLeft => new Thickness(ColorizeTabsBorderThickness, 0, 0, 0),
                    TabColorizeZone.BorderBottom => new Thickness(0, 0, 0, ColorizeTabsBorderThickness),
                    TabColorizeZone.BorderTop => new Thickness(0, ColorizeTabsBorderThickness, 0, 0),
                    TabColorizeZone.BorderRight => new Thickness(0, 0, ColorizeTabsBorderThickness, 0),
                    TabColorizeZone.BorderAll => new Thickness(ColorizeTabsBorderThickness),
                    TabColorizeZone.Background => new Thickness(ActiveBorderThickness),
                    _ => new Thickness(0)
                };
            }
        }

        /// <summary>
        /// Set preview border brush for first tab
        /// </summary>
        public Brush ColorizePreviewFirstBorderBrush
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // In a border zone the border takes scheme color 0, or is transparent if
                    // GetBrush returns null. In the Background zone it takes the configured active
                    // border color, which is black when no name is stored.
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? FamilySelectedColorizeScheme.GetBrush(0) ?? Brushes.Transparent
                        : new SolidColorBrush(FamilyActiveBorderColor);
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? SelectedColorizeScheme.GetBrush(0) ?? Brushes.Transparent
                    : new SolidColorBrush(ActiveBorderColor);
            }
        }

        /// <summary>
        /// Set preview border brush for second tab
        /// </summary>
        public Brush ColorizePreviewSecondBorderBrush
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // Inactive preview tabs use scheme color 1 in a border zone and the inactive
                    // border color in the Background zone.
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? FamilySelectedColorizeScheme.GetBrush(1) ?? Brushes.Transparent
                        : new SolidColorBrush(FamilyInactiveBorderColor);
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? SelectedColorizeScheme.GetBrush(1) ?? Brushes.Transparent
                    : new SolidColorBrush(InactiveBorderColor);
            }
        }

        /// <summary>
        /// Set preview border brush for third tab
        /// </summary>
        public Brush ColorizePreviewThirdBorderBrush
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    return FamilyColorizeTabsZone != TabColorizeZone.Background
                        ? FamilySelectedColorizeScheme.GetBrush(2) ?? Brushes.Transparent
                        : new SolidColorBrush(FamilyInactiveBorderColor);
                }

                return ColorizeTabsZone != TabColorizeZone.Background
                    ? SelectedColorizeScheme.GetBrush(2) ?? Brushes.Transparent
                    : new SolidColorBrush(InactiveBorderColor);
            }
        }

        /// <summary>
        /// Set preview inactive tab opacity
        /// </summary>
        public double ColorizePreviewInactiveTabOpacity
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // Converts the stored percentage to the 0 to 1 range used by WPF opacity, so
                    // 60 gives 0.6 and 100 gives fully opaque. Values outside 0 to 100 are not
                    // clamped here.
                    return FamilyInactiveTabsOpacity / 100.0;
                }

                return InactiveTabsOpacity / 100.0;
            }
        }

        /// <summary>
        /// Set preview active tab height
        /// </summary>
        public int PreviewActiveTabHeight
        {
            get
            {
                if (UseProjectSettingsForFamilyTabs == false && SelectedColorizeSettingsTabIndex == 1)
                {
                    // 26 and 20 are fixed preview heights; only the resize flag chooses between
                    // them.
                    return FamilyResizeActiveTab ? 26 : 20;
                }

                return ResizeActiveTab ? 26 : 20;
            }
        }
        #endregion

        /// <summary>
        /// Get or set - apply color by document title for project tabs
        /// </summary>
        public bool ColorizeByDocumentMask
        {
            get => _colorizeByDocumentMask;
            set
            {
                if (_colorizeByDocumentMask == value)
                    return;
                _colorizeByDocumentMask = value;
                OnPropertyChanged(nameof(ColorizeByDocumentMask));
                // Document-title and view-title matching exclude each other, so switching this on
                // turns view masks off. The other setter reacts only to true, so the call does not
                // bounce back.
                if (value)
                    ColorizeByViewMask = false;
            }
        }

        /// <summary>
        /// Get or set - apply color by document title for family tabs
        /// </summary>
        public bool FamilyColorizeByDocumentMask
        {
            get => _familyColorizeByDocumentMask;
            set
            {
                if (_familyColorizeByDocumentMask == value)
                    return;
                _familyColorizeByDocumentMask = value;
                OnPropertyChanged(nameof(FamilyColorizeByDocumentMask));
                // Family counterpart of the document and view mask exclusion.
                if (value)
                    FamilyColorizeByViewMask = false;
            }
        }
        
        /// <summary>
        /// Get or set - apply color by view title for project tabs
        /// </summary>
        public bool ColorizeByViewMask
        {
            get => _colorizeByViewMask;
            set
            {
                if (_colorizeByViewMask == value)
                    return;
                _colorizeByViewMask = value;
                OnPropertyChanged(nameof(ColorizeByViewMask));
                // Mirror of ColorizeByDocumentMask: enabling view masks disables document masks.
                // Turning either off does not enable the other, so both may be false at once.
                if (value)
                    ColorizeByDocumentMask = false;
            }
        }

        /// <summary>
        /// Get or set - apply color by view title for family tabs
        /// </summary>
        public bool FamilyColorizeByViewMask
        {
            get => _familyColorizeByViewMask;
            set
            {
                if (_familyColorizeByViewMask == value)
                    return;
                _familyColorizeByViewMask = value;
                OnPropertyChanged(nameof(FamilyColorizeByViewMask));
                if (value)
                    FamilyColorizeByDocumentMask = false;
            }
        }

        /// <summary>
        /// Get - list of view names
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<string> ViewMaskNames { get; }

        /// <summary>
        /// Get - preview background <see cref="SolidColorBrush"/>
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SolidColorBrush PreviewBackground { get; private set; }

        /// <summary>
        /// Get - preview top background <see cref="SolidColorBrush"/>
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SolidColorBrush TopPreviewBackground { get; private set; }

        /// <summary>
        /// Get - second preview background <see cref="SolidColorBrush"/>
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SolidColorBrush SecondPreviewBackground { get; private set; }

        /// <summary>
        /// Get or set - list of custom color schemes for user
        /// </summary>
        public List<string> CustomColorizeSchemes { get; set; }

        /// <summary>
        /// Get or set - list of custom color schemes document title masks
        /// </summary>
        public List<string> CustomColorizeSchemeTitleMasks { get; set; }

        /// <summary>
        /// Get or set - list of custom color schemes document title masks
        /// </summary>
        public List<string> FamilyCustomColorizeSchemeTitleMasks { get; set; }

        /// <summary>
        /// Get or set - list of custom color schemes view title masks
        /// </summary>
        public List<string> CustomColorizeSchemeViewTitleMasks { get; set; }

        /// <summary>
        /// Get or set - list of custom color schemes view title masks
        /// </summary>
        public List<string> FamilyCustomColorizeSchemeViewTitleMasks { get; set; }

        /// <summary>
        /// Save custom color schemes
        /// </summary>
        public void SaveCustomColorSchemes()
        {
            // Rebuilds all five persisted lists from the current collection, so entries of deleted
            // schemes disappear. It has to run before the settings are serialized, because
            // ColorizeSchemes itself is XmlIgnore.
            CustomColorizeSchemes.Clear();
            CustomColorizeSchemeTitleMasks.Clear();
            CustomColorizeSchemeViewTitleMasks.Clear();
            FamilyCustomColorizeSchemeTitleMasks.Clear();
            FamilyCustomColorizeSchemeViewTitleMasks.Clear();
            foreach (var scheme in ColorizeSchemes)
            {
                // Only schemes with IsEnabledToModify set store their colors, as the name followed
                // by comma-separated "color|textColor" pairs in rule order. Other schemes get no
                // color entry and must come from GetDefaultColorSchemes on the next load.
                if (scheme.IsEnabledToModify)
                {
                    CustomColorizeSchemes.Add(scheme.Name + "," + string.Join(
                        ",",
                        scheme.ColorRules.Select(c => $"{c.Color}|{c.TextColor}")));
                }

                // Mask lists are written for every scheme in the collection, as
                // "Name|mask1|mask2..." with one mask per rule in rule order. The loaders rely on
                // this position to give each mask back to the rule at the same index.
                CustomColorizeSchemeTitleMasks.Add(scheme.Name + "|" + string.Join("|", scheme.ColorRules.Select(c => c.DocumentNameMask)));
                CustomColorizeSchemeViewTitleMasks.Add(scheme.Name + "|" + string.Join("|", scheme.ColorRules.Select(c => c.ViewNameMask)));

                // Family masks use the same format in separate lists, which keeps the project and
                // family masks of one rule apart.
                FamilyCustomColorizeSchemeTitleMasks.Add(scheme.Name + "|" + string.Join("|", scheme.ColorRules.Select(c => c.FamilyDocumentNameMask)));
                FamilyCustomColorizeSchemeViewTitleMasks.Add(scheme.Name + "|" + string.Join("|", scheme.ColorRules.Select(c => c.FamilyViewNameMask)));
            }
        }

        /// <summary>
        /// Constant true; the constructor reads it once into IsEnabledColorizing.
        /// </summary>
        private bool GetIsEnabledColorizing() => true;

        /// <summary>
        /// Built-in schemes are added outside the try, so they are present even if loading the
        /// custom data fails.
        /// </summary>
        private List<ColorizeScheme> GetColorSchemes()
        {
            var schemes = new List<ColorizeScheme>();
            schemes.AddRange(GetDefaultColorSchemes());

            try
            {
                // Custom schemes must be in the list before the masks are loaded, because the
                // loaders find schemes by name in it. An exception during custom parsing skips
                // both mask loaders and is shown in ExceptionBox.
                schemes.AddRange(GetCustomColorSchemes());
                LoadColorSchemeDocumentTitleMasks(schemes);
                LoadColorSchemeViewTitleMasks(schemes);
            }
            catch (Exception exception)
            {
                ExceptionBox.Show(exception);
            }

            return schemes;
        }

        /// <summary>
        /// Background and text color strings for one built-in rule, passed unchanged to
        /// ColorizeScheme.AddColor.
        /// </summary>
        private class ColorPair
        {
            public ColorPair(string backgroundColor, string textColor)
            {
                BackgroundColor = backgroundColor;
                TextColor = textColor;
            }

            public string BackgroundColor { get; }

            public string TextColor { get; }
        }

        /// <summary>
        /// Iterator whose schemes are built when GetColorSchemes enumerates it. The explicit
        /// schemes, where each background has its own text color, are yielded before the dark
        /// schemes.
        /// </summary>
        private IEnumerable<ColorizeScheme> GetDefaultColorSchemes()
        {
            #region Explicit

            var explicitSchemes = new Dictionary<string, List<ColorPair>>();
            // Each explicit list holds ten background/text pairs; the capacity argument of 10 only
            // preallocates.
            explicitSchemes.Add("Rainbow Pastels", new List<ColorPair>(10)
            {
                new ColorPair("#FFB7B2", "#000000"),
                new ColorPair("#E2F0CB", "#000000"),
                new ColorPair("#C7CEEA", "#000000"),
                new ColorPair("#B5EAD7", "#000000"),
                new ColorPair("#FFDAC1", "#000000"),
                new ColorPair("#D77BFF", "#f5f5f5"),
                new ColorPair("#FF857A", "#f5f5f5"),
                new ColorPair("#A8E6A0", "#000000"),
                new ColorPair("#9AB7FF", "#000000"),
                new ColorPair("#D4A5A5", "#000000")
            });

            explicitSchemes.Add("Blissful June", new List<ColorPair>(10)
            {
                new ColorPair("#9BC6D3", "#000000"),
                new ColorPair("#A6D6C3", "#000000"),
                new ColorPair("#CBDDC3", "#000000"),
                new ColorPair("#E8E3CC", "#000000"),
                new ColorPair("#EAE8DF", "#000000"),
                new ColorPair("#F5D3D6", "#000000"),
                new ColorPair("#FFB347", "#000000"),
                new ColorPair("#7EC4A8", "#000000"),
                new ColorPair("#D4C9A5", "#000000"),
                new ColorPair("#E6B8B8", "#000000")
            });

            explicitSchemes.Add("Pink & Blue Pastels Set", new List<ColorPair>(10)
            {
                new ColorPair("#FEE9F0", "#000000"),
                new ColorPair("#FDD5E8", "#000000"),
                new ColorPair("#B9CBED", "#000000"),
                new ColorPair("#C8E4F4", "#000000"),
                new ColorPair("#FFB6D9", "#000000"),
                new ColorPair("#A5BEF2", "#000000"),
                new ColorPair("#FF9CC7", "#000000"),
                new ColorPair("#8AA8E0", "#000000"),
                new ColorPair("#E4C1F9", "#000000"),
                new ColorPair("#D9A3C3", "#000000")
            });

            explicitSchemes.Add("Bright Advice", new List<ColorPair>(10)
            {
                new ColorPair("#FFD83B", "#000000"),
                new ColorPair("#D94F4A", "#000000"),
                new ColorPair("#611ACA", "#F5F5F5"),
                new ColorPair("#E53271", "#F5F5F5"),
                new ColorPair("#0066DD", "#F5F5F5"),
                new ColorPair("#FFAA00", "#000000"),
                new ColorPair("#00D1A7", "#000000"),
                new ColorPair("#8A2BE2", "#F5F5F5"),
                new ColorPair("#00C472", "#000000"),
                new ColorPair("#CC00CC", "#F5F5F5")
            });

            explicitSchemes.Add("Dullest Pastels", new List<ColorPair>(10)
            {
                new ColorPair("#7DB08D", "#000000"),
                new ColorPair("#6B5E8F", "#F5F5F5"),
                new ColorPair("#8F5E7E", "#F5F5F5"),
                new ColorPair("#CAAEA4", "#000000"),
                new ColorPair("#D5CEBD", "#000000"),
                new ColorPair("#9DB6C6", "#000000"),
                new ColorPair("#4A7559", "#F5F5F5"),
                new ColorPair("#6E639B", "#F5F5F5"),
                new ColorPair("#D49BB6", "#000000"),
                new ColorPair("#7A6363", "#F5F5F5")
            });

            explicitSchemes.Add("Happy Like Pastels", new List<ColorPair>(10)
            {
                new ColorPair("#F9DEDF", "#000000"),
                new ColorPair("#9ED2F6", "#000000"),
                new ColorPair("#F9DFC7", "#000000"),
                new ColorPair("#F6F5F0", "#000000"),
                new ColorPair("#9DDCE0", "#000000"),
                new ColorPair("#B8AFEF", "#000000"),
                new ColorPair("#F8C8CA", "#000000"),
                new ColorPair("#7BB8E8", "#000000"),
                new ColorPair("#F4C99D", "#000000"),
                new ColorPair("#E6D1F2", "#000000")
            });

            explicitSchemes.Add("Endless Color", new List<ColorPair>(10)
            {
                new ColorPair("#0A39E7", "#F5F5F5"),
                new ColorPair("#00C313", "#000000"),
                new ColorPair("#FFDD00", "#000000"),
                new ColorPair("#FF3100", "#F5F5F5"),
                new ColorPair("#7E0095", "#F5F5F5"),
                new ColorPair("#FF00A2", "#F5F5F5"),
                new ColorPair("#0055FF", "#F5F5F5"),
                new ColorPair("#A8FF38", "#000000"),
                new ColorPair("#FF9500", "#000000"),
                new ColorPair("#CC00CC", "#F5F5F5")
            });

            explicitSchemes.Add("Indian Festive Colors", new List<ColorPair>(10)
            {
                new ColorPair("#DC26D2", "#F5F5F5"),
                new ColorPair("#FFCA05", "#000000"),
                new ColorPair("#2600DC", "#F5F5F5"),
                new ColorPair("#EE2D26", "#F5F5F5"),
                new ColorPair("#00A550", "#F5F5F5"),
                new ColorPair("#C85F00", "#000000"),
                new ColorPair("#9400D3", "#F5F5F5"),
                new ColorPair("#FF1493", "#F5F5F5"),
                new ColorPair("#00CED1", "#000000"),
                new ColorPair("#4B0082", "#F5F5F5")
            });

            // Each explicit scheme is created with false as the second constructor argument,
            // unlike user schemes, and receives its pairs in list order.
            foreach (KeyValuePair<string, List<ColorPair>> schemeColors in explicitSchemes)
            {
                var scheme = new ColorizeScheme(schemeColors.Key, false);
                foreach (var colorPair in schemeColors.Value)
                {
                    scheme.AddColor(colorPair.BackgroundColor, colorPair.TextColor);
                }

                yield return scheme;
            }
            #endregion

            #region Dark colors
            // Dark schemes store backgrounds only; all their rules share one text color supplied
            // in the loop below.
            var darkSchemes = new Dictionary<string, List<string>>();
            darkSchemes.Add("Dark Rainbow Gradient (Dark Theme)", new List<string>(10)
            {
                "#020C3B",
                "#7A4E00",
                "#5C0A56",
                "#1E6E00",
                "#A87B00",
                "#2C0054",
                "#8F0000",
                "#3258C3",
                "#664B00",
                "#4A0072"
            });
            darkSchemes.Add("Gentle Night (Dark Theme)", new List<string>(10)
            {
                "#040F36",
                "#7E254E",
                "#C77D33",
                "#3258C3",
                "#31115A",
                "#0A1B5F",
                "#A8326D",
                "#546C6A",
                "#4A76D1",
                "#5E1A7A"
            });
            darkSchemes.Add("Chill In The Night (Dark Theme)", new List<string>(10)
            {
                "#203960",
                "#E74C3C",
                "#8B8F8F",
                "#27AE60",
                "#2C2853",
                "#8A5500",
                "#2C5673",
                "#9B59B6",
                "#1A1F4B",
                "#16A085"
            });
            darkSchemes.Add("Dark Samurai (Dark Theme)", new List<string>(10)
            {
                "#8E3C2E",
                "#3A5F0B",
                "#866B56",
                "#2F2B3A",
                "#5C5440",
                "#B22222",
                "#546C6A",
                "#8B4513",
                "#404E5B",
                "#5A4A42"
            });

            foreach (KeyValuePair<string, List<string>> schemeColors in darkSchemes)
            {
                var scheme = new ColorizeScheme(schemeColors.Key, false);
                // Passes the whole background list together with a single text color string.
                scheme.AddColors(schemeColors.Value, "#f5f5f5");
                yield return scheme;
            }
            #endregion
        }

        /// <summary>
        /// Parses each stored custom scheme string. Empty entries and entries with nothing after
        /// the name are skipped, and a scheme whose parsing yields no rule is dropped.
        /// </summary>
        private IEnumerable<ColorizeScheme> GetCustomColorSchemes()
        {
            foreach (var customColorizeScheme in CustomColorizeSchemes)
            {
                if (string.IsNullOrEmpty(customColorizeScheme))
                    continue;
                var splitted = customColorizeScheme.Split(',');
                // Splitting on commas gives the scheme name as element 0 and the color entries
                // after it, so an entry holding just "Name" has length 1 and is skipped.
                if (splitted.Length <= 1)
                    continue;

                var schemeName = splitted[0];
                var schemeRules = new List<ColorRule>();

                // Если это старый вариант цветовой схемы
                if (splitted.Skip(1).Any(s => s.StartsWith("T")))
                {
                    // In this format the text color is the first entry starting with T, as in
                    // "Name,<color>,<color>,T<color>". With the T removed it becomes the text
                    // color shared by every rule, and if it does not parse to a Color the whole
                    // scheme is skipped.
                    if (!(ColorConverter.ConvertFromString(splitted.Skip(1).First(s => s.StartsWith("T")).Substring(1)) is Color schemeTextColor))
                        continue;
                    // Every other entry becomes one rule with the shared text color. A string the
                    // converter rejects raises an exception that ends loading in GetColorSchemes.
                    foreach (var item in splitted.Skip(1))
                    {
                        if (item.StartsWith("T"))
                            continue;
                        if (ColorConverter.ConvertFromString(item) is Color schemeBackgroundColor)
                        {
                            schemeRules.Add(new ColorRule(schemeBackgroundColor, schemeTextColor));
                        }
                    }
                }
                else
                {
                    foreach (var item in splitted.Skip(1))
                    {
                        // In the current format each entry is "background|text". Entries without a
                        // pipe are ignored, and only the first two parts are read.
                        if (!item.Contains("|"))
                            continue;
                        if (ColorConverter.ConvertFromString(item.Split('|')[0]) is Color schemeBackgroundColor
                            && ColorConverter.ConvertFromString(item.Split('|')[1]) is Color schemeTextColor)
                        {
                            schemeRules.Add(new ColorRule(schemeBackgroundColor, schemeTextColor));
                        }
                    }
                }

                // Rules are collected first, and the scheme is created only if at least one
                // exists, so no empty custom scheme reaches the collection.
                if (!schemeRules.Any())
                    continue;
                var scheme = new ColorizeScheme(schemeName, true);
                foreach (var schemeRule in schemeRules)
                {
                    scheme.ColorRules.Add(schemeRule);
                }

                yield return scheme;
            }
        }

        /// <summary>
        /// Applies stored document-title masks to schemes by name and rule position. For
        /// "Mine|A|B", the first two rules of scheme Mine get masks A and B, and masks beyond the
        /// rule count are dropped. Each entry is parsed in its own try, so one bad entry does not
        /// stop the rest.
        /// </summary>
        private void LoadColorSchemeDocumentTitleMasks(IReadOnlyCollection<ColorizeScheme> schemes)
        {
            foreach (string projectTabMask in CustomColorizeSchemeTitleMasks)
            {
                if (string.IsNullOrEmpty(projectTabMask))
                    continue;
                try
                {
                    var splitted = projectTabMask.Split('|');
                    // An entry without a pipe carries only a name and no masks. "Name|" splits
                    // into two parts, so it assigns an empty mask to rule 0.
                    if (splitted.Length <= 1)
                        continue;
                    var schemeName = splitted[0];
                    // Names are compared exactly. Entries for schemes that are not in the list are
                    // skipped, and with duplicate names only the first scheme receives the masks.
                    var scheme = schemes.FirstOrDefault(s => s.Name == schemeName);
                    if (scheme == null)
                        continue;
                    var masks = splitted.Skip(1).ToList();
                    for (var i = 0; i < masks.Count; i++)
                    {
                        if (scheme.ColorRules.Count > i)
                            scheme.ColorRules[i].DocumentNameMask = masks[i];
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Same parsing for family document-title masks, which set FamilyDocumentNameMask
            // instead.
            foreach (string familyTabMask in FamilyCustomColorizeSchemeTitleMasks)
            {
                if (string.IsNullOrEmpty(familyTabMask))
                    continue;
                try
                {
                    var splitted = familyTabMask.Split('|');
                    if (splitted.Length <= 1)
                        continue;
                    var schemeName = splitted[0];
                    var scheme = schemes.FirstOrDefault(s => s.Name == schemeName);
                    if (scheme == null)
                        continue;
                    var masks = splitted.Skip(1).ToList();
                    for (var i = 0; i < masks.Count; i++)
                    {
                        if (scheme.ColorRules.Count > i)
                            scheme.ColorRules[i].FamilyDocumentNameMask = masks[i];
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Uses the same name-and-position matching as LoadColorSchemeDocumentTitleMasks, applied
        /// to view-title masks, first for project tabs and then for family tabs.
        /// </summary>
        private void LoadColorSchemeViewTitleMasks(IReadOnlyCollection<ColorizeScheme> schemes)
        {
            foreach (string projectTabMask in CustomColorizeSchemeViewTitleMasks)
            {
                if (string.IsNullOrEmpty(projectTabMask))
                    continue;
                try
                {
                    var splitted = projectTabMask.Split('|');
                    if (splitted.Length <= 1)
                        continue;
                    var schemeName = splitted[0];
                    var scheme = schemes.FirstOrDefault(s => s.Name == schemeName);
                    if (scheme == null)
                        continue;
                    var masks = splitted.Skip(1).ToList();
                    for (var i = 0; i < masks.Count; i++)
                    {
                        if (scheme.ColorRules.Count > i)
                            scheme.ColorRules[i].ViewNameMask = masks[i];
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Family view masks use the same format and set FamilyViewNameMask on rules of
            // matching index.
            foreach (string familyTabMask in FamilyCustomColorizeSchemeViewTitleMasks)
            {
                if (string.IsNullOrEmpty(familyTabMask))
                    continue;
                try
                {
                    var splitted = familyTabMask.Split('|');
                    if (splitted.Length <= 1)
                        continue;
                    var schemeName = splitted[0];
                    var scheme = schemes.FirstOrDefault(s => s.Name == schemeName);
                    if (scheme == null)
                        continue;
                    var masks = splitted.Skip(1).ToList();
                    for (var i = 0; i < masks.Count; i++)
                    {
                        if (scheme.ColorRules.Count > i)
                            scheme.ColorRules[i].FamilyViewNameMask = masks[i];
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
        
        /// <summary>
        /// Chooses the default tab backgrounds and the preview backdrop for the current UI theme,
        /// then announces every preview property that depends on them.
        /// </summary>
        private void SwitchTabBackgroundBrushes()
        {
            // Only the Dark theme selects the dark brushes; any other theme value uses the light
            // ones.
            var isDarkTheme = UIThemeManager.CurrentTheme == UITheme.Dark;

            _defaultInactiveTabBackground = isDarkTheme ? (SolidColorBrush)new BrushConverter().ConvertFrom("#454f61") : (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
            _defaultActiveTabBackground = isDarkTheme ? (SolidColorBrush)new BrushConverter().ConvertFrom("#222933") : Brushes.White;

            // The tab background properties fall back to the fields just replaced, so they are
            // re-announced after the change.
            OnPropertyChanged(nameof(ColorizePreviewFirstTabBackground));
            OnPropertyChanged(nameof(ColorizePreviewSecondTabBackground));
            OnPropertyChanged(nameof(ColorizePreviewThirdTabBackground));

            OnPropertyChanged(nameof(ColorizePreviewFirstTabTextColor));
            OnPropertyChanged(nameof(ColorizePreviewSecondTabTextColor));
            OnPropertyChanged(nameof(ColorizePreviewThirdTabTextColor));

            // SecondPreviewBackground and PreviewBackground reuse the same inactive and active
            // default brushes as the preview tabs.
            SecondPreviewBackground = _defaultInactiveTabBackground;
            OnPropertyChanged(nameof(SecondPreviewBackground));
            PreviewBackground = _defaultActiveTabBackground;
            OnPropertyChanged(nameof(PreviewBackground));
            TopPreviewBackground = isDarkTheme ? (SolidColorBrush)new BrushConverter().ConvertFrom("#3b4453") : (SolidColorBrush)new BrushConverter().ConvertFrom("#f5f5f5");
            OnPropertyChanged(nameof(TopPreviewBackground));

            OnPropertyChanged(nameof(ColorizePreviewInactiveTabOpacity));
            OnPropertyChanged(nameof(PreviewActiveTabHeight));
        }

        /// <summary>
        /// Called after any change that can alter the preview. It re-announces all tab backgrounds,
        /// border thicknesses, border brushes, text colors, opacity and height, whether or not each
        /// one changed. Bindings then re-read the getters, which decide between project and family
        /// values.
        /// </summary>
        private void RaiseColorizePreviewPropertiesChanged()
        {
            OnPropertyChanged(nameof(ColorizePreviewFirstTabBackground));
            OnPropertyChanged(nameof(ColorizePreviewSecondTabBackground));
            OnPropertyChanged(nameof(ColorizePreviewThirdTabBackground));

            OnPropertyChanged(nameof(ColorizePreviewActiveBorderThickness));
            OnPropertyChanged(nameof(ColorizePreviewInactiveBorderThickness));

            OnPropertyChanged(nameof(ColorizePreviewFirstBorderBrush));
            OnPropertyChanged(nameof(ColorizePreviewSecondBorderBrush));
            OnPropertyChanged(nameof(ColorizePreviewThirdBorderBrush));

            OnPropertyChanged(nameof(ColorizePreviewFirstTabTextColor));
            OnPropertyChanged(nameof(ColorizePreviewSecondTabTextColor));
            OnPropertyChanged(nameof(ColorizePreviewThirdTabTextColor));

            OnPropertyChanged(nameof(ColorizePreviewInactiveTabOpacity));
            OnPropertyChanged(nameof(PreviewActiveTabHeight));
        }
    }
}
