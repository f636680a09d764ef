/*
 * Checks startup logging and the migration of an old registry key. Each test calls OnStartup
 * directly on a new add-in object and reads RevitStartup.log under the temporary user data folder.
 * The Logs folder survives between tests, so the log can hold lines from earlier runs.
 */
namespace RenbeRia.Tests
{
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.UI;
    using Microsoft.Win32;
    using Xunit;

    public class StartupTests
    {
        [Fact]
        public void FailedStartupWritesErrorAndFinishesLog()
        {
            TestFolders.UseTemporaryUserData();

            // A null application makes startup fail. The log must still record the start, an Error
            // line with the result, and the end marker.
            var result = new ModPlus().OnStartup(null);

            Assert.Equal(Result.Failed, result);
            var log = File.ReadAllText(Path.Combine(ModPlusAPI.Constants.UserDataDirectory, "Logs", "RevitStartup.log"));
            Assert.Contains("===== Начало загрузки ModPlus", log);
            Assert.Matches(@"\[Error\] .*OnStartup завершен с результатом Failed", log);
            Assert.Contains("===== Загрузка ModPlus завершена", log);
        }
    
        [Fact]
        public void StartupMovesOldRegistryKeyAndLabelsLogWithRevitVersion()
        {
            TestFolders.UseTemporaryUserData();
            // Cleared first so the migration target starts empty.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ModPlus", false);
            // Old key at the registry root with OnOff, Remind and one extra value. Only OnOff and
            // Remind are expected under Software\ModPlus\Plugins afterwards.
            using (var old = Registry.CurrentUser.CreateSubKey(@"ModPlus\Functions\mpTest"))
            {
                old.SetValue("OnOff", "true");
                old.SetValue("Remind", "false");
                old.SetValue("Other", "x");
            }

            try
            {
                // другая версия, чем у прочих тестов: метка журнала берется у запускаемого Revit
                var result = new ModPlus().OnStartup(new UIControlledApplication(new UIApplication(new Application("2025", LanguageType.English_USA))));

                Assert.Equal(Result.Succeeded, result);
                var log = File.ReadAllLines(Path.Combine(ModPlusAPI.Constants.UserDataDirectory, "Logs", "RevitStartup.log"));
                // Last is needed because earlier tests in the same process also wrote start lines
                // to this log.
                Assert.Contains($"R2025:{Process.GetCurrentProcess().Id}: ===== Начало загрузки", log.Last(l => l.Contains("===== Начало загрузки")));
                // The old root key must be gone once its values have been moved.
                Assert.Null(Registry.CurrentUser.OpenSubKey("ModPlus"));
                using var moved = Registry.CurrentUser.OpenSubKey(@"Software\ModPlus\Plugins\mpTest");
                Assert.Equal(new[] { "OnOff", "Remind" }, moved.GetValueNames());
                Assert.Equal("false", moved.GetValue("Remind"));
            }
            finally
            {
                // Runs even when an assertion fails, because the registry lies outside the
                // temporary folder that the next test clears.
                Registry.CurrentUser.DeleteSubKeyTree("ModPlus", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ModPlus", false);
            }
        }
    }
}
