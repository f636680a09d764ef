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
    }
}
