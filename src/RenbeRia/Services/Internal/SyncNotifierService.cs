/*
 * Tracks how long each open Revit document has gone without synchronizing with central, and colors
 * the window title green, orange or red as that time passes the configured thresholds. Revit
 * events update a dictionary of sync times keyed by document hash code and a cached snapshot of
 * the active document, both guarded by one lock. A 60-second timer reads only that cache, so it
 * never touches the Revit API from its own thread. Initialize must run after construction to load
 * settings and start the timer, and Dispose stops the timer and removes the event handlers.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using RenbeRia.Models.Internal;
    using ModPlusAPI;
    using ModPlusAPI.Services;

    /// <summary>
    /// Events are subscribed in the constructor, but nothing is evaluated until Initialize loads
    /// settings; before that, IsDisabled returns true and handlers only reset the level to None.
    /// </summary>
    internal class SyncNotifierService : BaseTabsService, IDisposable
    {
        /// <summary>
        /// Bounds in minutes, used both by ClampInterval for user values and by the organization
        /// checks, which reject out-of-range values instead of clamping them.
        /// </summary>
        private const int MinimumAllowedInterval = 5;
        private const int MaximumAllowedInterval = 120;

        /// <summary>
        /// Passing the class name here gives the logger a name for this service.
        /// </summary>
        private readonly NotifierLogger _logger = new NotifierLogger(nameof(SyncNotifierService));
        private SyncNotifierSettings _settings;
        private readonly UserSettingsService _userSettingsService;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Key is Document.GetHashCode() of an open document; value is the local time of its last
        /// sync, or of its opening.
        /// </summary>
        private readonly Dictionary<int, DateTime> _docs;
        /// <summary>
        /// Smallest enabled threshold in minutes, or int.MaxValue when no level is enabled, so
        /// elapsed time below it goes straight to None.
        /// </summary>
        private int _minimumInterval;
        /// <summary>
        /// Raised on a background thread with no synchronizing object, which is why the tick works
        /// only from cached fields.
        /// </summary>
        private readonly System.Timers.Timer _timer;

        // Данные акитивного документа — обновляются при изменении активного документа, чтобы в тике таймера 
        // не обращаться к API Revit из фонового потока 
        private int _closingDocumentId;
        /// <summary>
        /// DocumentClosed supplies only an id, so the hash captured during DocumentClosing is the
        /// only way to find the dictionary entry to remove.
        /// </summary>
        private int _closingDocumentHashCode;
        /// <summary>
        /// Null means no active document is known.
        /// </summary>
        private int? _activeDocumentHashCode;
        private string _activeDocumentTitle;
        private bool _isActiveDocumentWorkshared;

        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool _isDisposed;

        public SyncNotifierService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
            : base(uiApplication, uiControlledApplication)
        {
            // The string names the settings storage used both to load and to save
            // SyncNotifierSettings.
            _userSettingsService = new UserSettingsService("RevitSyncNotifierSettings");
            _docs = new Dictionary<int, DateTime>();
            // Subscribed before settings exist; until Initialize runs, handlers that reach
            // UpdateTitle only reset the title level.
            UiApplication.ViewActivated += UiApplicationOnViewActivated;
            UiApplication.Application.DocumentOpened += ApplicationOnDocumentOpened;
            UiApplication.Application.DocumentClosing += ApplicationOnDocumentClosing;
            UiApplication.Application.DocumentClosed += ApplicationOnDocumentClosed;
            UiApplication.Application.DocumentSynchronizedWithCentral += ApplicationOnDocumentSynchronizedWithCentral;
            // The tick interval is fixed at one minute, which matches the minute granularity of
            // the elapsed-time check.
            _timer = new System.Timers.Timer(60 * 1000);
            _timer.AutoReset = true;
            _timer.Elapsed += TimerOnElapsed;

            _logger.Info("Сервис создан, выполнена подписка на события Revit");
        }

        public void Initialize()
        {
            _logger.Info("Инициализация сервиса");

            _settings = LoadSettings();

            _logger.Info("Настройки: " + DescribeSettings(_settings));

            // Only enabled levels contribute to the minimum; a disabled level with a small
            // interval does not lower it.
            var intervals = new List<int>();
            if (_settings.UseGreenNotifier)
                intervals.Add(_settings.GreenNotifierInterval);
            if (_settings.UseOrangeNotifier)
                intervals.Add(_settings.OrangeNotifierInterval);
            if (_settings.UseRedNotifier)
                intervals.Add(_settings.RedNotifierInterval);

            // Минимальный интервал, при котором уведомление может появиться
            _minimumInterval = intervals.Count > 0 ? intervals.Min() : int.MaxValue;

            _logger.Info(
                "Минимальный интервал уведомления: " +
                (intervals.Count > 0 ? _minimumInterval.ToString() : "не задан ни один уровень"));

            if (ModPlus.TitleColorizeService == null)
                _logger.Warning("TitleColorizeService не создан. Раскраска заголовка выполняться не будет");

            // The vivid-colors flag is sent once per Initialize, so a settings change takes effect
            // only after Initialize runs again.
            ModPlus.TitleColorizeService?.SetVividColors(_settings.VividColors);

            // Revit raises no ViewActivated for a view that is already open at startup, so the
            // active document is read directly here; this needs the main thread.
            CaptureActiveDocument();

            // When disabled, the timer is stopped so that a repeated Initialize after settings are
            // switched off also halts ticks.
            if (IsDisabled())
            {
                _logger.Info("Сервис отключен настройками. Таймер остановлен, уровень уведомления сброшен");
                _timer.Stop();
                SetLevel(NotifierLevel.None);
            }
            else
            {
                _logger.Info("Сервис включен. Таймер запущен с интервалом 60 сек");
                // The timer does not fire immediately after Start, so the check below gives the
                // first result right away.
                _timer.Start();

                // Первая проверка сразу, не дожидаясь срабатывания таймера — после запуска Revit
                CheckCurrentDocumentAndChangeTitle();
            }
        }

        /// <summary>
        /// Loads notification settings
        /// </summary>
        public SyncNotifierSettings LoadSettings()
        {
            // User values come first; organization values below may override them.
            var userSettings = _userSettingsService.Get<SyncNotifierSettings>();

            // Маппинг сохраненных на диск значений. Из файла настроек интервал может быть любым,
            // поэтому он обязательно проверяется и ограничивается (5-120 минут)
            userSettings.GreenNotifierInterval = ClampInterval(userSettings.GreenNotifierInterval);
            userSettings.OrangeNotifierInterval = ClampInterval(userSettings.OrangeNotifierInterval);
            userSettings.RedNotifierInterval = ClampInterval(userSettings.RedNotifierInterval);

            // Маппинг настроек организации поверх пользовательских
            if (OrganizationConfigFile.Exists)
            {
                // Set when at least one organization level is valid; only then do the error flags
                // disable the other levels.
                var setByOrganization = false;

                // A missing key yields an empty value, which fails the checks below and sets the
                // error flag.
                var gSInterval = OrganizationConfigFile.GetValue(nameof(SyncNotifierService), "GreenNotifierInterval");
                var gSIntervalError = false;
                var oSInterval = OrganizationConfigFile.GetValue(nameof(SyncNotifierService), "OrangeNotifierInterval");
                var oSIntervalError = false;
                var rSInterval = OrganizationConfigFile.GetValue(nameof(SyncNotifierService), "RedNotifierInterval");
                var rSIntervalError = false;

                // Зеленый набор
                if (!string.IsNullOrEmpty(gSInterval) && 
                    int.TryParse(gSInterval, out var gInterval) && 
                    gInterval >= MinimumAllowedInterval && gInterval <= MaximumAllowedInterval)
                {
                    // For example, a value of "30" makes green active at 30 minutes, while "3" or
                    // "abc" sets the error flag instead.
                    userSettings.GreenNotifierInterval = gInterval;
                    userSettings.UseGreenNotifier = true;
                    // A valid organization level also turns notifications on, even if the user had
                    // switched them off.
                    userSettings.Notify = true;
                    setByOrganization = true;
                }
                else
                {
                    // если настройка задана неверно, уровень не используется
                    gSIntervalError = true;
                }

                // Оранжевый набор
                if (!string.IsNullOrEmpty(oSInterval) &&
                    int.TryParse(oSInterval, out var oInterval) &&
                    oInterval >= MinimumAllowedInterval && oInterval <= MaximumAllowedInterval)
                {
                    userSettings.OrangeNotifierInterval = oInterval;
                    userSettings.UseOrangeNotifier = true;
                    userSettings.Notify = true;
                    setByOrganization = true;
                }
                else
                {
                    // если настройка задана неверно, уровень не используется
                    oSIntervalError = true;
                }

                // Красный набор
                if (!string.IsNullOrEmpty(rSInterval) &&
                    int.TryParse(rSInterval, out var rInterval) &&
                    rInterval >= MinimumAllowedInterval && rInterval <= MaximumAllowedInterval)
                {
                    userSettings.RedNotifierInterval = rInterval;
                    userSettings.UseRedNotifier = true;
                    userSettings.Notify = true;
                    setByOrganization = true;
                }
                else
                {
                    // если настройка задана неверно, уровень не используется
                    rSIntervalError = true;
                }

                // Результат
                if (setByOrganization)
                {
                    // For example, green "15", orange missing and red "200" enable only green at
                    // 15 minutes. If no organization value is valid, the user settings stay as
                    // loaded.
                    userSettings.IsSetByOrganizationSettings = true;
                    if (gSIntervalError)
                        userSettings.UseGreenNotifier = false;
                    if (oSIntervalError)
                        userSettings.UseOrangeNotifier = false;
                    if (rSIntervalError)
                        userSettings.UseRedNotifier = false;
                    _logger.Info("Настройки заданы настройками организации");
                }
            }

            return userSettings;
        }

        /// <summary>
        /// Save notification settings
        /// </summary>
        public void SaveSettings(SyncNotifierSettings settings)
        {
            // Settings shaped by the organization config are not written back, so the user's own
            // values stay as they were on disk.
            if (!settings.IsSetByOrganizationSettings)
            {
                _logger.Info("Сохранение настроек: " + DescribeSettings(settings));
                _userSettingsService.Set(settings);
            }
            else
            {
                _logger.Info("Настройки заданы настройками организации и не сохраняются");
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            // Stopping the timer before unsubscribing keeps further ticks from running during
            // teardown; any failure is logged rather than thrown.
            try
            {
                _timer.Stop();
                _timer.Elapsed -= TimerOnElapsed;
                _timer.Dispose();

                UiApplication.ViewActivated -= UiApplicationOnViewActivated;
                UiApplication.Application.DocumentOpened -= ApplicationOnDocumentOpened;
                UiApplication.Application.DocumentClosing -= ApplicationOnDocumentClosing;
                UiApplication.Application.DocumentClosed -= ApplicationOnDocumentClosed;
                UiApplication.Application.DocumentSynchronizedWithCentral -= ApplicationOnDocumentSynchronizedWithCentral;

                _logger.Info("Сервис остановлен, выполнена отписка от событий Revit");
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка остановки сервиса", exception);
            }
        }

        private void ApplicationOnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            if (e.Document == null)
                return;
            lock (_syncRoot)
            {
                // Opening counts as a fresh sync, so a newly opened file starts at level None and
                // counts up from now.
                _docs[e.Document.GetHashCode()] = DateTime.Now;
            }

            _logger.Info(
                "Событие DocumentOpened: " + DescribeDocument(e.Document) + ". " +
                "Время синхронизации принято за текущее");
        }

        private void ApplicationOnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // Both values are kept for DocumentClosed, which matches on the id alone.
            _closingDocumentId = e.DocumentId;
            _closingDocumentHashCode = e.Document.GetHashCode();

            _logger.Info(
                $"Событие DocumentClosing: {DescribeDocument(e.Document)}, " +
                $"DocumentId = {e.DocumentId}");
        }

        private void ApplicationOnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            // Закрытие отменено или не удалось - документ остается открытым
            if (e.Status != RevitAPIPostEventStatus.Succeeded)
                return;

            // A Closed event for a different id than the last Closing is skipped, so the stored
            // hash is never applied to the wrong document.
            if (_closingDocumentId != e.DocumentId)
            {
                _logger.Info(
                    $"Событие DocumentClosed: DocumentId = {e.DocumentId} не совпадает " +
                    $"с ожидаемым {_closingDocumentId}. Событие пропущено");
                return;
            }

            lock (_syncRoot)
            {
                // The active cache is cleared only when the closed document was the active one;
                // otherwise it stays as it is until the next ViewActivated.
                _docs.Remove(_closingDocumentHashCode);
                if (_activeDocumentHashCode == _closingDocumentHashCode)
                {
                    _activeDocumentHashCode = null;
                    _activeDocumentTitle = null;
                    _isActiveDocumentWorkshared = false;
                }
            }

            _logger.Info(
                $"Событие DocumentClosed: DocumentId = {e.DocumentId}, hash = {_closingDocumentHashCode}");
            // Re-evaluates at once, which usually resets the title to None when the active
            // document was closed.
            UpdateTitle();
        }

        private void ApplicationOnDocumentSynchronizedWithCentral(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            if (e.Document == null)
            {
                _logger.Warning("Событие DocumentSynchronizedWithCentral: документ отсутствует");
                return;
            }

            var hash = e.Document.GetHashCode();
            lock (_syncRoot)
            {
                // Overwrites any earlier time, so the elapsed count restarts from zero.
                _docs[hash] = DateTime.Now;
                // A document that synced is workshared, so the cached flag is forced true in case
                // it was captured as false.
                if (_activeDocumentHashCode == hash)
                    _isActiveDocumentWorkshared = true;
            }

            _logger.Info(
                "Событие DocumentSynchronizedWithCentral: " + DescribeDocument(e.Document) + ". " +
                "Время синхронизации обновлено");

            UpdateTitle();
        }

        private void UiApplicationOnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            _logger.Info("Событие ViewActivated: " + DescribeDocument(e.Document));
            // A null document leaves the previous cache in place, but the title is still
            // re-evaluated.
            if (e.Document != null)
                SetActiveDocument(e.Document);
            UpdateTitle();
        }

        /// <summary>
        /// Runs on a thread-pool thread and re-checks the settings on every tick.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            if (IsDisabled())
            {
                _logger.Info("Тик таймера: сервис отключен настройками, проверка не выполняется");
                return;
            }

            CheckCurrentDocumentAndChangeTitle();
        }

        /// <summary>
        /// Считывает активный документ. Следует вызывать только из главного потока (UI-потока Revit)
        /// </summary>
        private void CaptureActiveDocument()
        {
            try
            {
                SetActiveDocument(ModPlus.UiApplication?.ActiveUIDocument?.Document);
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка считывания активного документа", exception);
            }
        }

        private void SetActiveDocument(Document doc)
        {
            // Revit properties are read outside the lock, and the three cached values are then
            // written together so the timer never sees a mix of two documents.
            var hash = doc?.GetHashCode();
            var title = GetDocumentTitle(doc);
            var isWorkshared = doc != null && doc.IsWorkshared;

            lock (_syncRoot)
            {
                _activeDocumentHashCode = hash;
                _activeDocumentTitle = title;
                _isActiveDocumentWorkshared = isWorkshared;
            }

            _logger.Info(
                "Активный документ: " + DescribeActiveDocument(hash, title) + ", " +
                $"файл совместной работы = {isWorkshared}");
        }

        /// <summary>
        /// Shared by the event handlers; unlike the timer tick, it also resets the title when the
        /// service is disabled.
        /// </summary>
        private void UpdateTitle()
        {
            if (IsDisabled())
            {
                _logger.Info("Обновление заголовка: сервис отключен настройками, уровень уведомления сброшен");
                SetLevel(NotifierLevel.None);
                return;
            }

            CheckCurrentDocumentAndChangeTitle();
        }

        /// <summary>
        /// Проверяет активный документ и задает уровень уведомления. Использует только кэшированные значения,
        /// не обращаясь к API Revit, поэтому может безопасно вызываться из фонового потока таймера
        /// </summary>
        private void CheckCurrentDocumentAndChangeTitle()
        {
            try
            {
                // Cached values are copied under the lock and then used outside it, so logging and
                // title updates do not hold the lock.
                DateTime lastSync = DateTime.MinValue;
                bool hasLastSync;
                int? hashCode;
                string title;
                bool workshared;

                lock (_syncRoot)
                {
                    hashCode = _activeDocumentHashCode;
                    title = _activeDocumentTitle;
                    workshared = _isActiveDocumentWorkshared;

                    // Non-workshared documents and documents without a recorded time always end at
                    // None.
                    hasLastSync = _activeDocumentHashCode.HasValue &&
                                  _isActiveDocumentWorkshared &&
                                  _docs.TryGetValue(_activeDocumentHashCode.Value, out lastSync);
                }

                if (!hasLastSync)
                {
                    _logger.Info(
                        "Проверка: активный документ = " + DescribeActiveDocument(hashCode, title) + ", " +
                        $"файл совместной работы = {workshared}, " +
                        "время последней синхронизации не известно, уровень = None");
                    SetLevel(NotifierLevel.None);
                    return;
                }

                // Truncates toward zero: 14 minutes 59 seconds gives 14.
                int interval = (int)(DateTime.Now - lastSync).TotalMinutes;
                // For example, with a minimum of 15 and 14 elapsed minutes the result is None; at
                // 15 the per-level thresholds decide.
                var level = interval < _minimumInterval ? NotifierLevel.None : GetLevelByInterval(interval);

                _logger.Info(
                    "Проверка: активный документ = " + DescribeActiveDocument(hashCode, title) + ", " +
                    $"последняя синхронизация = {lastSync:HH:mm:ss}, прошло минут = {interval}, " +
                    $"минимальный интервал = {_minimumInterval}, уровень = {level}");

                SetLevel(level);
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка проверки документа", exception);
            }
        }

        private void SetLevel(NotifierLevel level)
        {
            // Without the colorizing service the level is only logged and never shown.
            if (ModPlus.TitleColorizeService == null)
            {
                _logger.Warning(
                    $"Уровень текста заголовка {level} не передан: " + 
                    $"{nameof(ModPlus.TitleColorizeService)} не создан");
                return;
            }    

            ModPlus.TitleColorizeService.SetForegroundLevel(level);
        }

        /// <summary>
        /// Return a value from min = 5 to max = 120
        /// </summary>
        private static int ClampInterval(int interval)
        {
            // For example, 0 becomes 5 and 300 becomes 120.
            if (interval < MinimumAllowedInterval)
                return MinimumAllowedInterval;

            return interval > MaximumAllowedInterval ? MaximumAllowedInterval : interval;
        }

        private static string DescribeSettings(SyncNotifierSettings settings)
        {
            // Used in logs, including before Initialize has loaded settings.
            if (settings == null)
                return "не заданы";

            return $"{nameof(SyncNotifierSettings.Notify)} = {settings.Notify}, " +
                   $"{nameof(SyncNotifierSettings.VividColors)} = {settings.VividColors}, " +
                   $"зеленый = {settings.UseGreenNotifier}/{settings.GreenNotifierInterval} мин, " +
                   $"оранжевый = {settings.UseOrangeNotifier}/{settings.OrangeNotifierInterval} мин, " +
                   $"красный = {settings.UseRedNotifier}/{settings.RedNotifierInterval} мин, " +
                   $"{nameof(SyncNotifierSettings.IsSetByOrganizationSettings)} = {settings.IsSetByOrganizationSettings}";
        }

        private static string DescribeDocument(Document doc)
        {
            return doc == null ? "документ отсутствует" : $"'{GetDocumentTitle(doc)}', hash = {doc.GetHashCode()}";
        }

        private static string DescribeActiveDocument(int? hashCode, string title)
        {
            // The title is shown only when a hash is present; a null hash is treated as no active
            // document.
            return hashCode == null ? "отсутствует" : $"'{title}' (hash = {hashCode})";
        }

        /// <summary>
        /// Имя документа. Возвращает null, если документ не задан
        /// </summary>
        private static string GetDocumentTitle(Document doc)
        {
            if (doc == null)
                return null;

            try
            {
                // Reading the title can throw; the catch returns placeholder text so that
                // describing a document for the log does not fail.
                return doc.Title;
            }
            catch (Exception)
            {
                return "не удалось получить имя документа";
            }
        }

        /// <summary>
        /// Определяет уровень уведомления по интервалу. Интервал должен быть не меньше минимально заданного
        /// </summary>
        /// <param name="interval">Минуты</param>
        private NotifierLevel GetLevelByInterval(int interval)
        {
            // Levels are checked green, orange, red, and the last match wins. With 15/30/60 and 45
            // elapsed minutes the result is Orange, and with green 30, orange 20 and 35 elapsed it
            // is also Orange.
            var result = NotifierLevel.None;
            if (_settings.UseGreenNotifier && interval >= _settings.GreenNotifierInterval)
                result = NotifierLevel.Green;
            if (_settings.UseOrangeNotifier && interval >= _settings.OrangeNotifierInterval)
                result = NotifierLevel.Orange;
            if (_settings.UseRedNotifier && interval >= _settings.RedNotifierInterval)
                result = NotifierLevel.Red;

            return result;
        }

        private bool IsDisabled()
        {
            // Settings are null until Initialize has run.
            if (_settings == null)
                return true;
            if (!_settings.Notify)
                return true;
            // Notify alone is not enough; at least one color level must also be enabled.
            if (!_settings.UseGreenNotifier &&
                !_settings.UseOrangeNotifier &&
                !_settings.UseRedNotifier)
                return true;

            return false;
        }
    }
}
