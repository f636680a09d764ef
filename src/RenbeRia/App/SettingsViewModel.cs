using System;
using Autodesk.Revit.UI;
using ModPlusAPI;
using ModPlusAPI.Mvvm;
using RenbeRia.Enums;
using RenbeRia.Models.Internal;
using RenbeRia.Services.Internal;

namespace RenbeRia.App;

/// <summary>
/// Настройки частей надстройки, которые показывает окно настроек
/// </summary>
internal class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Reads the current values once. Settings of a service that does not exist stay null, and
    /// ApplySettings skips that service.
    /// </summary>
    public SettingsViewModel(SettingsWindow window)
    {
        Owner = window;
        TabsSettings = ModPlus.TabsService?.Settings;
        AutoSaveService = ModPlus.AutoSaveService;
        SaveNotifierSettings = ModPlus.SaveNotifierService?.LoadSettings();
        SyncNotifierSettings = ModPlus.SyncNotifierService?.LoadSettings();
        BuiltInCommandsSettings = BuiltInCommandsService.LoadSettings();
        // The command list depends on the current Revit theme, dark or not.
        BuiltInCommandsSettings.FillDisplayCommands(UIThemeManager.CurrentTheme == UITheme.Dark);
        TabHeaderDisplayMode = RibbonBuilder.TabHeaderDisplayMode;
        FollowRevitTheme = PluginThemeSyncService.FollowRevitTheme;
        NewYearDecoration = RegistryUtils.GetValue<bool>("NewYearDecoration");
    }

    /// <summary>
    /// Окно настроек (параметр команд, которым нужно окно-владелец)
    /// </summary>
    public SettingsWindow Owner { get; }

    /// <summary>
    /// Настройки вкладок документов (null, если служба вкладок не создана)
    /// </summary>
    public TabsSettings TabsSettings { get; }

    /// <summary>
    /// Служба автосохранения с ее настройками
    /// </summary>
    public AutoSaveService AutoSaveService { get; }

    /// <summary>
    /// Настройки напоминания о сохранении
    /// </summary>
    public SaveNotifierSettings SaveNotifierSettings { get; }

    /// <summary>
    /// Настройки напоминания о синхронизации
    /// </summary>
    public SyncNotifierSettings SyncNotifierSettings { get; }

    /// <summary>
    /// Настройки встроенных команд
    /// </summary>
    public BuiltInCommandsSettings BuiltInCommandsSettings { get; }

    /// <summary>
    /// Варианты положения панели встроенных команд
    /// </summary>
    public Array BuiltInCommandPositions => Enum.GetValues(typeof(BuiltInCommandPosition));

    /// <summary>
    /// Варианты документов для автосохранения
    /// </summary>
    public Array AutosaveDocuments => Enum.GetValues(typeof(AutosaveDocument));

    /// <summary>
    /// Варианты заголовка вкладки ModPlus
    /// </summary>
    public Array TabHeaderModes => Enum.GetValues(typeof(RibbonBuilder.TabHeaderMode));

    /// <summary>
    /// Заголовок вкладки ModPlus
    /// </summary>
    public RibbonBuilder.TabHeaderMode TabHeaderDisplayMode { get; set; }

    /// <summary>
    /// Тема плагинов следует теме Revit
    /// </summary>
    public bool FollowRevitTheme { get; set; }

    /// <summary>
    /// Новогоднее оформление
    /// </summary>
    public bool NewYearDecoration { get; set; }

    /// <summary>
    /// Сохранить настройки и применить их к работающим частям
    /// </summary>
    public void ApplySettings()
    {
        // The flag is set only for the duration of the apply. The finally block clears it even
        // when a save or Initialize throws, so it never stays set.
        ModPlus.IsSettingsApplied = true;
        try
        {
            // For each service the settings are stored first and Initialize runs after. The pair
            // is skipped when the settings were null at construction.
            if (TabsSettings != null)
            {
                ModPlus.TabsService.SaveSettings(TabsSettings);
                ModPlus.TabsService.Initialize();
            }

            if (SaveNotifierSettings != null)
            {
                ModPlus.SaveNotifierService.SaveSettings(SaveNotifierSettings);
                ModPlus.SaveNotifierService.Initialize();
            }

            if (SyncNotifierSettings != null)
            {
                ModPlus.SyncNotifierService.SaveSettings(SyncNotifierSettings);
                ModPlus.SyncNotifierService.Initialize();
            }

            BuiltInCommandsService.SaveSettings(BuiltInCommandsSettings);
            BuiltInCommandsService.SetSettings(BuiltInCommandsSettings);

            // The tab header is reapplied only when the mode actually changed.
            if (RibbonBuilder.TabHeaderDisplayMode != TabHeaderDisplayMode)
            {
                RibbonBuilder.TabHeaderDisplayMode = TabHeaderDisplayMode;
                RibbonBuilder.ApplyTabHeader();
            }

            // Syncs with the current Revit theme on every apply, whether or not the option was
            // changed.
            PluginThemeSyncService.FollowRevitTheme = FollowRevitTheme;
            PluginThemeSyncService.SyncWithRevitTheme(UIThemeManager.CurrentTheme == UITheme.Dark);

            // Both calls are null-conditional: without the decoration service, this option has no
            // effect here.
            if (NewYearDecoration)
                ModPlus.NewYearDecorationService?.Enable();
            else
                ModPlus.NewYearDecorationService?.Disable();
        }
        finally
        {
            ModPlus.IsSettingsApplied = false;
        }
    }
}
