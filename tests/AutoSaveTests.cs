namespace RenbeRia.Tests
{
    using System.Diagnostics;
    using System.IO;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using ModPlusAPI;
    using Xunit;

    public class AutoSaveTests
    {
        [Fact]
        public void ChangedDocumentIsSavedAfterInterval()
        {
            var folder = TestFolders.UseTemporaryUserData();
            UserConfigFile.SetValue("Revit", "IsEnabledAutoSaver", "True", true);
            UserConfigFile.SetValue("Revit", "AutoSaveInterval", "0", true);
            var uiApplication = TestRevit.Start();
            var document = OpenModel(uiApplication, Path.Combine(folder, "Model.rvt"));

            uiApplication.Application.ChangeDocument(document);
            var stopwatch = Stopwatch.StartNew();
            while (document.SaveCount == 0 && stopwatch.ElapsedMilliseconds < 10000)
            {
                uiApplication.RaiseIdling();
                System.Threading.Thread.Sleep(100);
            }

            Assert.Equal(1, document.SaveCount);
        }

        private static Document OpenModel(UIApplication uiApplication, string pathName)
        {
            File.WriteAllText(pathName, "model");
            var document = uiApplication.Application.OpenDocument(new Document(Path.GetFileNameWithoutExtension(pathName), pathName));
            uiApplication.ActiveUIDocument = new UIDocument(document);
            return document;
        }
    }
}
