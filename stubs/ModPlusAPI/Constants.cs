// Замена ModPlusAPI (платформа ModPlus): папки пользователя.
namespace ModPlusAPI
{
    using System;
    using System.IO;

    public static class Constants
    {
        /// <summary>Папка данных пользователя ModPlus (конфигурация, журналы, настройки)</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModPlus Data");
    }
}
