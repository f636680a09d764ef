/*
 * Keeps the list of Revit color schemes the user can pick from: two built-in light and dark
 * schemes, then the user's own schemes read from stored settings. It then selects the scheme that
 * matches Revit's present theme and color options, adding one built from those options if none
 * matches. The constructor first migrates an old settings file with a misspelled name, then fills
 * the list in a fixed order: system schemes, loaded schemes, then detection. Commands copy, rename
 * or remove the current scheme. ApplyTheme sets Revit's UI themes and color options from the
 * current scheme, and Save stores only the non-system schemes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.UI;
using RenbeRia.Enums;
using RenbeRia.Models.Internal;
using RenbeRia.Utils;
using ModPlusAPI;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Services;
using ModPlusStyle.Controls;
using ModPlusStyle.Controls.Dialogs;
using Color = System.Windows.Media.Color;

namespace RenbeRia.ViewModels.Internal
{
    /// <summary>
    /// Acts as an observable context, so views bound to CurrentColorScheme and
    /// IsEnabledRenameScheme refresh through the property-change notifications it raises.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RevitColorSchemesContext : ObservableObject
    {
        /// <summary>
        /// Created once in the constructor and used by Load and Save under the same key,
        /// "ColorSchemes", so loaded and saved lists match.
        /// </summary>
        private readonly UserSettingsService _userSettingsService;
        /// <summary>
        /// DetectCurrentColorScheme writes this field directly and bypasses the setter, so that
        /// method raises the change notification itself.
        /// </summary>
        private RevitColorScheme _currentColorScheme;

        public RevitColorSchemesContext()
        {
            // Migration failures are swallowed, so a locked or unreadable old file never stops the
            // context from being built.
            try
            {
                var oldFile = Path.Combine(Constants.UserDataDirectory, $"RevitColorShemes.xml");
                if (File.Exists(oldFile))
                {
                    // Fix typo
                    FixTypo(oldFile);
                    // FixTypo has already rewritten the file when this runs. If a file with the
                    // new name already exists, File.Move throws, the catch below ignores it, and
                    // the old file stays where it is.
                    File.Move(oldFile, Path.Combine(Constants.UserDataDirectory, $"RevitColorSchemes.xml"));
                }
            }
            catch
            {
                // ignore
            }
            
            // Created only after the migration step.
            _userSettingsService = new UserSettingsService("RevitColorSchemes");
            ColorSchemes = new ObservableCollection<RevitColorScheme>();
            // Order matters: the system schemes take indexes 0 and 1, and loaded schemes follow
            // them. Detection runs last so it can also match loaded schemes, and it inserts an
            // unmatched scheme at index 2.
            AddSystemSchemes();
            Load();
            DetectCurrentColorScheme();
        }

        public ObservableCollection<RevitColorScheme> ColorSchemes { get; }

        public RevitColorScheme CurrentColorScheme
        {
            get => _currentColorScheme;
            set
            {
                // Uses reference equality, so assigning the same instance does nothing, while a
                // different instance with identical values still notifies.
                if (ReferenceEquals(_currentColorScheme, value)) return;
                _currentColorScheme = value;
                OnPropertyChanged();
                // Rename availability depends on the current scheme, so it is re-announced with
                // each change.
                OnPropertyChanged(nameof(IsEnabledRenameScheme));
            }
        }

        public bool IsVisibleThemeSelection => true;

        public ICommand NewSchemeCommand =>
        new AsyncCommand<ModPlusWindow>(win =>
            SafeExecute.ExecuteAsync(async () =>
            {
                var name = await DialogManager.ShowInputAsync(
                    win, Language.GetItem("RevitDlls", "cs4"), null,
                    new MetroDialogSettings
                    {
                        AffirmativeButtonText = Language.GetCommonItem("accept"),
                        NegativeButtonText = Language.GetCommonItem("cancel")
                    });
                // A cancelled dialog or empty input adds nothing. Duplicate names are not checked.
                if (!string.IsNullOrEmpty(name))
                {
                    // The new scheme starts as a copy of every theme and color value of the
                    // current scheme. IsSystem is false, so it can be renamed, removed and saved.
                    var scheme = new RevitColorScheme
                    {
                        IsSystem = false,
                        Name = name,
                        Theme = CurrentColorScheme.Theme,
                        CanvasTheme = CurrentColorScheme.CanvasTheme,
                        BackgroundColor = CurrentColorScheme.BackgroundColor,
                        SelectionColor = CurrentColorScheme.SelectionColor,
                        SelectionSemitransparent = CurrentColorScheme.SelectionSemitransparent,
                        PreselectionColor = CurrentColorScheme.PreselectionColor,
                        AlertColor = CurrentColorScheme.AlertColor,
                        CalculatingColor = CurrentColorScheme.CalculatingColor,
                        EditingColor = CurrentColorScheme.EditingColor
                    };
                    ColorSchemes.Add(scheme);
                    // Selected through the setter, so bound views see the new scheme and rename
                    // becomes enabled.
                    CurrentColorScheme = scheme;
                }
            })
        );

        public ICommand RenameSchemeCommand =>
        new AsyncCommand<ModPlusWindow>(win =>
            SafeExecute.ExecuteAsync(async () =>
            {
                // DefaultText pre-fills the dialog with the current name.
                var name = await DialogManager.ShowInputAsync(
                    win, Language.GetItem("RevitDlls", "cs4"), null,
                    new MetroDialogSettings
                    {
                        DefaultText = CurrentColorScheme.Name,
                        AffirmativeButtonText = Language.GetCommonItem("accept"),
                        NegativeButtonText = Language.GetCommonItem("cancel")
                    });
                // Renames the current object in place. The new name is persisted only when Save
                // runs and only for non-system schemes.
                if (!string.IsNullOrEmpty(name))
                    CurrentColorScheme.Name = name;
            })
        );

        /// <summary>
        /// This reads CurrentColorScheme without a null check. The constructor's detection step
        /// always leaves a scheme selected.
        /// </summary>
        public bool IsEnabledRenameScheme => 
            !CurrentColorScheme.IsSystem;

        /// <summary>
        /// The can-execute predicate blocks removal of system schemes. Because indexes 0 and 1 are
        /// always system schemes, First() after removal selects the built-in light scheme.
        /// </summary>
        public ICommand RemoveScheme =>
        new RelayCommand(() => SafeExecute.Execute(() =>
        {
            ColorSchemes.Remove(CurrentColorScheme);
            CurrentColorScheme = ColorSchemes.First();
        }), _ => !CurrentColorScheme.IsSystem);

        public void ApplyTheme()
        {
            // Both the UI theme and the canvas theme map Dark to UITheme.Dark and anything else to
            // UITheme.Light.
            UIThemeManager.CurrentTheme = CurrentColorScheme.Theme == RevitTheme.Dark ? UITheme.Dark : UITheme.Light;
            UIThemeManager.CurrentCanvasTheme = CurrentColorScheme.CanvasTheme == RevitTheme.Dark
                ? UITheme.Dark
                : UITheme.Light;

            // Each scheme color is converted with ToRevitColor and assigned to Revit's color
            // options object. Semitransparency is copied as a plain flag.
            var colorOptions = Autodesk.Revit.DB.ColorOptions.GetColorOptions();
            colorOptions.BackgroundColor = CurrentColorScheme.BackgroundColor.ToRevitColor();
            colorOptions.SelectionColor = CurrentColorScheme.SelectionColor.ToRevitColor();
            colorOptions.SelectionSemitransparent = CurrentColorScheme.SelectionSemitransparent;
            colorOptions.PreselectionColor = CurrentColorScheme.PreselectionColor.ToRevitColor();
            colorOptions.AlertColor = CurrentColorScheme.AlertColor.ToRevitColor();
            colorOptions.CalculatingColor = CurrentColorScheme.CalculatingColor.ToRevitColor();
            colorOptions.EditingColor = CurrentColorScheme.EditingColor.ToRevitColor();
        }

        public void Save()
        {
            // Only non-system schemes are written. The scheme that detection creates is marked
            // IsSystem, so it is never stored.
            _userSettingsService.Set(
                ColorSchemes.Where(s => !s.IsSystem).ToList(),
                nameof(ColorSchemes));
        }

        private void AddSystemSchemes()
        {
            // The name joins two localized strings with ": ". The same pattern is used for the
            // dark scheme below.
            var scheme = new RevitColorScheme
            {
                IsSystem = true,
                Name = $@"{Language.GetItem("RevitDlls", "cs6")}: {Language.GetItem("RevitDlls", "cs7")}",
                Theme = RevitTheme.Light,
                CanvasTheme = RevitTheme.Light,
                BackgroundColor = Color.FromRgb(255, 255, 255),
                SelectionColor = Color.FromRgb(0, 59, 189),
                SelectionSemitransparent = true,
                PreselectionColor = Color.FromRgb(0, 59, 189),
                AlertColor = Color.FromRgb(255, 128, 0),
                CalculatingColor = Color.FromRgb(0, 255, 255),
                EditingColor = Color.FromRgb(128, 255, 64)
            };
            ColorSchemes.Add(scheme);

            scheme = new RevitColorScheme
            {
                IsSystem = true,
                Name = $@"{Language.GetItem("RevitDlls", "cs6")}: {Language.GetItem("RevitDlls", "cs8")}",
                Theme = RevitTheme.Dark,
                CanvasTheme = RevitTheme.Dark,
                BackgroundColor = Color.FromRgb(34, 41, 51),
                SelectionColor = Color.FromRgb(72, 235, 235),
                SelectionSemitransparent = true,
                PreselectionColor = Color.FromRgb(7, 182, 248),
                AlertColor = Color.FromRgb(255, 181, 73),
                CalculatingColor = Color.FromRgb(205, 93, 223),
                EditingColor = Color.FromRgb(35, 255, 97)
            };
            ColorSchemes.Add(scheme);
        }

        /// <summary>
        /// Matches on the UI theme first, then on scheme.Match against Revit's color options. The
        /// first match in list order wins, so a system scheme takes precedence over a user copy
        /// with identical values.
        /// </summary>
        private void DetectCurrentColorScheme()
        {
            var cs = Autodesk.Revit.DB.ColorOptions.GetColorOptions();
            var theme = RevitTheme.Light;
            // The UI theme, not the canvas theme, is compared. The canvas theme is only read when
            // building the fallback scheme.
            theme = Autodesk.Revit.UI.UIThemeManager.CurrentTheme ==
                     Autodesk.Revit.UI.UITheme.Dark ?
                RevitTheme.Dark : RevitTheme.Light;
            foreach (var scheme in ColorSchemes)
            {
                if (scheme.Theme.Equals(theme))
                    if (scheme.Match(cs))
                    {
                        _currentColorScheme = scheme;
                        break;
                    }
            }

            // No scheme matched, so one is built from Revit's current values. It is marked as a
            // system scheme, so it cannot be renamed or removed and is not saved.
            if (CurrentColorScheme is null)
            {
                var scheme = new RevitColorScheme
                {
                    IsSystem = true,
                    Name = Language.GetItem("RevitDlls", "cs9"),
                    Theme = theme,
                    CanvasTheme = UIThemeManager.CurrentCanvasTheme == Autodesk.Revit.UI.UITheme.Dark
                        ? RevitTheme.Dark
                        : RevitTheme.Light,
                    BackgroundColor = cs.BackgroundColor.ToMediaColor(),
                    SelectionColor = cs.SelectionColor.ToMediaColor(),
                    SelectionSemitransparent = cs.SelectionSemitransparent,
                    PreselectionColor = cs.PreselectionColor.ToMediaColor(),
                    AlertColor = cs.AlertColor.ToMediaColor(),
                    CalculatingColor = cs.CalculatingColor.ToMediaColor(),
                    EditingColor = cs.EditingColor.ToMediaColor()
                };
                // Index 2 places it right after the two built-in schemes and before any loaded
                // ones.
                ColorSchemes.Insert(2, scheme);
                _currentColorScheme = scheme;
            }
            // Needed because the field was set directly. IsEnabledRenameScheme is not re-announced
            // here.
            OnPropertyChanged(nameof(CurrentColorScheme));
        }

        private void Load()
        {
            // Loaded schemes are appended after the system schemes in their stored order.
            var list = _userSettingsService.Get<System.Collections.Generic.List<RevitColorScheme>>("ColorSchemes");
            foreach (var revitColorScheme in list)
            {
                ColorSchemes.Add(revitColorScheme);
            }
        }

        /// <summary>
        /// Replaces every occurrence of "Sheme" with "Scheme" anywhere in the text, including
        /// element names and user-entered scheme names. For example, "RevitColorShemes" becomes
        /// "RevitColorSchemes". Read or write errors are ignored, so the constructor still attempts
        /// the move with the file's contents unchanged.
        /// </summary>
        private static void FixTypo(string filePath)
        {
            try
            {
                var text = File.ReadAllText(filePath);
                var newText = text.Replace("Sheme", "Scheme");
                File.WriteAllText(filePath, newText);
            }
            catch
            {
                // ignore
            }
        }
    }
}
