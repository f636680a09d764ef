/*
 * Checks that startup reads the menu layout and the installed-plugin list from the user data
 * folder. The test writes both XML files into a fresh temporary folder. It then starts the add-in
 * as Revit would, with OnStartup followed by one Idling event, and inspects the parsed menu
 * element and the loaded plugin list.
 */
namespace RenbeRia.Tests
{
    using System.IO;
    using System.Linq;
    using RenbeRia.Utils.Internal;
    using Xunit;

    public class MenuTests
    {
        [Fact]
        public void StartupLoadsMenuAndInstalledPluginsFromUserData()
        {
            var folder = TestFolders.UseTemporaryUserData();
            // Menu with one group that carries a SwitchableMenu attribute, which the first
            // assertion reads back from the first Group element.
            File.WriteAllText(
                Path.Combine(folder, "mpMenuRevit.xml"),
                "<Menu><Group GroupName=\"Views\" SwitchableMenu=\"Documentation\"><Function Name=\"mprSheets\"><SubFunction Name=\"mprSheetsNumber\" /></Function></Group></Menu>");
            // One plugin with one sub-command, where BuildByOrder is true and SubCommandsOrder
            // holds 1; both values are checked after loading.
            File.WriteAllText(
                Path.Combine(folder, "mpPluginsRevit.xml"),
                "<ArrayOfLoadedPlugin><LoadedPlugin><Name>mprSheets</Name><FullClassName>mprSheets.Command</FullClassName>" +
                "<SubPluginsNames><string>mprSheetsNumber</string></SubPluginsNames><SubClassNames><string>mprSheets.NumberCommand</string></SubClassNames>" +
                "<SubSmallIconsUrl><string /></SubSmallIconsUrl><SubBigIconsUrl><string /></SubBigIconsUrl><SubHelpImages><string /></SubHelpImages><BuildByOrder>true</BuildByOrder>" +
                "<SubCommandsOrder><int>1</int></SubCommandsOrder></LoadedPlugin></ArrayOfLoadedPlugin>");

            // Both files must exist before this call, because startup is where they are read.
            TestRevit.Start();

            Assert.Equal("Documentation", ModPlus.MenuXElement.Element("Group").Attribute("SwitchableMenu").Value);
            var plugin = Assert.Single(LoadPluginsUtils.LoadedPlugins);
            // Comparing one tuple shows all five values at once when any of them differs.
            Assert.Equal(("mprSheets", "mprSheets.Command", "mprSheetsNumber", true, 1), (plugin.Name, plugin.FullClassName, plugin.SubPluginsNames.Single(), plugin.BuildByOrder, plugin.SubCommandsOrder.Single()));
        }
    }
}
