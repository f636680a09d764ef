/*
 * Checks how the plugin style follows Revit's light and dark theme. UIThemeManager.CurrentTheme is
 * static, so each test sets it to Light before startup and resets it to Light at the end.
 */
namespace RenbeRia.Tests
{
    using Autodesk.Revit.UI;
    using ModPlusAPI;
    using Xunit;

    public class PluginThemeTests
    {
        [Fact]
        public void PluginStyleFollowsRevitThemeAndRemembersChoice()
        {
            TestFolders.UseTemporaryUserData();
            UIThemeManager.CurrentTheme = UITheme.Light;
            var uiApplication = TestRevit.Start();

            uiApplication.RaiseThemeChanged(UITheme.Dark);
            // Switching to dark selects AutodeskDark and stores the light-theme style, LightBlue,
            // so it can be restored later.
            Assert.Equal("AutodeskDark", Variables.PluginStyle);
            Assert.Equal("LightBlue", UserConfigFile.GetValue("Revit", "PluginStyleForLightRevitTheme"));

            // A style chosen while the theme is dark is expected back on the next switch to dark.
            Variables.PluginStyle = "DarkBlue";
            uiApplication.RaiseThemeChanged(UITheme.Light);
            Assert.Equal("LightBlue", Variables.PluginStyle);

            uiApplication.RaiseThemeChanged(UITheme.Dark);
            Assert.Equal("DarkBlue", Variables.PluginStyle);
            UIThemeManager.CurrentTheme = UITheme.Light;
        }

        [Fact]
        public void PluginStyleStaysWhenFollowingIsOff()
        {
            TestFolders.UseTemporaryUserData();
            // Written before startup so the add-in reads following as off. The light-theme style
            // is then never saved and reads back as an empty string.
            UserConfigFile.SetValue("Revit", "FollowRevitTheme", "False", true);
            UIThemeManager.CurrentTheme = UITheme.Light;
            var uiApplication = TestRevit.Start();

            uiApplication.RaiseThemeChanged(UITheme.Dark);

            Assert.Equal("LightBlue", Variables.PluginStyle);
            Assert.Equal(string.Empty, UserConfigFile.GetValue("Revit", "PluginStyleForLightRevitTheme"));
            UIThemeManager.CurrentTheme = UITheme.Light;
        }
    }
}
