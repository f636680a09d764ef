/*
 * Keeps, for each open Revit document, the time it was last saved, opened or created, and colours
 * the Revit window title by how long the active document has gone without saving. Document events
 * fill the `_docs` timestamp map. `ViewActivated` and `CaptureActiveDocument` track which document
 * is active. A one-minute timer, and every save, close or activation, recompute the green, orange
 * or red level and pass it to `ModPlus.TitleColorizeService`. `Initialize` must run after
 * construction: until then `_settings` is null, so `IsDisabled` reports the service as off, events
 * only reset the level, and the timer is never started. `_syncRoot` guards the map and the
 * active-document fields, because `System.Timers.Timer` raises `Elapsed` on a thread-pool thread
 * while Revit events arrive on Revit's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using RenbeRia.Models.Internal;
using ModPlusAPI.Services;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RenbeRia.Services.Internal
{
    /// <summary>
    /// Сервис уведомления пользователя о том, что файл не сохранялся слишком много времени
    /// </summary>
    internal class SaveNotifierService : BaseTabsService, IDisposable
    {
        /// <summary>
        /// Interval bounds in minutes. `ClampInterval` forces user values into this range, while
        /// organization values outside it are rejected rather than clamped.
        /// </summary>
        private const int MinimumAllowedInterval = 5;
        private const int MaximumAllowedInterval = 120;

        /// <summary>
        /// Null until `Initialize` loads it; `IsDisabled` treats null as disabled, which keeps
        /// event handlers harmless before initialization.
        /// </summary>
        private SaveNotifierSettings _settings;
        private readonly UserSettingsService _userSettingsService;
        /// <summary>
        /// Keyed by `Document.GetHashCode()`, valued with local `DateTime.Now` at the last save,
        /// open or creation. An entry is removed only when a matching close succeeds.
        /// </summary>
        private readonly Dictionary<int, DateTime> _docs;

        /// <summary>
        /// Smallest interval among the enabled levels, or `int.MaxValue` when none is enabled.
        /// Elapsed times below it map straight to `NotifierLevel.None`.
        /// </summary>
        private int _minimumInterval;
        private readonly Timer? _timer;
        /// <summary>
        /// Captured in `DocumentClosing` so that `DocumentClosed` can confirm by `DocumentId` that
        /// the same document closed, and then remove its `_docs` entry by this hash.
        /// </summary>
        private int _closingDocumentId;
        private int _closingDocumentHashCode;
        /// <summary>
        /// Set from the sync options when synchronization starts, and read and cleared when it
        /// finishes, so only a sync that also saved the local file counts as a save.
        /// </summary>
        private bool _saveLocalWhenSynchronized;
        /// <summary>
        /// Null means no active document is known. Otherwise it is the `_docs` key of the active
        /// document.
        /// </summary>
        private int? _activeDocumentHashCode;
        private string _activeDocumentTitle;
        private bool _isDisposed;
        private readonly NotifierLogger _logger = new NotifierLogger("SaveNotifierService");
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Create new instance of <see cref="SaveNotifierService"/>
        /// </summary>
        /// <param name="uiApplication"><see cref="UIApplication"/></param>
        /// <param name="uiControlledApplication"><see cref="UIControlledApplication"/></param>
        public SaveNotifierService(UIApplication uiApplication, UIControlledApplication uiControlledApplication)
            : base(uiApplication, uiControlledApplication)
        {
            // Storage key under which the user's settings are read and written.
            _userSettingsService = new UserSettingsService("RevitSaveNotifierSettings");
            _docs = new Dictionary<int, DateTime>();

            // `Dispose` unsubscribes exactly this set of handlers.
            UiApplication.ViewActivated += UiApplicationOnViewActivated;
            UiApplication.Application.DocumentCreated += ApplicationOnDocumentCreated;
            UiApplication.Application.DocumentOpened += ApplicationOnDocumentOpened;
            UiApplication.Application.DocumentClosing += ApplicationOnDocumentClosing;
            UiApplication.Application.DocumentClosed += ApplicationOnDocumentClosed;
            UiApplication.Application.DocumentSaved += ApplicationOnDocumentSaved;
            UiApplication.Application.DocumentSavedAs += ApplicationOnDocumentSavedAs;
            UiApplication.Application.DocumentSynchronizingWithCentral += ApplicationOnDocumentSynchronizingWithCentral;
            UiApplication.Application.DocumentSynchronizedWithCentral += ApplicationOnDocumentSynchronizedWithCentral;

            // Fires every 60 000 ms, which is one minute and matches the whole-minute intervals.
            // It is created stopped; only `Initialize` starts it.
            _timer = new Timer(60000);
            _timer.AutoReset = true;
            _timer.Elapsed += TimerOnElapsed;

            _logger.Info("Сервис создан, выполнена подписка на события Revit", ".ctor");
        }

        /// <summary>
        /// Инициализация сервиса: чтение настроек, запуск таймера и раскраса заголовка окна Revit
        /// </summary>
        public void Initialize()
        {
            _logger.Info("Инициализация сервиса", nameof(Initialize));

            // Reloading here means a repeated `Initialize` picks up changed settings, the minimum
            // interval and the colour mode together.
            _settings = LoadSettings();
            _logger.Info($"Настройки: {DescribeSettings(_settings)}", nameof(Initialize));
            var allIntervals = new List<int>();
            if (_settings.UseGreenNotifier)
                allIntervals.Add(_settings.GreenNotifierInterval);

            if (_settings.UseOrangeNotifier)
                allIntervals.Add(_settings.OrangeNotifierInterval);

            if (_settings.UseRedNotifier)
                allIntervals.Add(_settings.RedNotifierInterval);
            // Example: green enabled at 10, orange disabled, red enabled at 30 gives a minimum of
            // 10.
            _minimumInterval = allIntervals.Count > 0 ? allIntervals.Min() : int.MaxValue;
            _logger.Info(
                $"Минимальный интервал уведомления: {(allIntervals.Count > 0 ? _minimumInterval.ToString() : "не задан ни один уровень")}",
                nameof(Initialize));

            if (ModPlus.TitleColorizeService == null)
            {
                _logger.Warning(
                    $"TitleColorizeService не создан. Раскраска заголовка выполняться не будет",
                    nameof(Initialize));
            }

            // The colour mode is passed on only when the colorize service exists; its absence was
            // already logged above.
            ModPlus.TitleColorizeService?.SetVividColors(_settings.VividColors);

            // В момент загрузки Revit события активации документа может еще не быть,
            // поэтому текущий активный документ считываем явно
            CaptureActiveDocument();

            // Both branches set the timer state explicitly, so each call leaves the timer running
            // or stopped to match the freshly loaded settings.
            if (IsDisabled())
            {
                _logger.Info(
                    "Сервис отключен настройками. Таймер остановлен, уровень уведомления сброшен",
                    nameof(Initialize));
                _timer.Stop();
                SetLevel(NotifierLevel.None);
            }
            else
            {
                _logger.Info("Сервис включен. Таймер запущен с интервалом 60 сек", nameof(Initialize));
                _timer.Start();
                // Checks at once instead of waiting up to a minute for the first tick.
                CheckCurrentDocumentAndChangeTitle();
            }
        }

        /// <summary>
        /// Загрузить настройки
        /// </summary>
        /// <returns>Настройки сервиса</returns>
        public SaveNotifierSettings LoadSettings()
        {
            // User-stored values are loaded first; organization values, when present and valid,
            // override them below.
            var settings = _userSettingsService.Get<SaveNotifierSettings>();

            // Интервалы, заданные вручную, приводятся к допустимому диапазону
            settings.GreenNotifierInterval = ClampInterval(settings.GreenNotifierInterval);
            settings.OrangeNotifierInterval = ClampInterval(settings.OrangeNotifierInterval);
            settings.RedNotifierInterval = ClampInterval(settings.RedNotifierInterval);

            // Each organization value is accepted only if it parses as an integer within 5..120.
            // Example: green "15", orange "abc", red missing gives green 15 enabled, orange and
            // red switched off, and `Notify` forced on.
            if (ModPlusAPI.OrganizationConfigFile.Exists)
            {
                var anySet = false;

                // Если задано хотя бы одно значение, то для значений, которые не удалось распарсить
                // или которые вне допустимого диапазона, флаг использования сбрасывается
                var valueFromFile = ModPlusAPI.OrganizationConfigFile.GetValue("SaveNotifierService", "GreenNotifierInterval");
                var greenIntervalError = false;
                var orangeIntervalError = false;
                var redIntervalError = false;
                if (!string.IsNullOrEmpty(valueFromFile) &&
                    int.TryParse(valueFromFile, out var value) &&
                    value >= MinimumAllowedInterval &&
                    value <= MaximumAllowedInterval)
                {
                    settings.GreenNotifierInterval = value;
                    settings.UseGreenNotifier = true;
                    // Any valid organization interval turns notification on, whatever the user
                    // chose.
                    settings.Notify = true;
                    anySet = true;
                }
                else
                    greenIntervalError = true;

                valueFromFile = ModPlusAPI.OrganizationConfigFile.GetValue("SaveNotifierService", "OrangeNotifierInterval");
                if (!string.IsNullOrEmpty(valueFromFile) &&
                    int.TryParse(valueFromFile, out value) &&
                    value >= MinimumAllowedInterval &&
                    value <= MaximumAllowedInterval)
                {
                    settings.OrangeNotifierInterval = value;
                    settings.UseOrangeNotifier = true;
                    settings.Notify = true;
                    anySet = true;
                }
                else
                    orangeIntervalError = true;

                valueFromFile = ModPlusAPI.OrganizationConfigFile.GetValue("SaveNotifierService", "RedNotifierInterval");
                if (!string.IsNullOrEmpty(valueFromFile) &&
                    int.TryParse(valueFromFile, out value) &&
                    value >= MinimumAllowedInterval &&
                    value <= MaximumAllowedInterval)
                {
                    settings.RedNotifierInterval = value;
                    settings.UseRedNotifier = true;
                    settings.Notify = true;
                    anySet = true;
                }
                else
                    redIntervalError = true;

                // When no organization value is valid, the user's settings, including their enable
                // flags, are returned unchanged.
                if (anySet)
                {
                    // This flag makes `SaveSettings` skip writing, so the organization values are
                    // applied again on every load.
                    settings.IsSetByOrganizationSettings = true;

                    if (greenIntervalError)
                        settings.UseGreenNotifier = false;
                    if (orangeIntervalError)
                        settings.UseOrangeNotifier = false;
                    if (redIntervalError)
                        settings.UseRedNotifier = false;

                    _logger.Info("Настройки заданы настройками организации", nameof(LoadSettings));
                }
            }

            return settings;
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        /// <param name="settings"><see cref="SaveNotifierSettings"/></param>
        public void SaveSettings(SaveNotifierSettings settings)
        {
            // Если настройки заданы настройками организации - они не сохраняются,
            // чтобы при следующей загрузке снова применялись настройки организации
            if (!settings.IsSetByOrganizationSettings)
            {
                _logger.Info($"Сохранение настроек: {DescribeSettings(settings)}", nameof(SaveSettings));
                _userSettingsService.Set(settings);
            }
            else
                _logger.Info("Настройки заданы настройками организации и не сохраняются", nameof(SaveSettings));
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            // Repeated calls return here, so unsubscribing and disposing the timer happen once.
            if (_isDisposed)
                return;
            _isDisposed = true;

            // Failures while stopping are only logged, so `Dispose` never throws.
            try
            {
                _timer.Stop();
                _timer.Elapsed -= TimerOnElapsed;
                _timer.Dispose();

                UiApplication.ViewActivated -= UiApplicationOnViewActivated;
                UiApplication.Application.DocumentCreated -= ApplicationOnDocumentCreated;
                UiApplication.Application.DocumentOpened -= ApplicationOnDocumentOpened;
                UiApplication.Application.DocumentClosing -= ApplicationOnDocumentClosing;
                UiApplication.Application.DocumentClosed -= ApplicationOnDocumentClosed;
                UiApplication.Application.DocumentSaved -= ApplicationOnDocumentSaved;
                UiApplication.Application.DocumentSavedAs -= ApplicationOnDocumentSavedAs;
                UiApplication.Application.DocumentSynchronizingWithCentral -=
                    ApplicationOnDocumentSynchronizingWithCentral;
                UiApplication.Application.DocumentSynchronizedWithCentral -=
                    ApplicationOnDocumentSynchronizedWithCentral;

                _logger.Info("Сервис остановлен, выполнена отписка от событий Revit", nameof(Dispose));
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка остановки сервиса", exception, nameof(Dispose));
            }
        }

        /// <summary>
        /// A new document is treated as just saved, so it starts at level `None`.
        /// </summary>
        private void ApplicationOnDocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            if (e.Document == null)
                return;

            lock (_syncRoot)
            {
                // The indexer overwrites any existing entry, so a repeated hash only resets its
                // time.
                _docs[e.Document.GetHashCode()] = DateTime.Now;
            }

            _logger.Info(
                $"Событие DocumentCreated: {DescribeDocument(e.Document)}. Время сохранения принято за текущее",
                nameof(ApplicationOnDocumentCreated));
        }

        private void ApplicationOnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            if (e.Document == null)
                return;

            lock (_syncRoot)
            {
                _docs[e.Document.GetHashCode()] = DateTime.Now;
            }

            _logger.Info(
                $"Событие DocumentOpened: {DescribeDocument(e.Document)}. Время сохранения принято за текущее",
                nameof(ApplicationOnDocumentOpened));
        }

        private void ApplicationOnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            _closingDocumentId = e.DocumentId;
            _closingDocumentHashCode = e.Document.GetHashCode();
            _logger.Info(
                $"Событие DocumentClosing: {DescribeDocument(e.Document)}, {nameof(DocumentClosingEventArgs.DocumentId)} = {e.DocumentId}",
                nameof(ApplicationOnDocumentClosing));
        }

        /// <summary>
        /// Only the close that matches the `DocumentId` recorded in `DocumentClosing` removes an
        /// entry; a failed or cancelled close leaves the timestamps untouched.
        /// </summary>
        private void ApplicationOnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            // Закрытие отменено или не удалось - документ остается открытым
            if (e.Status != RevitAPIPostEventStatus.Succeeded)
                return;

            // Закрылся не тот файл - ничего не делаем
            if (_closingDocumentId != e.DocumentId)
            {
                _logger.Info(
                    $"Событие DocumentClosed: {nameof(DocumentClosedEventArgs.DocumentId)} = {e.DocumentId} не совпадает с ожидаемым {_closingDocumentId}. Событие пропущено",
                    nameof(ApplicationOnDocumentClosed));
                return;
            }

            lock (_syncRoot)
            {
                // Removing a key that is absent does nothing, so a document with no recorded time
                // closes without error.
                _docs.Remove(_closingDocumentHashCode);

                // Закрылся активный документ - активный документ сбрасывается до прихода следующей активации
                if (_activeDocumentHashCode == _closingDocumentHashCode)
                {
                    _activeDocumentHashCode = null;
                    _activeDocumentTitle = null;
                }
            }

            _logger.Info(
                $"Событие DocumentClosed: {nameof(DocumentClosedEventArgs.DocumentId)} = {e.DocumentId}, hash = {_closingDocumentHashCode}",
                nameof(ApplicationOnDocumentClosed));
            // Recomputes the title. With the active document cleared, the check finds no time and
            // resets the level to `None`.
            UpdateTitle();
        }

        private void UiApplicationOnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            _logger.Info($"Событие ViewActivated: {DescribeDocument(e.Document)}",
                nameof(UiApplicationOnViewActivated));

            // A null document keeps the previously active one rather than clearing it.
            if (e.Document != null)
                SetActiveDocument(e.Document);

            UpdateTitle();
        }

        /// <summary>
        /// Runs on a timer thread, so the check reads shared state under `_syncRoot`.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            if (IsDisabled())
            {
                _logger.Info("Тик таймера: сервис отключен настройками, проверка не выполняется", nameof(TimerOnElapsed));
                return;
            }

            CheckCurrentDocumentAndChangeTitle();
        }

        private void ApplicationOnDocumentSaved(object sender, DocumentSavedEventArgs e)
        {
            _logger.Info($"Событие DocumentSaved: {DescribeDocument(e.Document)}",
                nameof(ApplicationOnDocumentSaved));
            HandleSavedAction(e.Document);
        }

        private void ApplicationOnDocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            _logger.Info($"Событие DocumentSavedAs: {DescribeDocument(e.Document)}",
                nameof(ApplicationOnDocumentSavedAs));
            HandleSavedAction(e.Document);
        }

        private void ApplicationOnDocumentSynchronizedWithCentral(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            _logger.Info(
                $"Событие DocumentSynchronizedWithCentral: {DescribeDocument(e.Document)}, локальный файл сохранялся = {_saveLocalWhenSynchronized}",
                nameof(ApplicationOnDocumentSynchronizedWithCentral));
            // A sync that did not save the local file leaves the timestamp unchanged, and the flag
            // is cleared so it cannot carry over to a later sync.
            if (_saveLocalWhenSynchronized)
            {
                HandleSavedAction(e.Document);
                _saveLocalWhenSynchronized = false;
            }
        }

        private void ApplicationOnDocumentSynchronizingWithCentral(object sender,
            DocumentSynchronizingWithCentralEventArgs e)
        {
            _saveLocalWhenSynchronized = e.Options.SaveLocalFile;
            _logger.Info(
                $"Событие DocumentSynchronizingWithCentral: {DescribeDocument(e.Document)}, SaveLocalFile = {e.Options.SaveLocalFile}",
                nameof(ApplicationOnDocumentSynchronizingWithCentral));
        }

        /// <summary>
        /// A save sets the timestamp to now, so the next check sees 0 elapsed minutes. That is
        /// below every allowed interval (at least 5), so the title drops to `None`.
        /// </summary>
        private void HandleSavedAction(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null)
                return;

            lock (_syncRoot)
            {
                _docs[doc.GetHashCode()] = DateTime.Now;
            }

            UpdateTitle();
        }

        /// <summary>
        /// Считать текущий активный документ напрямую - он может быть уже определен,
        /// даже если событие <see cref="UIApplication.ViewActivated"/> еще не произошло
        /// </summary>
        private void CaptureActiveDocument()
        {
            try
            {
                // Each step may be null; a null document clears the active document through
                // `SetActiveDocument`. Any exception is logged instead of breaking `Initialize`.
                SetActiveDocument(ModPlus.UiApplication?.ActiveUIDocument?.Document);
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка считывания активного документа", exception, nameof(CaptureActiveDocument));
            }
        }

        private void SetActiveDocument(Autodesk.Revit.DB.Document doc)
        {
            // The hash and title are computed outside the lock, and only the assignment is locked,
            // so both fields always change together.
            var newHashCode = doc?.GetHashCode();
            var newTitle = GetDocumentTitle(doc);

            lock (_syncRoot)
            {
                _activeDocumentHashCode = newHashCode;
                _activeDocumentTitle = newTitle;
            }

            _logger.Info($"Активный документ: {DescribeActiveDocument(newHashCode, newTitle)}",
                nameof(SetActiveDocument));
        }

        /// <summary>
        /// Shared entry point for event handlers; it decides between resetting the level and
        /// running a full check.
        /// </summary>
        private void UpdateTitle()
        {
            if (IsDisabled())
            {
                _logger.Info(
                    "Обновление заголовка: сервис отключен настройками, уровень уведомления сброшен",
                    nameof(UpdateTitle));
                SetLevel(NotifierLevel.None);
            }
            else
            {
                CheckCurrentDocumentAndChangeTitle();
            }
        }

        /// <summary>
        /// Copies the active document and its timestamp under the lock, then computes and applies
        /// the level outside it. Errors are logged, so a failed check never escapes into a Revit
        /// event or the timer.
        /// </summary>
        private void CheckCurrentDocumentAndChangeTitle()
        {
            try
            {
                var lastSave = DateTime.MinValue;
                bool hasTime;
                int? currentHashCode;
                string currentTitle;
                lock (_syncRoot)
                {
                    currentHashCode = _activeDocumentHashCode;
                    currentTitle = _activeDocumentTitle;
                    // The `is { } hashCode` pattern succeeds only for a non-null hash, and the
                    // time counts as known only when that document has a `_docs` entry.
                    hasTime = currentHashCode is { } hashCode && _docs.TryGetValue(hashCode, out lastSave);
                }

                // No known time occurs, for example, when the document captured by `Initialize`
                // has raised no create, open or save event since the handlers were subscribed.
                if (!hasTime)
                {
                    _logger.Info(
                        $"Проверка: активный документ = {DescribeActiveDocument(currentHashCode, currentTitle)}, время последнего сохранения не известно, уровень = {NotifierLevel.None}",
                        nameof(CheckCurrentDocumentAndChangeTitle));
                    SetLevel(NotifierLevel.None);

                    return;
                }

                // The cast truncates, so 9 min 59 s counts as 9 minutes.
                var interval = (int)(DateTime.Now - lastSave).TotalMinutes;
                // Example with minimum 10: 9 minutes gives `None`, while 12 minutes is passed to
                // `GetLevelByInterval`.
                var notifierLevel = interval < _minimumInterval ? NotifierLevel.None : GetLevelByInterval(interval);
                _logger.Info(
                    $"Проверка: активный документ = {DescribeActiveDocument(currentHashCode, currentTitle)}, " +
                    $"последнее сохранение = {lastSave:HH:mm:ss}, прошло минут = {interval}, " +
                    $"минимальный интервал = {_minimumInterval}, уровень = {notifierLevel}",
                    nameof(CheckCurrentDocumentAndChangeTitle));
                SetLevel(notifierLevel);
            }
            catch (Exception exception)
            {
                _logger.Error("Ошибка проверки документа", exception, nameof(CheckCurrentDocumentAndChangeTitle));
            }
        }

        /// <summary>
        /// Without the colorize service the level is only logged, and nothing else changes.
        /// </summary>
        private void SetLevel(NotifierLevel level)
        {
            if (ModPlus.TitleColorizeService == null)
            {
                _logger.Warning(
                    $"Уровень фона заголовка {level} не передан: {nameof(ModPlus.TitleColorizeService)} не создан",
                    nameof(SetLevel));
            }
            else
                ModPlus.TitleColorizeService.SetBackgroundLevel(level);
        }

        /// <summary>
        /// Ограничить интервал допустимым диапазоном
        /// </summary>
        /// <param name="interval">Интервал в минутах</param>
        private static int ClampInterval(int interval)
        {
            // Examples: 2 becomes 5, 200 becomes 120, and 30 stays 30.
            if (interval < MinimumAllowedInterval)
                return MinimumAllowedInterval;

            return interval > MaximumAllowedInterval ? MaximumAllowedInterval : interval;
        }

        private static string DescribeSettings(SaveNotifierSettings settings)
        {
            if (settings == null)
                return "не заданы";

            return $"{nameof(SaveNotifierSettings.Notify)} = {settings.Notify}, " +
                   $"{nameof(SaveNotifierSettings.VividColors)} = {settings.VividColors}, " +
                   $"зеленый = {settings.UseGreenNotifier}/{settings.GreenNotifierInterval} мин, " +
                   $"оранжевый = {settings.UseOrangeNotifier}/{settings.OrangeNotifierInterval} мин, " +
                   $"красный = {settings.UseRedNotifier}/{settings.RedNotifierInterval} мин, " +
                   $"{nameof(SaveNotifierSettings.IsSetByOrganizationSettings)} = {settings.IsSetByOrganizationSettings}";
        }

        private static string DescribeDocument(Autodesk.Revit.DB.Document doc)
        {
            // A missing document is described instead of throwing, so logging never fails on null
            // arguments.
            return doc == null ? "документ отсутствует" : $"'{GetDocumentTitle(doc)}', hash = {doc.GetHashCode()}";
        }

        private static string DescribeActiveDocument(int? hashCode, string title) =>
            hashCode is null ? "отсутствует" : $"'{title}' (hash = {hashCode})";

        /// <summary>
        /// Получить имя документа безопасно - у только что созданного или только что закрытого документа свойство <see cref="Autodesk.Revit.DB.Document.Title"/> может быть недоступно
        /// </summary>
        /// <param name="doc">Документ</param>
        private static string? GetDocumentTitle(Autodesk.Revit.DB.Document? doc)
        {
            if (doc == null)
                return null;

            try
            {
                // Title access is wrapped because it can throw for a document being created or
                // closed; a fixed placeholder text is returned instead.
                return doc.Title;
            }
            catch (Exception)
            {
                return "не удалось получить имя документа";
            }
        }

        /// <summary>
        /// Get current <see cref="NotifierLevel"/> by the given interval
        /// </summary>
        /// <param name="interval">Interval in minutes</param>
        private NotifierLevel GetLevelByInterval(int interval)
        {
            // The levels are checked green, then orange, then red, and each later match overwrites
            // the earlier one, so red wins whenever reached. Example: green 10, orange 20, red 30
            // and 25 minutes gives `Orange`. With orange 40, red 30 and 35 minutes, red is reached
            // even though orange is not, so the result is `Red`.
            var level = NotifierLevel.None;
            if (_settings.UseGreenNotifier && interval >= _settings.GreenNotifierInterval)
                level = NotifierLevel.Green;

            if (_settings.UseOrangeNotifier && interval >= _settings.OrangeNotifierInterval)
                level = NotifierLevel.Orange;

            if (_settings.UseRedNotifier && interval >= _settings.RedNotifierInterval)
                level = NotifierLevel.Red;

            return level;
        }

        /// <summary>
        /// Disabled when the settings are not loaded, notification is off, or all three levels are
        /// off; each case makes the caller reset the title to `None`.
        /// </summary>
        private bool IsDisabled()
        {
            if (_settings == null)
                return true;

            if (!_settings.Notify)
                return true;

            if (!_settings.UseGreenNotifier && !_settings.UseOrangeNotifier && !_settings.UseRedNotifier)
                return true;

            return false;
        }
    }
}
