/*
 * Tests automatic saving through the test Revit host. Each test gets a temporary user data folder
 * and writes its config values before TestRevit.Start, so the host starts with them. A model file
 * is then written to disk, opened and made the active UI document. The test raises idle events
 * until the document's save count changes or a time limit runs out. The save count is the only
 * result checked, apart from the last test, which reads the settings the service ends up with
 * after an organization XML file is placed in the same folder.
 */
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
            // The returned folder is also where the model files and the organization config are
            // written.
            var folder = TestFolders.UseTemporaryUserData();
            UserConfigFile.SetValue("Revit", "IsEnabledAutoSaver", "True", true);
            // A zero interval is written before Start, so the host starts with it.
            UserConfigFile.SetValue("Revit", "AutoSaveInterval", "0", true);
            var uiApplication = TestRevit.Start();
            var document = OpenModel(uiApplication, Path.Combine(folder, "Model.rvt"));

            // The document is changed before waiting. The read-only test below does the same, so
            // the only difference between the two is the read-only flag.
            uiApplication.Application.ChangeDocument(document);
            WaitForSave(uiApplication, document);

            // Exactly one save is expected. WaitForSave stops polling as soon as the count leaves
            // 0, so a later save would need more idle events.
            Assert.Equal(1, document.SaveCount);
        }

        [Fact]
        public void AutoSaveTurnedOnAfterStartSavesOpenModel()
        {
            var folder = TestFolders.UseTemporaryUserData();
            UserConfigFile.SetValue("Revit", "IsEnabledAutoSaver", "False", true);
            UserConfigFile.SetValue("Revit", "AutoSaveInterval", "0", true);
            var uiApplication = TestRevit.Start();
            var document = OpenModel(uiApplication, Path.Combine(folder, "Model.rvt"));
            // This change is made while auto save is still off.
            uiApplication.Application.ChangeDocument(document);

            // Auto save is switched on through the running service, not the config file. The
            // document is then changed again after the switch.
            ModPlus.AutoSaveService.IsEnabledAutosave = true;
            uiApplication.Application.ChangeDocument(document);
            WaitForSave(uiApplication, document);

            Assert.Equal(1, document.SaveCount);
        }

        [Fact]
        public void ReadOnlyDocumentIsNotSaved()
        {
            var folder = TestFolders.UseTemporaryUserData();
            UserConfigFile.SetValue("Revit", "IsEnabledAutoSaver", "True", true);
            UserConfigFile.SetValue("Revit", "AutoSaveInterval", "0", true);
            var uiApplication = TestRevit.Start();
            File.WriteAllText(Path.Combine(folder, "Model.rvt"), "model");
            // This is the same as OpenModel, except that IsReadOnly is set on the document before
            // it is opened.
            var document = uiApplication.Application.OpenDocument(new Document("Model", Path.Combine(folder, "Model.rvt")) { IsReadOnly = true });
            uiApplication.ActiveUIDocument = new UIDocument(document);

            uiApplication.Application.ChangeDocument(document);
            // There is no early exit here. All 15 idle rounds, 100 ms apart (about 1.5 s), run in
            // full, because a count of 0 cannot end this loop the way it ends WaitForSave.
            for (var i = 0; i < 15; i++)
            {
                uiApplication.RaiseIdling();
                System.Threading.Thread.Sleep(100);
            }

            Assert.Equal(0, document.SaveCount);
        }

        [Fact]
        public void OrganizationSettingsInRangeOverrideUserSettings()
        {
            var folder = TestFolders.UseTemporaryUserData();
            // These user values are what the organization file competes with: interval 30 and 7
            // backups.
            UserConfigFile.SetValue("Revit", "AutoSaveInterval", "30", true);
            UserConfigFile.SetValue("Revit", "BackupsCount", "7", true);
            // The organization file asks for Interval 10 and BackupsCount 500. It is written
            // before Start, so it is in place when the host starts.
            File.WriteAllText(
                Path.Combine(folder, "OrganizationConfig.xml"),
                "<Config><AutoSaveService><Interval>10</Interval><BackupsCount>500</BackupsCount></AutoSaveService></Config>");

            TestRevit.Start();

            var service = ModPlus.AutoSaveService;
            // The organization's 10 replaces the user's 30, and the interval becomes locked. The
            // 500 is not applied, so the user's 7 stays and the backups count remains editable.
            Assert.Equal((10, false, 7, true), (service.Interval, service.IsEnabledChangeInterval, service.BackupsCount, service.IsEnabledChangeBackupsCount));
        }

        private static void WaitForSave(UIApplication uiApplication, Document document)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls until the first save or until 10000 ms pass. On timeout it returns silently,
            // and the caller's assertion on SaveCount reports the failure.
            while (document.SaveCount == 0 && stopwatch.ElapsedMilliseconds < 10000)
            {
                // Each round raises one idle event and then sleeps 100 ms, so at most about 100
                // rounds fit in the limit.
                uiApplication.RaiseIdling();
                System.Threading.Thread.Sleep(100);
            }
        }

        private static Document OpenModel(UIApplication uiApplication, string pathName)
        {
            // A real file is created at the path first, so the document refers to a model file
            // that exists on disk.
            File.WriteAllText(pathName, "model");
            // The document name is the file name without its extension, for example Model for
            // Model.rvt.
            var document = uiApplication.Application.OpenDocument(new Document(Path.GetFileNameWithoutExtension(pathName), pathName));
            // The new UIDocument becomes the active one, so the host treats this model as current.
            uiApplication.ActiveUIDocument = new UIDocument(document);
            return document;
        }
    }
}
