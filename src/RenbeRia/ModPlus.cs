namespace RenbeRia
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Interop;
    using System.Xml.Linq;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using ModPlusAPI;
    using ModPlusStyle;
    using RenbeRia.App;
    using RenbeRia.Helpers;
    using RenbeRia.Services.Internal;
    using RenbeRia.Utils.Internal;

    /// <summary>
    /// Точка входа надстройки ModPlus в Revit
    /// </summary>
    public class ModPlus : IExternalApplication
    {
        /// <summary>
        /// Приложение Revit, доступное после первого события Idling
        /// </summary>
        public static UIApplication UiApplication { get; private set; }

        /// <summary>
        /// Приложение Revit, полученное при загрузке
        /// </summary>
        public static UIControlledApplication UiControlledApplication { get; private set; }

        /// <summary>
        /// Номер версии Revit
        /// </summary>
        public static string RevitVersion { get; private set; }

        /// <summary>
        /// Меню ModPlus для Revit (null, если его нет)
        /// </summary>
        internal static XElement MenuXElement { get; private set; }

        /// <summary>
        /// Язык интерфейса Revit
        /// </summary>
        public static LanguageType RevitLanguageType { get; private set; }

        /// <summary>
        /// Окно настроек применяет настройки
        /// </summary>
        internal static bool IsSettingsApplied { get; set; }

        /// <summary>
        /// Служба вкладок документов (null, пока не создана)
        /// </summary>
        internal static TabsService TabsService { get; private set; }

        /// <summary>
        /// Служба раскраски заголовка окна Revit
        /// </summary>
        internal static TitleColorizeService TitleColorizeService { get; private set; }

        /// <summary>
        /// Изменение выбранных элементов
        /// </summary>
        internal static SelectionMonitor SelectionMonitor { get; private set; }

        /// <summary>
        /// Напоминание о сохранении
        /// </summary>
        internal static SaveNotifierService SaveNotifierService { get; private set; }

        /// <summary>
        /// Напоминание о синхронизации
        /// </summary>
        internal static SyncNotifierService SyncNotifierService { get; private set; }

        /// <summary>
        /// Внешнее событие для выполнения действий в контексте Revit API
        /// </summary>
        internal static AutoSaverEvent RevitEvent { get; private set; }

        /// <summary>
        /// Служба автосохранения
        /// </summary>
        internal static AutoSaveService AutoSaveService { get; private set; }

        /// <summary>
        /// Новогоднее оформление вкладки ModPlus
        /// </summary>
        internal static NewYearDecorationService NewYearDecorationService { get; private set; }

        /// <summary>
        /// Сменилось меню, панели которого показаны на ленте
        /// </summary>
        public static event EventHandler SwitchableMenuChanged;

        /// <summary>
        /// Показать окно модально поверх главного окна Revit
        /// </summary>
        /// <param name="window">Окно</param>
        public static bool? ShowModal(Window window)
        {
            new WindowInteropHelper(window).Owner = Autodesk.Windows.ComponentManager.ApplicationWindow;
            return window.ShowDialog();
        }

        /// <summary>
        /// Сообщить открытым окнам ModPlus, что тема оформления плагинов изменилась
        /// </summary>
        public static void InvokeThemeChanged()
        {
            ThemeManager.ChangeTheme(Variables.PluginStyle);
        }

        /// <summary>
        /// Сообщить, что сменилось показанное на ленте меню
        /// </summary>
        internal static void InvokeSwitchableMenuChanged()
        {
            SwitchableMenuChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <inheritdoc/>
        public Result OnStartup(UIControlledApplication application)
        {
            RevitVersion = application?.ControlledApplication.VersionNumber;
            StartupLogger.Begin();
            try
            {
                StartupLogger.Run("Перенос настроек в реестре", RegistryMoveHelper.Move);
                UiControlledApplication = application;
                RevitLanguageType = application.ControlledApplication.Language;
                RevitEvent = new AutoSaverEvent();
                MenuXElement = LoadPluginsUtils.LoadMenu();
                LoadPluginsUtils.LoadedPlugins = LoadPluginsUtils.LoadPlugins();
                RunStage("Лента ModPlus", () => RibbonBuilder.CreateRibbon(application));
                AutoSaveService = StartupLogger.Run("Служба автосохранения", () => new AutoSaveService(application));
                application.Idling += OnFirstIdling;
                return StartupLogger.OnStartupFinished(Result.Succeeded);
            }
            catch (Exception exception)
            {
                return StartupLogger.OnStartupFinished(Result.Failed, exception.Message);
            }
        }

        /// <inheritdoc/>
        public Result OnShutdown(UIControlledApplication application)
        {
            SaveNotifierService?.Dispose();
            SyncNotifierService?.Dispose();
            return Result.Succeeded;
        }

        private static void OnFirstIdling(object sender, IdlingEventArgs e)
        {
            var uiApplication = (UIApplication)sender;
            UiApplication = uiApplication;
            if (AutoSaveService != null)
                AutoSaveService.UiApplication = uiApplication;
            StartupLogger.FirstIdling();
            RunStage("Раскраска заголовка", () => TitleColorizeService = new TitleColorizeService(uiApplication, UiControlledApplication));
            RunStage("Напоминание о сохранении", () =>
            {
                SaveNotifierService = new SaveNotifierService(uiApplication, UiControlledApplication);
                SaveNotifierService.Initialize();
            });
            RunStage("Напоминание о синхронизации", () =>
            {
                SyncNotifierService = new SyncNotifierService(uiApplication, UiControlledApplication);
                SyncNotifierService.Initialize();
            });
            RunStage("Вкладки документов", () =>
            {
                TabsService = new TabsService(uiApplication, UiControlledApplication);
                TabsService.Initialize();
            });
            RunStage("Встроенные команды", () =>
            {
                SelectionMonitor = new SelectionMonitor(uiApplication);
                BuiltInCommandsService.Subscribe();
            });
            RunStage("Значок лицензии", () => LicenseNotifier.Init(uiApplication));
            RunStage("Новогоднее оформление", () => NewYearDecorationService = new NewYearDecorationService(uiApplication));
            RunStage("Скрытие вкладок ленты", () => HideTabsService.Instance.Init(uiApplication));
            RunStage("Тема плагинов", () =>
            {
                PluginThemeSyncService.SyncWithRevitTheme(UIThemeManager.CurrentTheme == UITheme.Dark);
                uiApplication.ThemeChanged += (_, _) =>
                    PluginThemeSyncService.SyncWithRevitTheme(UIThemeManager.CurrentTheme == UITheme.Dark);
            });
            StartupLogger.Finish();
            uiApplication.Idling -= OnFirstIdling;
        }
    
        /// <summary>
        /// Этап загрузки: ошибка записывается в журнал и не прерывает остальные этапы
        /// </summary>
        private static void RunStage(string stageName, Action action, [CallerMemberName] string memberName = null)
        {
            try
            {
                StartupLogger.Run(stageName, action, memberName);
            }
            catch (Exception)
            {
                // записано в журнал загрузки
            }
        }
    }
}
