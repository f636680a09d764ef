using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace RenbeRia.Helpers
{
    [SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
    internal static class RegistryMoveHelper
    {
        internal static void Move()
        {
            try
            {
                var modPlusKey = Registry.CurrentUser.OpenSubKey(@"ModPlus", false);
                if (modPlusKey == null)
                    return;
                if (AlreadyMoved())
                {
                    Registry.CurrentUser.DeleteSubKeyTree("ModPlus", false);
                    return;
                }

                using (modPlusKey)
                {
                    var newModPlusKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus");
                    using (newModPlusKey)
                    {
                        CopyValuesTo(modPlusKey, newModPlusKey);
                        var subKey = modPlusKey.OpenSubKey("Adaptation", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                CopyTo(subKey, newModPlusKey.CreateSubKey("Adaptation"));
                            }

                        subKey = modPlusKey.OpenSubKey("AutoUpdater", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                CopyTo(subKey, newModPlusKey.CreateSubKey("AutoUpdater"));
                            }

                        subKey = modPlusKey.OpenSubKey("News", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                CopyTo(subKey, newModPlusKey.CreateSubKey("News"));
                            }

                        subKey = modPlusKey.OpenSubKey("Functions", false);
                        var newPluginsKey = newModPlusKey.CreateSubKey("Plugins");
                        using (subKey)
                        {
                            using (newPluginsKey)
                            {
                                foreach (var functionName in subKey.GetSubKeyNames())
                                {
                                    var pluginKey = subKey.OpenSubKey(functionName, false);
                                    if (pluginKey == null)
                                        continue;
                                    var newPluginKey = newPluginsKey.CreateSubKey(functionName);
                                    CopyPluginValues(pluginKey, newPluginKey);
                                    foreach (var pluginSubName in pluginKey.GetSubKeyNames())
                                    {
                                        var pluginSubKey = pluginKey.OpenSubKey(pluginSubName, false);
                                        if (pluginSubKey == null)
                                            continue;
                                        var newPluginSubKey = newPluginKey.CreateSubKey(pluginSubName);
                                        CopyPluginValues(pluginSubKey, newPluginSubKey);
                                    }
                                }
                            }
                        }
                    }
                }

                Registry.CurrentUser.DeleteSubKeyTree("ModPlus", false);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static bool AlreadyMoved()
        {
            return Registry.CurrentUser.OpenSubKey(@"Software\ModPlus") != null;
        }

        private static void CopyTo(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            CopyValuesTo(sourceKey, destinationKey);
            foreach (var subKeyName in sourceKey.GetSubKeyNames())
            {
                using var subKey = sourceKey.OpenSubKey(subKeyName, false);
                var newSubKey = destinationKey.CreateSubKey(subKeyName);
                CopyTo(subKey, newSubKey);
            }
        }

        private static void CopyValuesTo(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (var name in sourceKey.GetValueNames())
            {
                destinationKey.SetValue(name, sourceKey.GetValue(name), sourceKey.GetValueKind(name));
            }
        }

        private static void CopyPluginValues(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (var value in new[] { @"OnOff", @"Remind" })
            {
                if (sourceKey.GetValueNames().Contains(value))
                {
                    destinationKey.SetValue(value, sourceKey.GetValue(value), sourceKey.GetValueKind(value));
                }
            }
        }
    }
}
