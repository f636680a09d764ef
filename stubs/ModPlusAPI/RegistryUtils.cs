// Замена ModPlusAPI (платформа ModPlus): параметры в реестре HKCU\Software\ModPlus.
namespace ModPlusAPI
{
    using System;
    using System.ComponentModel;
    using Microsoft.Win32;

    public static class RegistryUtils
    {
        private const string KeyName = @"Software\ModPlus";

        public static bool HasParameter(string name)
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyName);
            return key?.GetValue(name) != null;
        }

        public static void SetValue(string name, string value)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyName);
            key.SetValue(name, value);
        }

        /// <summary>Значение параметра, приведенное к типу; значение по умолчанию, если его нет или оно не приводится</summary>
        public static T GetValue<T>(string name)
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyName);
            var value = key?.GetValue(name)?.ToString();
            try
            {
                return value == null ? default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return default;
            }
        }
    }
}
