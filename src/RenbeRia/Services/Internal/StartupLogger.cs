using System;
using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.UI;
using ModPlusAPI.Enums;
using ModPlusAPI.Services;

namespace RenbeRia.Services.Internal
{
    /// <summary>
    /// Журнал работы ModPlus при загрузке надстройки в Revit. Каждая строка получает метку
    /// текущего сеанса - версию Revit и идентификатор процесса
    /// </summary>
    internal static class StartupLogger
    {
        private const string LogName = "RevitStartup";
        private static readonly TimeSpan SlowStageThreshold = TimeSpan.FromSeconds(1);
        private static readonly Stopwatch TotalStopwatch = new Stopwatch();
        /// <summary>
        /// Lazy, so the log file is created only on the first write. Lazy's default mode caches a
        /// factory exception, so a failed creation makes every later write fail, and Write swallows
        /// each failure.
        /// </summary>
        private static readonly Lazy<LoggerService> LoggerHolder =
            new Lazy<LoggerService>(() => new LoggerService(LogName, LogFileLifetime.OnlyActualFile, 1));
        private static TimeSpan _onStartupDuration;
        /// <summary>
        /// Until Begin runs, the label holds only the Revit version. Begin adds the process id.
        /// </summary>
        private static string _sessionLabel = "R" + ModPlus.RevitVersion;
        private static bool _isFinished;

        /// <summary>
        /// Начало загрузки: версии модуля и среды выполнения. Момент запуска Revit
        /// берется из текущего процесса.
        /// </summary>
        /// <param name="memberName">Наименование метода</param>
        public static void Begin([System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            // Restart resets the total clock, so every "since start of loading" figure counts from
            // the latest Begin.
            TotalStopwatch.Restart();
            try
            {
                string startupAge;
                // All errors in this block are swallowed, so logging never stops the add-in from
                // loading.
                using (var revitProcess = Process.GetCurrentProcess())
                {
                    _sessionLabel = $"R{ModPlus.RevitVersion}:{revitProcess.Id}";
                    startupAge = Format(DateTime.Now - revitProcess.StartTime);
                }

                Write(
                    $"===== Начало загрузки ModPlus (модуль {GetModuleVersion()}, {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}). " +
                    $"С момента запуска процесса Revit прошло {startupAge}",
                    ResultItemType.Info,
                    memberName ?? string.Empty);
            }
            catch (Exception)
            {
                /*ignored*/
            }
        }

        /// <summary>
        /// Выполнение этапа без результата
        /// </summary>
        /// <param name="stageName">Название этапа</param>
        /// <param name="action">Выполняемые действия</param>
        /// <param name="memberName">Наименование метода</param>
        public static void Run(string stageName, Action action, [System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            // Wrapped as a function so timing and error logging are shared with the generic
            // overload.
            Run(stageName, () => {
                action();
                return true;
            }, memberName);
        }

        /// <summary>
        /// Выполнение этапа с результатом. Ошибка записывается в журнал и пробрасывается дальше
        /// </summary>
        /// <typeparam name="T">Тип результата</typeparam>
        /// <param name="stageName">Название этапа</param>
        /// <param name="func">Выполняемые действия</param>
        /// <param name="memberName">Наименование метода</param>
        public static T Run<T>(string stageName, Func<T> func, [System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = func();
                stopwatch.Stop();
                // Stages taking one second or more are logged as warnings.
                Write(
                    $"{stageName}: {Format(stopwatch.Elapsed)} (с начала загрузки {Format(TotalStopwatch.Elapsed)})",
                    stopwatch.Elapsed >= SlowStageThreshold ? ResultItemType.Warning : ResultItemType.Info,
                    memberName ?? string.Empty);
                return result;
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                Write(
                    $"{stageName}: ошибка через {Format(stopwatch.Elapsed)} - {exception.GetType().Name}: {exception.Message}",
                    ResultItemType.Error,
                    memberName ?? string.Empty);
                // The caller still receives the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Информационное сообщение с отметкой времени от начала загрузки
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Наименование метода</param>
        public static void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            Write($"{message} (с начала загрузки {Format(TotalStopwatch.Elapsed)})",
                ResultItemType.Info,
                memberName ?? string.Empty);
        }

        /// <summary>
        /// Итог <see cref="IExternalApplication.OnStartup"/>
        /// </summary>
        /// <param name="result">Результат метода</param>
        /// <param name="reason">Причина, если загрузка завершена не успешно</param>
        /// <param name="memberName">Наименование метода</param>
        public static Result OnStartupFinished(Result result, string? reason = null, [System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            // Kept so FirstIdling and Finish can report time spent after OnStartup.
            _onStartupDuration = TotalStopwatch.Elapsed;
            if (result == Result.Succeeded)
            {
                Write($"OnStartup завершен за {Format(_onStartupDuration)}",
                    ResultItemType.Info,
                    memberName ?? string.Empty);
            }
            else
            {
                Write($"OnStartup завершен с результатом {result} за {Format(_onStartupDuration)}" +
                      (string.IsNullOrEmpty(reason) ? string.Empty : $": {reason}"),
                    result == Result.Failed ? ResultItemType.Error : ResultItemType.Warning,
                    memberName ?? string.Empty);
                // A startup that did not succeed closes the log at once. After success, Finish is
                // left to a later call.
                Finish(memberName);
            }

            return result;
        }

        /// <summary>
        /// Первое событие Idling - к этому моменту Revit уже загружен
        /// </summary>
        /// <param name="memberName">Наименование метода</param>
        public static void FirstIdling([System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            // Example: 5200 ms total at the first Idling and 1200 ms for OnStartup give 4000 ms.
            Write($"Первое событие Idling через {Format(TotalStopwatch.Elapsed - _onStartupDuration)} после завершения OnStartup (в это время загружаются Revit и другие надстройки)",
                ResultItemType.Info,
                memberName ?? string.Empty);
        }

        /// <summary>
        /// Завершение загрузки модуля
        /// </summary>
        /// <param name="memberName">Наименование метода</param>
        public static void Finish([System.Runtime.CompilerServices.CallerMemberName] string? memberName = null)
        {
            // One-shot: later calls do nothing, so the stopped total stays fixed.
            if (_isFinished)
                return;
            _isFinished = true;
            TotalStopwatch.Stop();
            Write($"===== Загрузка ModPlus завершена. Всего {Format(TotalStopwatch.Elapsed)}, из них OnStartup - {Format(_onStartupDuration)}",
                ResultItemType.Info,
                memberName ?? string.Empty);
        }

        private static string Format(TimeSpan timeSpan)
        {
            // Whole milliseconds, truncated: 1.9 ms is written as 1.
            return $"{(long)timeSpan.TotalMilliseconds} мс";
        }

        /// <summary>
        /// Версия модуля - файловая версия сборки
        /// </summary>
        private static string GetModuleVersion()
        {
            var assembly = typeof(StartupLogger).Assembly;
            // Falls back to the assembly version when no file version attribute is present.
            return assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ??
                   assembly.GetName().Version.ToString();
        }

        private static void Write(string message, ResultItemType type, string memberName)
        {
            try
            {
                LoggerHolder.Value.Log($"{_sessionLabel}: {message}", type, memberName);
            }
            catch (Exception)
            {
                /*ignored*/
            }
        }
    }
}
