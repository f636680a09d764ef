using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeRia.Tests
{
    using System;
    using System.IO;

    internal static class TestFolders
    {
        /// <summary>Папка данных пользователя ModPlus во временной папке теста</summary>
        public static string UseTemporaryUserData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "RenbeRia.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            ModPlusAPI.Constants.UserDataDirectory = folder;
            return folder;
        }
    }
}
