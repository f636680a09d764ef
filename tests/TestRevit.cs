namespace RenbeRia.Tests
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI;

    internal static class TestRevit
    {
        /// <summary>Приложение Revit 2024 (заглушка), каким его получает OnStartup</summary>
        public static UIControlledApplication CreateApplication()
        {
            return new UIControlledApplication(new UIApplication(new Application("2024", LanguageType.English_USA)));
        }

        /// <summary>Загрузка надстройки, как в Revit: OnStartup и первое событие Idling</summary>
        public static UIApplication Start()
        {
            var application = CreateApplication();
            new ModPlus().OnStartup(application);
            // Without this call, anything the add-in defers to Idling would never run in tests.
            application.UIApplication.RaiseIdling();
            return application.UIApplication;
        }
    }
}
