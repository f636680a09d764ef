using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeRia.Tests
{
    using System;
    using System.IO;

    internal static class TestFolders
    {
        /// <summary>
        /// One GUID folder per process keeps separate test runs from sharing user data.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "RenbeRia.Tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Папка данных пользователя ModPlus во временной папке, одна на запуск тестов (журналы создаются
        /// один раз за процесс); файлы и папки прошлого теста, кроме журналов, удаляются
        /// </summary>
        public static string UseTemporaryUserData()
        {
            // Created first, so the cleanup below also works on the first call.
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(Folder))
                File.Delete(file);
            foreach (var directory in Directory.GetDirectories(Folder))
            {
                if (Path.GetFileName(directory) != "Logs")
                    Directory.Delete(directory, true);
            }

            // Startup reads user data from this path, so it must be set before TestRevit.Start.
            ModPlusAPI.Constants.UserDataDirectory = Folder;
            return Folder;
        }
    }
}
