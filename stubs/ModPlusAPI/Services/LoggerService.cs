// Замена ModPlusAPI (платформа ModPlus): журнал в файле папки Logs данных пользователя.
namespace ModPlusAPI.Services
{
    using System;
    using System.IO;
    using ModPlusAPI.Enums;

    public class LoggerService
    {
        private readonly object _lock = new object();

        public LoggerService(string name, LogFileLifetime lifetime, int maxFiles)
            : this(name, lifetime, (string)null)
        {
        }

        public LoggerService(string name, LogFileLifetime lifetime, string subFolder)
        {
            var folder = Path.Combine(Constants.UserDataDirectory, "Logs", subFolder ?? string.Empty);
            LogsDirectory = folder;
            Directory.CreateDirectory(folder);
            FileName = Path.Combine(folder, lifetime == LogFileLifetime.Session
                ? $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.log"
                : $"{name}.log");
            if (lifetime == LogFileLifetime.OnlyActualFile)
                File.WriteAllText(FileName, string.Empty);
        }

        /// <summary>Папка журнала</summary>
        public string LogsDirectory { get; }

        /// <summary>Файл журнала</summary>
        public string FileName { get; }

        public void Log(string message, ResultItemType type, string memberName)
        {
            lock (_lock)
                File.AppendAllText(FileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{type}] {memberName}: {message}{Environment.NewLine}");
        }

        public void Log(Exception exception, ResultItemType type, string memberName)
        {
            Log(exception.ToString(), type, memberName);
        }
    }
}
