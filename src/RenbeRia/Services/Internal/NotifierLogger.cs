/*
 * Wraps one shared, session-lifetime logger named Notifiers. Each instance tags its messages with
 * its own source text, while the underlying LoggerService is created lazily on first use and
 * shared by every instance. All writes swallow exceptions, so logging failures never reach the
 * caller.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using ModPlusAPI.Enums;
    using ModPlusAPI.Services;

    internal sealed class NotifierLogger
    {
        private const string LogName = "Notifiers";
        /// <summary>
        /// ExecutionAndPublication makes concurrent first calls build a single logger. If
        /// construction throws, Lazy caches that exception, so every later access also ends in the
        /// callers' catch blocks.
        /// </summary>
        private static readonly Lazy<LoggerService> LoggerHolder = new Lazy<LoggerService>(
            () => new LoggerService(LogName, LogFileLifetime.Session, LogName),
            LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly string _source;

        public NotifierLogger(string source)
        {
            _source = source;
        }

        /// <summary>
        /// Gives an empty string when the logger cannot be created.
        /// </summary>
        public static string LogsDirectory
        {
            get
            {
                try
                {
                    return LoggerHolder.Value.LogsDirectory;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling member's name unless a value is
        /// passed explicitly.
        /// </summary>
        public void Info(string message, [CallerMemberName] string memberName = null) => Write(message, ResultItemType.Info, memberName);

        public void Warning(string message, [CallerMemberName] string memberName = null) => Write(message, ResultItemType.Warning, memberName);

        public void Error(string message, [CallerMemberName] string memberName = null) => Write(message, ResultItemType.Error, memberName);

        /// <summary>
        /// Logs the message first and then, when exception is not null, logs the exception as a
        /// separate Error entry with the same member name.
        /// </summary>
        public void Error(string message, Exception exception, [CallerMemberName] string memberName = null)
        {
            Write(message, ResultItemType.Error, memberName);

            if (exception == null)
                return;

            try
            {
                LoggerHolder.Value.Log(exception, ResultItemType.Error, memberName);
            }
            catch (Exception)
            {
                // Logger must never break notifier logic.
            }
        }

        private void Write(string message, ResultItemType type, string memberName)
        {
            try
            {
                // The message becomes "source: message"; for example, source "Mail" and message
                // "sent" give "Mail: sent".
                LoggerHolder.Value.Log($"{_source}: {message}", type, memberName);
            }
            catch (Exception)
            {
                // Logger must never break notifier logic.
            }
        }
    }
}
