/*
 * Tests hiding ribbon tabs through three pieces: the HideTabsService singleton, the
 * SetTabsVisibilityContext view model and the availability check of the command. Each test starts
 * the test host with a temporary user folder and replaces the ribbon's tabs with plain tabs whose
 * Id and Title are the given names. It then checks which tabs stay visible and what the config
 * file holds.
 */
namespace RenbeRia.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Windows;
    using ModPlusAPI;
    using RenbeRia.App;
    using RenbeRia.Services.Internal;
    using Xunit;

    public class HideTabsTests
    {
        [Fact]
        public void SavedTabsAreHiddenOnViewActivationExceptFamilyTabsInFamilies()
        {
            var uiApplication = StartWithTabs("Architecture", "Insert", "ModPlus", "Massing", "CreateFamily");
            HideTabsService.Instance.IsOn = true;
            // The saved list holds Architecture, ModPlus, Massing and CreateFamily. Insert is not
            // in it.
            HideTabsService.Instance.Save(new List<string> { "Architecture", "ModPlus", "Massing", "CreateFamily" });

            // Activating a project view hides only Architecture and Massing. ModPlus and
            // CreateFamily stay visible even though they are saved.
            uiApplication.RaiseViewActivated(new Document("Project"));
            Assert.Equal(new[] { "Insert", "ModPlus", "CreateFamily" }, VisibleTabs());

            // Visibility is reset by hand, because the project activation left Architecture and
            // Massing hidden.
            foreach (var tab in ComponentManager.Ribbon.Tabs)
                tab.IsVisible = true;
            // In a family only Massing is hidden. Architecture shows again, and CreateFamily still
            // shows.
            uiApplication.RaiseViewActivated(new Document("Family", isFamilyDocument: true));
            Assert.Equal(new[] { "Architecture", "Insert", "ModPlus", "CreateFamily" }, VisibleTabs());
        }

        [Fact]
        public void TabsVisibilityContextMovesSelectedTabsAndSavesThem()
        {
            var uiApplication = StartWithTabs("Architecture", "Insert", "Annotate");
            // Save is called without IsOn being set. The context created next starts from this
            // saved list.
            HideTabsService.Instance.Save(new List<string> { "Insert" });
            var document = new Document("Project");
            var context = new SetTabsVisibilityContext(document) { IsOn = true };
            Assert.Equal(new[] { "Insert" }, context.TabsToHide.Select(t => t.Id));

            // Annotate is selected in the list of shown tabs, moved to the hide list, and then
            // Accept stores the result.
            context.TabsToShow.First(t => t.Id == "Annotate").IsSelected = true;
            context.ToHideCommand.Execute(null);
            context.AcceptCommand.Execute(null);

            // After Accept only Architecture remains to show. The hide list is saved as
            // Insert,Annotate, in that order, and HideTabs becomes True.
            Assert.Equal(new[] { "Architecture" }, context.TabsToShow.Select(t => t.Id));
            Assert.Equal("Insert,Annotate", UserConfigFile.GetValue("Revit", "TabsToHide"));
            Assert.Equal("True", UserConfigFile.GetValue("Revit", "HideTabs"));
            // The ribbon changed without any view activation, so Accept applies the hiding at
            // once.
            Assert.Equal(new[] { "Architecture" }, VisibleTabs());
        }

        [Fact]
        public void TabsVisibilityIsAvailableOnlyInProjects()
        {
            var uiApplication = StartWithTabs();
            var availability = new SetTabsVisibilityAvailability();

            // The command is unavailable with no active UI document and unavailable in a family.
            // It is available only in a project.
            Assert.False(availability.IsCommandAvailable(uiApplication, null));
            uiApplication.ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(new Document("Family", isFamilyDocument: true));
            Assert.False(availability.IsCommandAvailable(uiApplication, null));
            uiApplication.ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(new Document("Project"));
            Assert.True(availability.IsCommandAvailable(uiApplication, null));
        }

        /// <summary>
        /// All tabs are cleared first, so each test sees only its own tabs, in the order given.
        /// </summary>
        private static Autodesk.Revit.UI.UIApplication StartWithTabs(params string[] ids)
        {
            TestFolders.UseTemporaryUserData();
            var uiApplication = TestRevit.Start();
            ComponentManager.Ribbon.Tabs.Clear();
            foreach (var id in ids)
                ComponentManager.Ribbon.Tabs.Add(new RibbonTab { Id = id, Title = id });
            return uiApplication;
        }

        /// <summary>
        /// Gives the Ids of visible tabs in ribbon order, which is why the assertions compare
        /// ordered arrays.
        /// </summary>
        private static IEnumerable<string> VisibleTabs() => ComponentManager.Ribbon.Tabs.Where(t => t.IsVisible).Select(t => t.Id);
    }
}
