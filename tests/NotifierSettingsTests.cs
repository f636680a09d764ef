/*
 * Checks how save and sync reminder settings are loaded and stored. User values are kept within
 * limits, and an organization config file takes precedence over the user's own settings.
 */
namespace RenbeRia.Tests
{
    using System.IO;
    using ModPlusAPI.Services;
    using RenbeRia.Models.Internal;
    using Xunit;

    public class NotifierSettingsTests
    {
        [Fact]
        public void RemindersLoadUserIntervalsClampedAndOrganizationLevelsOverThem()
        {
            var folder = TestFolders.UseTemporaryUserData();
            // User values chosen outside the allowed range: a green interval of 1 and a red
            // interval of 500.
            new UserSettingsService("RevitSaveNotifierSettings").Set(new SaveNotifierSettings
            {
                Notify = true, UseGreenNotifier = true, GreenNotifierInterval = 1, UseRedNotifier = true, RedNotifierInterval = 500,
            });
            File.WriteAllText(
                Path.Combine(folder, "OrganizationConfig.xml"),
                "<Config><SyncNotifierService><OrangeNotifierInterval>30</OrangeNotifierInterval><RedNotifierInterval>200</RedNotifierInterval></SyncNotifierService></Config>");
            TestRevit.Start();

            var save = ModPlus.SaveNotifierService.LoadSettings();
            // The green interval of 1 is raised to 5 and the red interval of 500 is lowered to
            // 120. The organization file has no save section, so IsSetByOrganizationSettings stays
            // false.
            Assert.Equal((true, 5, true, 120, false), (save.UseGreenNotifier, save.GreenNotifierInterval, save.UseRedNotifier, save.RedNotifierInterval, save.IsSetByOrganizationSettings));

            var sync = ModPlus.SyncNotifierService.LoadSettings();
            // The organization section gives orange 30 and red 200. Orange is expected on, while
            // red and green are expected off even though red has an interval in the file.
            Assert.Equal((true, true, 30, false, false), (sync.Notify, sync.UseOrangeNotifier, sync.OrangeNotifierInterval, sync.UseRedNotifier, sync.UseGreenNotifier));
            Assert.True(sync.IsSetByOrganizationSettings);
        }
    
        [Fact]
        public void ReminderSettingsAppliedFromSettingsWindowAreReadBackUnlessSetByOrganization()
        {
            TestFolders.UseTemporaryUserData();
            TestRevit.Start();
            var service = ModPlus.SyncNotifierService;

            // The second save is marked as set by the organization and is expected not to be
            // stored. Loading therefore returns the first save's Notify, red flag and interval of
            // 60.
            service.SaveSettings(new SyncNotifierSettings { Notify = true, UseRedNotifier = true, RedNotifierInterval = 60 });
            service.SaveSettings(new SyncNotifierSettings { Notify = false, IsSetByOrganizationSettings = true });

            var loaded = service.LoadSettings();
            Assert.Equal((true, true, 60), (loaded.Notify, loaded.UseRedNotifier, loaded.RedNotifierInterval));
        }
    }
}
