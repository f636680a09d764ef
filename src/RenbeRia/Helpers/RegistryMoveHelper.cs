/*
 * Moves per-user settings from HKCU\ModPlus to HKCU\Software\ModPlus. It copies the root values
 * and the full trees of Adaptation, AutoUpdater and News. From each Functions entry and its direct
 * subkeys, it copies only the OnOff and Remind values, into a key renamed Plugins. After copying,
 * it deletes the old key. If the new key already exists, the old key is simply deleted. Errors are
 * swallowed, and the partly written new key is removed only when the failure happened while
 * copying.
 */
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
            // The flag is true only between starting the copy and finishing it. A failure before
            // the copy, or while deleting the old tree afterwards, leaves the new key in place.
            var copying = false;
            try
            {
                // The old key is opened read-only. If it is absent there is nothing to migrate,
                // and the method returns before touching anything.
                var modPlusKey = Registry.CurrentUser.OpenSubKey(@"ModPlus", false);
                if (modPlusKey == null)
                    return;
                // A new key that already exists counts as a finished migration. The handle to the
                // old key is released before its tree is deleted.
                if (AlreadyMoved())
                {
                    modPlusKey.Dispose();
                    Registry.CurrentUser.DeleteSubKeyTree("ModPlus", false);
                    return;
                }

                using (modPlusKey)
                {
                    copying = true;
                    // CreateSubKey also opens the key if it already exists. Here it cannot exist
                    // yet, because AlreadyMoved returned false.
                    var newModPlusKey = Registry.CurrentUser.CreateSubKey(@"Software\ModPlus");
                    using (newModPlusKey)
                    {
                        CopyValuesTo(modPlusKey, newModPlusKey);
                        // Each optional section is copied with all its values and nested keys, but
                        // only if the old key has it.
                        var subKey = modPlusKey.OpenSubKey("Adaptation", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                using var newSubKey = newModPlusKey.CreateSubKey("Adaptation");
                                CopyTo(subKey, newSubKey);
                            }

                        subKey = modPlusKey.OpenSubKey("AutoUpdater", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                using var newSubKey = newModPlusKey.CreateSubKey("AutoUpdater");
                                CopyTo(subKey, newSubKey);
                            }

                        subKey = modPlusKey.OpenSubKey("News", false);
                        if (subKey != null)
                            using (subKey)
                            {
                                using var newSubKey = newModPlusKey.CreateSubKey("News");
                                CopyTo(subKey, newSubKey);
                            }

                        // Plugins is created even when Functions is missing. In that case subKey
                        // is null, using on null is allowed, and the loop runs over an empty
                        // array.
                        subKey = modPlusKey.OpenSubKey("Functions", false);
                        var newPluginsKey = newModPlusKey.CreateSubKey("Plugins");
                        using (subKey)
                        {
                            using (newPluginsKey)
                            {
                                foreach (var functionName in subKey?.GetSubKeyNames() ?? new string[0])
                                {
                                    using var pluginKey = subKey.OpenSubKey(functionName, false);
                                    if (pluginKey == null)
                                        continue;
                                    using var newPluginKey = newPluginsKey.CreateSubKey(functionName);
                                    CopyPluginValues(pluginKey, newPluginKey);
                                    // Only one level under each plugin is copied, and only the two
                                    // named values are taken from each level.
                                    foreach (var pluginSubName in pluginKey.GetSubKeyNames())
                                    {
                                        using var pluginSubKey = pluginKey.OpenSubKey(pluginSubName, false);
                                        if (pluginSubKey == null)
                                            continue;
                                        using var newPluginSubKey = newPluginKey.CreateSubKey(pluginSubName);
                                        CopyPluginValues(pluginSubKey, newPluginSubKey);
                                    }
                                }
                            }
                        }
                    }
                }

                // The flag is cleared before the old tree is deleted. If that delete throws, the
                // complete copy survives, and on the next run AlreadyMoved lets the old tree be
                // deleted.
                copying = false;
                Registry.CurrentUser.DeleteSubKeyTree("ModPlus", false);
            }
            catch (Exception)
            {
                // незавершенный перенос удаляется, чтобы при следующем запуске он не считался выполненным
                if (copying)
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\ModPlus", false);
            }
        }

        /// <summary>
        /// Tells whether the new key exists, without creating it.
        /// </summary>
        private static bool AlreadyMoved()
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\ModPlus");
            return key != null;
        }

        /// <summary>
        /// Copies values first, then recurses depth-first into every subkey, creating each one
        /// under the destination.
        /// </summary>
        private static void CopyTo(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            CopyValuesTo(sourceKey, destinationKey);
            foreach (var subKeyName in sourceKey.GetSubKeyNames())
            {
                using var subKey = sourceKey.OpenSubKey(subKeyName, false);
                using var newSubKey = destinationKey.CreateSubKey(subKeyName);
                CopyTo(subKey, newSubKey);
            }
        }

        /// <summary>
        /// Each value is written with its original registry kind, so a value such as a DWORD stays
        /// a DWORD instead of becoming a string.
        /// </summary>
        private static void CopyValuesTo(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (var name in sourceKey.GetValueNames())
            {
                destinationKey.SetValue(name, sourceKey.GetValue(name), sourceKey.GetValueKind(name));
            }
        }

        /// <summary>
        /// Copies only OnOff and Remind. A name missing from the source is skipped, so the
        /// destination never gets an empty placeholder for it.
        /// </summary>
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
