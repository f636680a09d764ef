namespace RenbeRia
{
    using System;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using RenbeRia.Helpers;
    using RenbeRia.Services.Internal;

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
        /// Внешнее событие для выполнения действий в контексте Revit API
        /// </summary>
        internal static AutoSaverEvent RevitEvent { get; private set; }

        /// <inheritdoc/>
        public Result OnStartup(UIControlledApplication application)
        {
            StartupLogger.Begin();
            try
            {
                StartupLogger.Run("Перенос настроек в реестре", RegistryMoveHelper.Move);
                UiControlledApplication = application;
                RevitVersion = application.ControlledApplication.VersionNumber;
                RevitEvent = new AutoSaverEvent();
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
            return Result.Succeeded;
        }

        private static void OnFirstIdling(object sender, IdlingEventArgs e)
        {
            var uiApplication = (UIApplication)sender;
            UiApplication = uiApplication;
            StartupLogger.FirstIdling();
            StartupLogger.Finish();
            uiApplication.Idling -= OnFirstIdling;
        }
    }
}
