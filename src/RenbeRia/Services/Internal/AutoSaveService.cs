/*
 * Runs autosave and backup-file housekeeping for open Revit documents, keyed in a concurrent
 * dictionary by each document's hash code. DocumentChanged marks a tracked document modified and
 * sets its due time. A background thread only raises flags once that time passes. The Idling and
 * ViewActivated handlers then save through ModPlus.RevitEvent.Run, backing off after failures and
 * pausing after three. Open, save and close events copy an open-state file and move numbered
 * backup files and *_backup folders into a BAK directory, trimmed to BackupsCount. Settings come
 * from the user config and can be locked by the organization config; log lines are deduplicated
 * and flushed to file by a one-second timer.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RenbeRia.Enums;
using RenbeRia.Models.Internal;
using RenbeRia.Utils.Internal;
using ModPlusAPI;
using ModPlusAPI.Enums;
using ModPlusAPI.Mvvm;
using ModPlusAPI.Services;
using ModPlusAPI.Windows;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using Constants = ModPlusAPI.Constants;
using MessageBox = ModPlusAPI.Windows.MessageBox;

namespace RenbeRia.Services.Internal
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class AutoSaveService : ObservableObject
    {
        /// <summary>
        /// Group name passed to Language.GetItem for every localized message and label in this
        /// class.
        /// </summary>
        private const string LangItem = "RevitDlls";
        /// <summary>
        /// Current polling thread and the source of its token. StartThreadLoop replaces both
        /// together and StopThreadLoop clears both.
        /// </summary>
        private Thread? _thread;
        private CancellationTokenSource? _threadCts;
        private readonly UIControlledApplication _application;
        /// <summary>
        /// Tracking state per eligible document, keyed by Document.GetHashCode(). Every handler
        /// looks a document up by that same hash, so a document missing from here is ignored by the
        /// save and prompt logic.
        /// </summary>
        private readonly ConcurrentDictionary<int, DocInfo> _documents;
        /// <summary>
        /// Set by OnDocumentClosing and read by OnDocumentClosed, which finds the entry to remove
        /// through this field and not through its own event args. It is reset to 0 after a
        /// successful removal.
        /// </summary>
        private int _closingDocumentHash;
        /// <summary>
        /// Keeps PromptNotSaved and PromptAutosavePaused from opening a second message box while
        /// one is already shown. It is cleared once MessageBox.Show returns.
        /// </summary>
        private bool _isPromptMessageShowing;

        private readonly RevitStatusBar _revitStatusBar;

        /// <summary>
        /// Guards the one-time lazy creation of _logger in GetLogger.
        /// </summary>
        private readonly object _loggerSyncRoot = new object();
        /// <summary>
        /// Records waiting to be written. AddToLogBuffer and the window-closing pass of
        /// FlushLogBuffer enqueue, and only FlushLogBuffer dequeues.
        /// </summary>
        private readonly ConcurrentQueue<LogRecord> _logQueue = new ConcurrentQueue<LogRecord>();
        /// <summary>
        /// One entry per distinct "type: message" key. It lets repeats of a line within
        /// LogDedupWindow be counted instead of written.
        /// </summary>
        private readonly ConcurrentDictionary<string, LogDedupEntry> _logDedup =
            new ConcurrentDictionary<string, LogDedupEntry>();
        /// <summary>
        /// Taken only with Monitor.TryEnter, so a timer tick that overlaps a running flush returns
        /// at once instead of waiting.
        /// </summary>
        private readonly object _logWriteLock = new object();
        /// <summary>
        /// Failed or read-only save attempts per document hash. ResetFailedSaveState clears one
        /// entry after any successful save, Save As or sync, and ChangeState clears all of them.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _failedSaveCount =
            new ConcurrentDictionary<int, int>();
        /// <summary>
        /// Keys (the path, or "title:" plus the title) already reported as not applicable or as
        /// cloud documents. Only the keys matter; the byte value is unused. OnDocumentClosing
        /// removes the keys, so a reopened document is reported again.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _notApplicableLogged =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan LogDedupWindow = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan LogFlushInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The pause after failed attempt n is the entry at index min(n - 1, 2): attempt 1 waits 1
        /// minute, attempt 2 waits 2, and attempt 3 and later wait 5.
        /// </summary>
        private static readonly int[] FailedSaveBackoffMinutes = new[] { 1, 2, 5 };
        /// <summary>
        /// When a document reaches this many failures, TrySaveDocument stops trying and postpones
        /// it by an hour, and OnIdling shows the paused prompt for it once.
        /// </summary>
        private const int FailedSaveThreshold = 3;
        /// <summary>
        /// Mutable repeat-tracking state for one distinct message. AddToLogBuffer and
        /// FlushLogBuffer both lock on the entry itself. FirstSeen starts the current window,
        /// SuppressedCount holds the repeats swallowed since then, and WindowOpen becomes false
        /// once the flush has reported them.
        /// </summary>
        private sealed class LogDedupEntry
        {
            public DateTime FirstSeen;
            public int SuppressedCount;
            public bool WindowOpen;
            public string? Message;
            public ResultItemType Type;
        }
        /// <summary>
        /// An immutable line waiting in _logQueue for the flush timer.
        /// </summary>
        private sealed class LogRecord
        {
            public LogRecord(string message, ResultItemType type)
            {
                Message = message;
                Type = type;
            }
            public string Message { get; }
            public ResultItemType Type { get; }
        }
        /// <summary>
        /// Nullable backing fields: null means the value is not yet read from the user config, and
        /// the getter fills it on first use. LoadOrganizationSettings may fill them first, and then
        /// the user config value is never read.
        /// </summary>
        private bool? _isEnabledAutosave;

        private AutosaveDocument? _autosaveDocument;

        private int? _interval;

        private bool? _remindIfNotSavedDocument;

        private bool? _moveBackupFiles;

        private bool? _moveBackupFolders;

        private int? _backupsCount;

        /// <summary>
        /// Stays null until first read. An empty string means no custom folder, which is what
        /// RemoveBackupDirectoryCommand sets.
        /// </summary>
        private string _backupDirectory;

        /// <summary>
        /// Set from the start to the end of a sync with central or a reload latest. While it is
        /// true, MoveBackupFile and MoveBackupFolder return without touching any files.
        /// </summary>
        private bool _isAsyncInWork;

        #region Документы, не обрабатываемые службой автосохранения

        /// <summary>
        /// Причины, по которым для документа менеджер не может вести отслеживаемую сессию.
        /// Такие документы не добавляются в _documents,
        /// но причина однократно пишется в лог, чтобы не засорять его повторами.
        /// </summary>
        private enum NotApplicableReason
        {
            None,
            Linked,
            ReadOnly,
            TypeMismatch,
            Untitled
        }

        /// <summary>
        /// Проверка, подходит ли документ для службы автосохранения
        /// </summary>
        /// <param name="document">Открываемый/создаваемый документ</param>
        /// <returns>
        /// None — документ подходит для менеджера (обычный проект/семейство),
        /// иначе конкретная причина исключения
        /// </returns>
        private NotApplicableReason GetNotApplicableReason(Document document)
        {
            // The checks run in this order and the first match wins. A read-only family document
            // with only projects enabled is therefore reported as ReadOnly, not TypeMismatch.
            if (document.IsLinked) return NotApplicableReason.Linked;
            if (string.IsNullOrEmpty(document.Title)) return NotApplicableReason.Untitled;
            if (document.IsReadOnly || document.IsReadOnlyFile) return NotApplicableReason.ReadOnly;
            // For example, with AutosaveDocument = Project a family document gives false and
            // becomes TypeMismatch, while ProjectAndFamily accepts both kinds.
            var isMatchingType = document.IsFamilyDocument
                ? AutosaveDocument is AutosaveDocument.Family or AutosaveDocument.ProjectAndFamily
                : AutosaveDocument is AutosaveDocument.Project or AutosaveDocument.ProjectAndFamily;
            return isMatchingType ? NotApplicableReason.None : NotApplicableReason.TypeMismatch;
        }

        /// <summary>
        /// Причина в текстовом виде для лога
        /// </summary>
        private static string NotApplicableReasonToString(NotApplicableReason reason)
        {
            // None and any other value map to an empty string. LogNotApplicableOnce returns on
            // None before it calls this method.
            return reason switch
            {
                NotApplicableReason.Linked => ModPlusAPI.Language.GetItem(LangItem, "sl20"),
                NotApplicableReason.ReadOnly => ModPlusAPI.Language.GetItem(LangItem, "sl21"),
                NotApplicableReason.TypeMismatch => ModPlusAPI.Language.GetItem(LangItem, "sl22"),
                NotApplicableReason.Untitled => ModPlusAPI.Language.GetItem(LangItem, "sl24"),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Однократно (в рамках сессии Revit) информирует пользователя о блокировке работы
        /// служби автосохранения для конкретного документа
        /// </summary>
        private void LogNotApplicableOnce(Document document, NotApplicableReason reason)
        {
            if (reason is NotApplicableReason.None) return;
            // ключ — путь документа; для несохранённых документов пути нет —
            // используем заголовок с префиксом
            var logKey = !string.IsNullOrEmpty(document.PathName)
                ? document.PathName
                : "title:" + document.Title;
            // TryAdd succeeds only the first time a key is seen, so each document logs its reason
            // once until OnDocumentClosing removes the key.
            if (_notApplicableLogged.TryAdd(logKey, 0))
            {
                AddLogInfo(string.Format(
                    ModPlusAPI.Language.GetItem(LangItem, "sl19"),
                    document.Title, NotApplicableReasonToString(reason)));
            }
        }

        /// <summary>
        /// Признак, что документ хранится в облаке (BIM 360 / Autodesk Docs).
        /// </summary>
        private static bool IsCloudDocument(Document document)
        {
            if (document is null) return false;
            try
            {
                // IsModelInCloud is wrapped in try because it can throw for some documents. The
                // path-prefix check below is the fallback.
                if (document.IsModelInCloud) return true;
            }
            catch
            {
                // свойство работает не для всех типов документов
            }

            var pathName = document.PathName;
            if (string.IsNullOrEmpty(pathName)) return false;
            return pathName.StartsWith("Autodesk Docs:", StringComparison.OrdinalIgnoreCase)
                || pathName.StartsWith("BIM 360:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Однократно (в рамках сессии Revit) информирует пользователя о том,
        /// что для облачного документа автосохранение попыток в файл не делает
        /// </summary>
        private void LogCloudDocumentOnce(Document document)
        {
            // This shares _notApplicableLogged with LogNotApplicableOnce, so once either message
            // is logged for a key, the other is suppressed for that key too.
            var logKey = !string.IsNullOrEmpty(document.PathName)
                ? document.PathName
                : "title:" + document.Title;
            if (_notApplicableLogged.TryAdd(logKey, 0))
            {
                AddLogInfo(string.Format(
                    ModPlusAPI.Language.GetItem(LangItem, "sl23"), document.Title));
            }
        }
        #endregion

        #region Логирование
        /// <summary>
        /// Once LoggerService construction fails, GetLogger stops retrying and returns null.
        /// FlushLogBuffer then returns after dequeuing a batch, so those records are discarded.
        /// </summary>
        private bool _isLoggerCreationFailed;
        private LoggerService? _logger;
        private System.Timers.Timer? _logFlushTimer;
        #endregion

        #region Конструктор

        /// <inheritdoc/>
        public AutoSaveService(UIControlledApplication application)
        {
            // Сначала запуск таймера, сбрасывающего буфер логов в файл
            StartLogFlushTimer();
            // The flush timer is started before this first AddLogInfo, so the constructor's own
            // messages get written. The next line logs how many legacy log files
            // MigrateLegacyLogFiles deleted.
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s39"));
            AddLogInfo(string.Format("{0}: {1}",
                ModPlusAPI.Language.GetItem(LangItem, "s38"),
                MigrateLegacyLogFiles()));
            _application = application;
            _documents = new ConcurrentDictionary<int, DocInfo>();
            _revitStatusBar = RevitStatusBar.Create();
            // If the user config has no MoveBackupFolders key, the folder setting takes the
            // current value of MoveBackupFiles.
            if (string.IsNullOrEmpty(UserConfigFile.GetValue("Revit", "MoveBackupFolders")))
                _moveBackupFolders = MoveBackupFiles;
            // Organization settings load before the settings are printed and before ChangeState,
            // so locked values are the ones logged and acted on.
            LoadOrganizationSettings();
            PrintSettingsToLog();
            // UiApplication is still null here, so ChangeState skips the scan of open documents.
            // Only the event subscriptions and the missing-BAK-folder warning take effect now.
            ChangeState(true);
        }
        #endregion

        /// <summary>
        /// Есть ли настройки организации
        /// </summary>
        public bool IsVisibleMessageAboutOrganizationSettings { get; private set; }

        /// <summary>
        /// Использовать автосохранение проекта или семейства
        /// </summary>
        public bool IsEnabledAutosave
        {
            get
            {
                if (_isEnabledAutosave is null)
                {
                    // A missing or unparsable value gives false.
                    _isEnabledAutosave = bool.TryParse(UserConfigFile.GetValue("Revit", "IsEnabledAutoSaver"), out var val) && val;
                }

                return _isEnabledAutosave.Value;
            }

            set
            {
                _isEnabledAutosave = value;
                UserConfigFile.SetValue("Revit", "IsEnabledAutoSaver", value.ToString(), true);
                OnPropertyChanged(nameof(IsEnabledAutosave));
                // ChangeState resubscribes the handlers and restarts or stops the polling thread
                // for the new value. Passing false skips the missing-folder message box.
                ChangeState(false);
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s8") + ": " + BoolToYesNo(value));
            }
        }

        /// <summary>
        /// Изменение параметра IsEnabledAutosave заблокировано
        /// </summary>
        public bool IsEnabledChangeIsEnabledAutosave { get; private set; }

        /// <summary>
        /// Документ, для которого будет применено автосохранение
        /// </summary>
        public AutosaveDocument AutosaveDocument
        {
            get
            {
                if (_autosaveDocument is null)
                {
                    // A missing or unparsable value gives ProjectAndFamily.
                    _autosaveDocument = Enum.TryParse<AutosaveDocument>(
                        UserConfigFile.GetValue("Revit",
                            "AutosaveDocument"),
                        out var val)
                        ? val
                        : AutosaveDocument.ProjectAndFamily;
                }

                return _autosaveDocument.Value;
            }

            set
            {
                _autosaveDocument = value;
                UserConfigFile.SetValue("Revit", "AutosaveDocument", value.ToString(), true);
                OnPropertyChanged(nameof(AutosaveDocument));
                // ChangeState is not called here. Documents already in _documents stay tracked,
                // and the new type filter applies only where GetNotApplicableReason runs later
                // (create, open, untracked save, or the next ChangeState).
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s28") + " " + ToDisplayName(value));
            }
        }

        /// <summary>
        /// Изменение параметра AutosaveDocument заблокировано
        /// </summary>
        public bool IsEnabledChangeAutosaveDocument { get; private set; }

        /// <summary>
        /// Частота автосохранения
        /// </summary>
        public int Interval
        {
            get
            {
                if (_interval is null)
                {
                    // A missing or unparsable value gives 5 minutes. OnDocumentChanged reads it
                    // when a document first becomes modified, so a new value affects the next
                    // modification and not a timer that is already running.
                    _interval = int.TryParse(UserConfigFile.GetValue("Revit", "AutoSaveInterval"), out var val) ? val : 5;
                }

                return _interval.Value;
            }

            set
            {
                // Only the organization value is range-checked (5–60) in LoadOrganizationSettings.
                // This setter stores whatever it receives.
                UserConfigFile.SetValue("Revit", "AutoSaveInterval", value.ToString(), true);
                _interval = value;
                OnPropertyChanged(nameof(Interval));
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s10") + $" {value}");
            }
        }

        /// <summary>
        /// Изменение параметра Interval заблокировано
        /// </summary>
        public bool IsEnabledChangeInterval { get; private set; }

        /// <summary>
        /// Напоминать о том, что файл проекта/семейства не сохранён при изменениях в новом проекте
        /// </summary>
        public bool RemindIfNotSavedDocument
        {
            get
            {
                if (_remindIfNotSavedDocument is null)
                {
                    // A missing or unparsable value gives true, because a failed TryParse
                    // short-circuits to true.
                    _remindIfNotSavedDocument = !bool.TryParse(UserConfigFile.GetValue("Revit", "RemindIfNotSavedDocument"), out var val) || val;
                }

                return _remindIfNotSavedDocument.Value;
            }

            set
            {
                _remindIfNotSavedDocument = value;
                UserConfigFile.SetValue("Revit", "RemindIfNotSavedDocument", value.ToString(), true);
                OnPropertyChanged(nameof(RemindIfNotSavedDocument));
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s19") + ": " + BoolToYesNo(value));
            }
        }

        /// <summary>
        /// Изменение параметра RemindIfNotSaveDocument заблокировано
        /// </summary>
        public bool IsEnabledChangeRemindIfNotSaveDocument { get; private set; }

        /// <summary>
        /// Включена ли служба переноса файлов .0000 в папку BAK
        /// </summary>
        public bool MoveBackupFiles
        {
            get
            {
                if (_moveBackupFiles is null)
                {
                    // A missing or unparsable value gives false.
                    _moveBackupFiles = bool.TryParse(UserConfigFile.GetValue("Revit", "MoveBackupFiles"), out bool val) && val;
                }

                return _moveBackupFiles.Value;
            }

            set
            {
                UserConfigFile.SetValue("Revit", "MoveBackupFiles", value.ToString(), true);
                _moveBackupFiles = value;
                OnPropertyChanged(nameof(MoveBackupFiles));
                ChangeState(false);
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s25") + ": " + BoolToYesNo(value));
            }
        }

        /// <summary>
        /// Изменение параметра MoveBackupFiles заблокировано
        /// </summary>
        public bool IsEnabledChangeMoveBackupFiles { get; private set; }

        /// <summary>
        /// Включена ли служба переноса папок .0000 в папку BAK
        /// </summary>
        public bool MoveBackupFolders
        {
            get
            {
                if (_moveBackupFolders is null)
                {
                    // A missing or unparsable value gives false. The constructor may have already
                    // copied MoveBackupFiles into the backing field.
                    _moveBackupFolders = bool.TryParse(UserConfigFile.GetValue("Revit", "MoveBackupFolders"), out var val) && val;
                }

                return _moveBackupFolders.Value;
            }

            set
            {
                UserConfigFile.SetValue("Revit", "MoveBackupFolders", value.ToString(), true);
                _moveBackupFolders = value;
                OnPropertyChanged(nameof(MoveBackupFolders));
                ChangeState(false);
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s32") + ": " + BoolToYesNo(value));
            }
        }

        /// <summary>
        /// Изменение параметра MoveBackupFolders заблокировано
        /// </summary>
        public bool IsEnabledChangeMoveBackupFolders { get; private set; }

        /// <summary>
        /// Максимальное количество версий сохранения в папке BAK
        /// </summary>
        public int BackupsCount
        {
            get
            {
                if (_backupsCount is null)
                {
                    // A missing or unparsable value gives 3. MoveBackupFile keeps at most this
                    // many numbered copies in total across the document folder and the BAK folder.
                    _backupsCount = int.TryParse(UserConfigFile.GetValue("Revit", "BackupsCount"), out int val) ? val : 3;
                }

                return _backupsCount.Value;
            }

            set
            {
                UserConfigFile.SetValue("Revit", "BackupsCount", value.ToString(), true);
                _backupsCount = value;
                OnPropertyChanged(nameof(BackupsCount));
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s11") + $" {value}");
            }
        }

        /// <summary>
        /// Изменение параметра BackupsCount заблокировано
        /// </summary>
        public bool IsEnabledChangeBackupsCount { get; private set; }

        /// <summary>
        /// Пользовательская папка, в которую будет перемещение версии файлов и папок
        /// </summary>
        public string BackupDirectory
        {
            get => _backupDirectory ?? (_backupDirectory = UserConfigFile.GetValue("Revit", "AutoSaveBackupDirectory"));
            set
            {
                _backupDirectory = value;
                UserConfigFile.SetValue("Revit", "AutoSaveBackupDirectory", value, true);
                OnPropertyChanged(nameof(BackupDirectory));
                // IsVisibleAlertIcon is computed from BackupDirectory, so it is notified together
                // with it.
                OnPropertyChanged(nameof(IsVisibleAlertIcon));
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s13") + " " + value);
            }
        }

        /// <summary>
        /// Изменение параметра BackupDirectory заблокировано
        /// </summary>
        public bool IsEnabledChangeBackupDirectory { get; private set; }

        /// <summary>
        /// Нужно ли отображать иконку, что нет пользовательской папки
        /// </summary>
        public bool IsVisibleAlertIcon => !Directory.Exists(BackupDirectory) && !string.IsNullOrEmpty(BackupDirectory);

        /// <summary>
        /// Указать пользовательскую папку для BAK
        /// </summary>
        public ICommand SpecifyBackupDirectory => new RelayCommand<Window>(win => SafeExecute.Execute(() =>
        {
            // The picker starts in the current folder only if it exists, and otherwise in the temp
            // directory.
            var folderPickerDialog = new FolderPicker
            {
                InputPath = !string.IsNullOrEmpty(BackupDirectory) && Directory.Exists(BackupDirectory)
                    ? BackupDirectory
                    : Path.GetTempPath(),
                Title = ModPlusAPI.Language.GetItem(LangItem, "s13")
            };

            // The new path is assigned only when the dialog returns true. The setter then persists
            // and logs it.
            if (folderPickerDialog.ShowDialog(win, true) == true)
                BackupDirectory = folderPickerDialog.ResultPath;
        }));

        /// <summary>
        /// Сброс пользовательской папки для BAK
        /// </summary>
        public ICommand RemoveBackupDirectoryCommand => new RelayCommand(() => BackupDirectory = string.Empty);

        /// <summary>
        /// Открыть выбранную пользовательскую папку
        /// </summary>
        public ICommand OpenBackupDirectory => new RelayCommand(() => SafeExecute.Execute(() =>
        {
            if (!string.IsNullOrEmpty(BackupDirectory) && Directory.Exists(BackupDirectory))
            {
                PlatformUtils.OpenUrlInDefaultBrowser(BackupDirectory);
            }
            else
            {
                MessageBox.Show(ModPlusAPI.Language.GetItem(LangItem, "s16"), icon: MessageBoxIcon.Alert);
            }
        }));
        /// <summary>
        /// Открыть папку логов службы автосохранения.
        /// </summary>
        public ICommand ShowLogCommand => new RelayCommand(() => SafeExecute.Execute(() =>
        {
            // GetLogger may create the logger on this call. If creation fails it returns null and
            // the command does nothing.
            var folder = GetLogger()?.LogsDirectory;
            if (!string.IsNullOrEmpty(folder))
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }));

        /// <summary>
        /// UiApplication
        /// </summary>
        public UIApplication? UiApplication { get; set; }

        /// <summary>
        /// Rebuilds event subscriptions and tracking after a setting changes. Autosave-only
        /// handlers and the polling thread are attached only when IsEnabledAutosave is true. The
        /// open/save/close handlers stay attached while any of the three features is on.
        /// </summary>
        private void ChangeState(bool notifyNotFoundBackupFolder)
        {
            // With all three features off, tracking is dropped and nothing stays subscribed.
            // Documents come back only through later events after a feature is turned on again.
            if (!IsEnabledAutosave && !MoveBackupFiles && !MoveBackupFolders)
            {
                _documents.Clear();
                _failedSaveCount.Clear();
                UnsubscribeAll();
                return;
            }

            // Everything is unsubscribed before resubscribing, so no handler is attached twice.
            // Removing a handler that is not attached has no effect on a C# event.
            UnsubscribeAll();
            _failedSaveCount.Clear();

            if (UiApplication is not null && !UiApplication.Application.Documents.IsEmpty)
            {
                // The dictionary is rebuilt from the documents Revit has open, so Modified,
                // NeedSave and failure flags start fresh. When UiApplication is null, the existing
                // entries are kept.
                _documents.Clear();
                foreach (Document document in UiApplication.Application.Documents.OfType<Document>())
                {
                    var reason = GetNotApplicableReason(document);
                    if (reason != NotApplicableReason.None)
                    {
                        // документ для манагера не предназначен — однократно сообщаем причину и не регистрируем
                        LogNotApplicableOnce(document, reason);
                        continue;
                    }
                    var documentHashCode = document.GetHashCode();
                    if (_documents.TryAdd(documentHashCode, new DocInfo(document.Title, document.PathName) { IsCloudDocument = IsCloudDocument(document) }))
                    {
                        AddLogInfo(string.Format(ModPlusAPI.Language.GetItem(LangItem, "s41"), document.Title));
                    }

                    // Only local files that exist on disk get an open-state copy. Wait blocks this
                    // thread until the copy finishes.
                    if (IsCloudDocument(document))
                        LogCloudDocumentOnce(document);
                    else if (File.Exists(document.PathName))
                        Task.Factory.StartNew(() => SaveOpenStateFile(document.PathName)).Wait();
                }
            }

            if (IsEnabledAutosave)
            {
                _application.Idling += OnIdling;
                _application.ViewActivated += OnViewActivated;
                _application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                StartThreadLoop();
            }

            // These are attached whenever any feature is on, because opening, saving and closing
            // drive the backup file and folder moves as well as tracking.
            _application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            _application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            _application.ControlledApplication.DocumentClosed += OnDocumentClosed;
            _application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            _application.ControlledApplication.DocumentSaved += OnDocumentSaved;
            _application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
            _application.ControlledApplication.DocumentSynchronizingWithCentral += OnDocumentSynchronizingWithCentral;
            _application.ControlledApplication.DocumentSynchronizedWithCentral += OnDocumentSynchronizedWithCentral;
            _application.ControlledApplication.DocumentReloadingLatest += OnDocumentReloadingLatest;
            _application.ControlledApplication.DocumentReloadedLatest += OnDocumentReloadedLatest;
            // предупреждение об отсутствующей папке BAK
            if (notifyNotFoundBackupFolder)
            {
                // This only runs for the constructor's call, and it warns only when a configured
                // folder is missing, not when none is set.
                if (!string.IsNullOrEmpty(BackupDirectory) && !Directory.Exists(BackupDirectory))
                {
                    MessageBox.Show(
                        string.Format(ModPlusAPI.Language.GetItem(LangItem, "s29"), BackupDirectory),
                        icon: MessageBoxIcon.Alert);
                }
            }
        }

        /// <summary>
        /// Every setting starts editable. Each valid organization value then locks its setting and
        /// pre-fills the backing field, which takes priority over the user config. Invalid or
        /// out-of-range values are ignored, and the user's own value stays editable.
        /// </summary>
        private void LoadOrganizationSettings()
        {
            IsEnabledChangeIsEnabledAutosave = true;
            IsEnabledChangeAutosaveDocument = true;
            IsEnabledChangeInterval = true;
            IsEnabledChangeRemindIfNotSaveDocument = true;
            IsEnabledChangeMoveBackupFiles = true;
            IsEnabledChangeMoveBackupFolders = true;
            IsEnabledChangeBackupsCount = true;
            IsEnabledChangeBackupDirectory = true;

            if (!OrganizationConfigFile.Exists) return;
            var hasOrganizationSettings = false;
            string val = OrganizationConfigFile.GetValue("AutoSaveService", "IsEnabledAutosave");
            if (!string.IsNullOrEmpty(val)
                && bool.TryParse(val, out bool boolVal))
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeIsEnabledAutosave = false;
                _isEnabledAutosave = boolVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "AutosaveDocument");
            if (!string.IsNullOrEmpty(val)
                && Enum.TryParse<AutosaveDocument>(val, out AutosaveDocument enumVal))
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeAutosaveDocument = false;
                _autosaveDocument = enumVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "Interval");
            if (!string.IsNullOrEmpty(val)
                && int.TryParse(val, out int intVal)
                && intVal is >= 5 and <= 60)
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeInterval = false;
                _interval = intVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "RemindIfNotSavedDocument");
            if (!string.IsNullOrEmpty(val)
                && bool.TryParse(val, out boolVal))
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeRemindIfNotSaveDocument = false;
                _remindIfNotSavedDocument = boolVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "MoveBackupFiles");
            if (!string.IsNullOrEmpty(val)
                && bool.TryParse(val, out boolVal))
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeMoveBackupFiles = false;
                _moveBackupFiles = boolVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "MoveBackupFolders");
            if (!string.IsNullOrEmpty(val)
                && bool.TryParse(val, out boolVal))
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeMoveBackupFolders = false;
                _moveBackupFolders = boolVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "BackupsCount");
            if (!string.IsNullOrEmpty(val)
                && int.TryParse(val, out intVal)
                && intVal is >= 1 and <= 100)
            {
                IsVisibleMessageAboutOrganizationSettings = true;
                IsEnabledChangeBackupsCount = false;
                _backupsCount = intVal;
                hasOrganizationSettings = true;
            }

            val = OrganizationConfigFile.GetValue("AutoSaveService", "BackupDirectory");
            if (!string.IsNullOrEmpty(val))
            {
                // Variables such as %USERPROFILE% are expanded only when the value contains a
                // percent sign.
                if (val.Contains("%"))
                    val = Environment.ExpandEnvironmentVariables(val);
                var dirInfo = new DirectoryInfo(val);
                if (dirInfo.Exists)
                {
                    IsVisibleMessageAboutOrganizationSettings = true;
                    IsEnabledChangeBackupDirectory = false;
                    _backupDirectory = dirInfo.FullName;
                    hasOrganizationSettings = true;
                }
                else
                {
                    // A missing folder is created only when CreateBackupDirectory is true. If
                    // creation throws, the setting stays unlocked and the user value is used.
                    var createDirectory = bool.TryParse(OrganizationConfigFile.GetValue("AutoSaveService", "CreateBackupDirectory"), out boolVal) && boolVal;
                    if (createDirectory)
                    {
                        try
                        {
                            Directory.CreateDirectory(val);
                            IsVisibleMessageAboutOrganizationSettings = true;
                            IsEnabledChangeBackupDirectory = false;
                            _backupDirectory = new DirectoryInfo(val).FullName;
                            hasOrganizationSettings = true;
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }

            if (hasOrganizationSettings)
            {
                AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s40"));
            }
        }

        /// <summary>
        /// Reading each property here also triggers its lazy load from the config.
        /// </summary>
        private void PrintSettingsToLog()
        {
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s8") + ": " + BoolToYesNo(IsEnabledAutosave));
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s28") + " " + ToDisplayName(AutosaveDocument));
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s10") + $" {Interval}");
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s19") + ": " + BoolToYesNo(RemindIfNotSavedDocument));
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s25") + ": " + BoolToYesNo(MoveBackupFiles));
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s32") + ": " + BoolToYesNo(MoveBackupFolders));
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s11") + $" {BackupsCount}");
            AddLogInfo(ModPlusAPI.Language.GetItem(LangItem, "s13") + " " + BackupDirectory);
        }

        private void UnsubscribeAll()
        {
            _application.Idling -= OnIdling;
            _application.ViewActivated -= OnViewActivated;
            _application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            _application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            _application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            _application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
            _application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            _application.ControlledApplication.DocumentSaved -= OnDocumentSaved;
            _application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
            _application.ControlledApplication.DocumentSynchronizingWithCentral -= OnDocumentSynchronizingWithCentral;
            _application.ControlledApplication.DocumentSynchronizedWithCentral -= OnDocumentSynchronizedWithCentral;
            _application.ControlledApplication.DocumentReloadingLatest -= OnDocumentReloadingLatest;
            _application.ControlledApplication.DocumentReloadedLatest -= OnDocumentReloadedLatest;
            // прерывание работы службы
            StopThreadLoop();
        }

        /// <summary>
        /// Each start gets a fresh CancellationTokenSource. The lambda captures its own token, so
        /// cancelling the previous source stops only the previous thread.
        /// </summary>
        private void StartThreadLoop()
        {
            // останавливаем предыдущий поток, если он запущен
            StopThreadLoop();

            _threadCts = new CancellationTokenSource();
            var token = _threadCts.Token;
            // A background thread does not keep the Revit process alive on exit.
            _thread = new Thread(() => ThreadLoop(token)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// The thread is signalled but not joined. Its WaitOne returns, and it exits on its own.
        /// </summary>
        private void StopThreadLoop()
        {
            try
            {
                _threadCts?.Cancel();
                _threadCts?.Dispose();
            }
            catch
            {
                // ignore
            }

            _threadCts = null;
            _thread = null;
        }

        /// <summary>
        /// Once a second this scans all tracked documents and only sets flags; the actual save
        /// happens in OnIdling or OnViewActivated. For example, with Interval 5 and a first change
        /// at 10:00, JobTime is 10:05, and the first tick after 10:05 sets NeedSave and logs once.
        /// </summary>
        private void ThreadLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_documents.Count > 0)
                {
                    foreach (var documentInfo in _documents.Values)
                    {
                        if ((documentInfo.JobTime - DateTime.Now).TotalSeconds <= 0)
                        {
                            if (documentInfo.Modified)
                            {
                                // A saved document gets NeedSave. A document created in this
                                // session and never saved gets Prompt instead, because it has no
                                // file to save to.
                                if (!documentInfo.NeedSave && !documentInfo.Created)
                                {
                                    documentInfo.NeedSave = true;
                                    AddLogInfo(
                                        string.Format(
                                            ModPlusAPI.Language.GetItem(LangItem, "s36"),
                                            documentInfo.Name));
                                }
                                else if (documentInfo.Created && !documentInfo.Prompt)
                                {
                                    documentInfo.Prompt = true;
                                }
                            }
                        }
                    }
                }

                // WaitOne returns true as soon as cancellation is requested, so the loop exits
                // without finishing the one-second pause.
                if (cancellationToken.WaitHandle.WaitOne(1000))
                    return;
            }
        }

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            try
            {
                // Only the active document is handled here. Other modified documents wait until
                // they are activated, which OnViewActivated covers.
                if (sender is UIApplication uiApplication && !uiApplication.Application.Documents.IsEmpty)
                {
                    UiApplication = uiApplication;
                    var activeUiDocument = uiApplication.ActiveUIDocument;
                    if (activeUiDocument is not null)
                    {
                        var document = activeUiDocument.Document;
                        var documentHashCode = document.GetHashCode();
                        var documentTitle = document.Title;
                        if (_documents.TryGetValue(documentHashCode, out var docInfo) && docInfo is not null)
                        {
                            // NeedSave is set by ThreadLoop. Created documents are excluded
                            // because they have no file path yet.
                            if (docInfo.NeedSave && docInfo.Modified && !docInfo.Created)
                            {
                                TrySaveDocument(document, docInfo, documentTitle, nameof(OnIdling));
                            }

                            if (docInfo.Modified && docInfo.Created)
                            {
                                if (docInfo.Prompt)
                                {
                                    PromptNotSaved();
                                    docInfo.Prompt = false;
                                    // After the reminder, the next reminder for a new document is
                                    // pushed 15 minutes ahead. ThreadLoop raises Prompt again once
                                    // that time passes.
                                    docInfo.JobTime = DateTime.Now.AddMinutes(15);
                                }
                            }

                            // The paused prompt shows once per document. AutosavePausedPromptShown
                            // is cleared again by ResetFailedSaveState.
                            if (IsEnabledAutosave
                                && docInfo.Modified
                                && !docInfo.AutosavePausedPromptShown
                                && _failedSaveCount.TryGetValue(documentHashCode, out var failedAttempts)
                                && failedAttempts >= FailedSaveThreshold)
                            {
                                docInfo.AutosavePausedPromptShown = true;
                                PromptAutosavePaused(documentTitle);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnIdling), ex);
            }
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // При переключении на документ, на который у IdlingEventArgs.ActiveUIDocument ссылка ещё не успела обновиться
            try
            {
                var doc = e.Document;
                // This covers switching to a document that Idling's ActiveUIDocument has not
                // caught up with yet. Unlike OnIdling, it skips read-only documents before they
                // reach TrySaveDocument.
                if (doc is not null
                    && !doc.IsLinked
                    && !doc.IsReadOnly
                    && !doc.IsReadOnlyFile
                    && _documents.TryGetValue(doc.GetHashCode(), out var docInfo)
                    && docInfo is not null)
                {
                    var documentTitle = doc.Title;
                    // Save and reminder are exclusive here, in the same way OnIdling splits them
                    // by Created.
                    if (docInfo.Modified && docInfo.NeedSave && !docInfo.Created)
                    {
                        TrySaveDocument(doc, docInfo, documentTitle, nameof(OnViewActivated));
                    }
                    else if (docInfo.Modified && docInfo.Created && docInfo.Prompt)
                    {
                        PromptNotSaved();
                        docInfo.Prompt = false;
                        docInfo.JobTime = DateTime.Now.AddMinutes(15);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnViewActivated), ex);
            }
        }

        /// <summary>
        /// Chooses one of three paths: a read-only document gets a back-off, a document at the
        /// failure limit is postponed an hour, and otherwise a save is queued. Every path clears
        /// NeedSave, so ThreadLoop must raise it again after the new JobTime.
        /// </summary>
        private void TrySaveDocument(Document document, DocInfo docInfo, string documentTitle, string callerName)
        {
            var documentHashCode = document.GetHashCode();

            // документ, который нельзя сохранить (read-only):
            // увеличивающиеся паузы 1/2/5 минут и предупреждение в лог для первых трёх попыток
            if (document.IsReadOnly || document.IsReadOnlyFile)
            {
                // AddOrUpdate gives 1 on the first attempt and adds 1 after that. For attempt 4
                // the index is min(3, 2) = 2, so the pause is 5 minutes. Only attempts 1–3 are
                // logged. This path returns before the one-hour check, so read-only documents keep
                // retrying every 5 minutes.
                var attempt = _failedSaveCount.AddOrUpdate(documentHashCode, 1, (_, c) => c + 1);
                var backoff = FailedSaveBackoffMinutes[Math.Min(attempt - 1, FailedSaveBackoffMinutes.Length - 1)];
                docInfo.JobTime = DateTime.Now.AddMinutes(backoff);
                docInfo.NeedSave = false;
                if (attempt <= FailedSaveThreshold)
                {
                    AddLogWarning(string.Format(
                        ModPlusAPI.Language.GetItem(LangItem, "sl17"), documentTitle));
                }
                return;
            }

            // With three or more failures, the document is checked again only hourly. The counter
            // stays until a user save, Save As, sync or ChangeState resets it.
            if (_failedSaveCount.TryGetValue(documentHashCode, out var currentAttempts)
                && currentAttempts >= FailedSaveThreshold)
            {
                // уже исчерпан лимит попыток —
                // отсрочиваем таймер на час, чтобы не спамить ни сохранением, ни лог
                docInfo.JobTime = DateTime.Now.AddHours(1);
                docInfo.NeedSave = false;
                return;
            }

            // IsSavedByService is set before Save, so the DocumentSaved event raised by Save
            // reaches OnDocumentSaved with the flag still true, which skips the open-state
            // refresh.
            ModPlus.RevitEvent.Run(() =>
            {
                try
                {
                    docInfo.IsSavedByService = true;
                    document.Save();
                    docInfo.Modified = false;
                    docInfo.NeedSave = false;
                    ResetFailedSaveState(documentHashCode, docInfo);

                    var message = ModPlusAPI.Language.GetItem(LangItem, "sl12");
                    _revitStatusBar.Set(message);

                    AddLogSuccess(message, docInfo.Name);
                }
                catch (Exception ex)
                {
                    // Modified stays true, so ThreadLoop flags the document again after the
                    // back-off, for example 1, then 2, then 5 minutes.
                    var attempt = _failedSaveCount.AddOrUpdate(documentHashCode, 1, (_, c) => c + 1);
                    var backoff = FailedSaveBackoffMinutes[Math.Min(attempt - 1, FailedSaveBackoffMinutes.Length - 1)];
                    docInfo.Modified = true;
                    docInfo.JobTime = DateTime.Now.AddMinutes(backoff);
                    docInfo.NeedSave = false;
                    docInfo.IsSavedByService = false;
                    AddLogWarning(
                        string.Format(
                            ModPlusAPI.Language.GetItem(LangItem, "sl14"),
                            callerName,
                            ex.Message),
                        documentTitle);
                    // The equality check logs the limit message exactly once, on the third
                    // failure.
                    if (attempt == FailedSaveThreshold)
                    {
                        AddLogWarning(string.Format(
                            ModPlusAPI.Language.GetItem(LangItem, "sl18"), documentTitle, attempt));
                    }
                }
            });
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Only the first change after a save starts the timer, so later edits do not push
                // the save back. The interval counts from the first unsaved change.
                if (_documents.TryGetValue(e.GetDocument().GetHashCode(), out var docInfo) && !docInfo.Modified)
                {
                    docInfo.Modified = true;

                    // New, never-saved documents get a 15-minute reminder cycle instead of the
                    // save interval.
                    docInfo.JobTime = docInfo.Created
                        ? DateTime.Now.AddMinutes(15)
                        : DateTime.Now.AddMinutes(Interval);
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentChanged), ex);
            }
        }

        private void OnDocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            try
            {
                var reason = GetNotApplicableReason(e.Document);
                if (reason != NotApplicableReason.None)
                {
                    LogNotApplicableOnce(e.Document, reason);
                    return;
                }
                // Created = true marks a document with no file yet. It gets reminders instead of
                // saves until its first save clears the flag.
                var docInfo = new DocInfo(e.Document.Title, e.Document.PathName) { Created = true, IsCloudDocument = IsCloudDocument(e.Document) };
                if (!_documents.TryAdd(e.Document.GetHashCode(), docInfo))
                {
                    AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl11"), e.Document.Title);
                }
                else
                {
                    AddLogInfo(string.Format(ModPlusAPI.Language.GetItem(LangItem, "s41"), e.Document.Title));
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentCreated), ex);
            }
        }

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                // Failed or cancelled opens raise this event too, so only a successful open is
                // tracked.
                if (e.Status != RevitAPIPostEventStatus.Succeeded)
                    return;

                var reason = GetNotApplicableReason(e.Document);
                if (reason != NotApplicableReason.None)
                {
                    LogNotApplicableOnce(e.Document, reason);
                    return;
                }

                // A hash already present means the document is already tracked. It is logged as an
                // error and the existing entry is kept.
                if (!_documents.TryAdd(e.Document.GetHashCode(), new DocInfo(e.Document.Title, e.Document.PathName) { IsCloudDocument = IsCloudDocument(e.Document) }))
                {
                    AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl10"), e.Document.Title);
                }
                else
                {
                    AddLogInfo(string.Format(ModPlusAPI.Language.GetItem(LangItem, "s41"), e.Document.Title));
                }

                // Облачный документ в папке BAK не сохраняем и файлы не переносим
                if (IsCloudDocument(e.Document))
                    LogCloudDocumentOnce(e.Document);
                else
                    Task.Factory.StartNew(() => { SaveOpenStateFile(e.Document.PathName); MoveBackupFile(e.Document.PathName); }).Wait();
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentOpened), ex);
            }
        }

        private void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            try
            {
                if (e.Status != RevitAPIPostEventStatus.Succeeded)
                    return;

                if (_documents.TryGetValue(e.Document.GetHashCode(), out var docInfo))
                {
                    docInfo.Name = e.Document.Title;
                    docInfo.PathName = e.Document.PathName;
                    // JobTime is set to now and the flags are cleared, so the document waits for a
                    // new change before any save is scheduled. Title and path follow the new file
                    // name.
                    docInfo.JobTime = DateTime.Now;
                    docInfo.Modified = false;
                    docInfo.NeedSave = false;
                    docInfo.Created = false;
                    ResetFailedSaveState(e.Document.GetHashCode(), docInfo);
                    docInfo.IsCloudDocument = IsCloudDocument(e.Document);
                    // для облачного хранилища (BIM 360 / Autodesk Docs) файлы не копируем
                    if (docInfo.IsCloudDocument)
                        LogCloudDocumentOnce(e.Document);
                    else
                        Task.Factory.StartNew(() => { SaveOpenStateFile(e.Document.PathName); MoveBackupFile(e.Document.PathName); }).Wait();
                }
                else
                {
                    AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl9"), e.Document.Title);
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentSavedAs), ex);
            }
        }

        private void OnDocumentSaved(object sender, DocumentSavedEventArgs e)
        {
            try
            {
                if (e.Status != RevitAPIPostEventStatus.Succeeded)
                    return;
                if (_documents.TryGetValue(e.Document.GetHashCode(), out var docInfo))
                {
                    // The first save of a new document creates its file, so the open-state copy
                    // can be made only now.
                    if (docInfo.Created && !docInfo.IsCloudDocument)
                        Task.Factory.StartNew(() => SaveOpenStateFile(e.Document.PathName)).Wait();

                    docInfo.Modified = false;
                    docInfo.Created = false;
                    docInfo.PathName = e.Document.PathName;
                    docInfo.IsCloudDocument = IsCloudDocument(e.Document);
                    ResetFailedSaveState(e.Document.GetHashCode(), docInfo);

                    // сохранение выполнено пользователем — обновляем файл открытого состояния
                    if (!docInfo.IsSavedByService && !docInfo.IsCloudDocument)
                        Task.Factory.StartNew(() => SaveOpenStateFile(e.Document.PathName)).Wait();
                    if (docInfo.IsCloudDocument)
                        LogCloudDocumentOnce(e.Document);
                    // The flag is cleared so that the next save is treated as a user save unless
                    // TrySaveDocument sets it again.
                    docInfo.IsSavedByService = false;
                }
                else
                {
                    // документ ещё не отслеживается службой — регистрируем его при сохранении
                    // либо однократно пишем в лог причину, по которой он не подходит
                    var reason = GetNotApplicableReason(e.Document);
                    if (reason != NotApplicableReason.None)
                    {
                        LogNotApplicableOnce(e.Document, reason);
                    }
                    else
                    {
                        docInfo = new DocInfo(e.Document.Title, e.Document.PathName)
                        {
                            IsCloudDocument = IsCloudDocument(e.Document),
                        };
                        if (_documents.TryAdd(e.Document.GetHashCode(), docInfo))
                        {
                            docInfo.Modified = false;
                            docInfo.Created = false;
                            AddLogInfo(string.Format(
                                ModPlusAPI.Language.GetItem(LangItem, "s41"),
                                e.Document.Title));
                        }
                    }
                }

                // The backup move runs after every successful save, tracked or not. MoveBackupFile
                // returns early unless MoveBackupFiles is on.
                Task.Factory.StartNew(() => MoveBackupFile(e.Document.PathName)).Wait();
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentSaved), ex);
            }
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                if (e.IsCancelled()) return;
                var document = e.Document;
                // The hash is remembered here for OnDocumentClosed. Only one closing document is
                // held at a time.
                _closingDocumentHash = document!.GetHashCode();
                // сброс однократных сообщений для закрываемого документа
                if (!string.IsNullOrEmpty(document.PathName))
                    _notApplicableLogged.TryRemove(document.PathName, out _);
                _notApplicableLogged.TryRemove("title:" + document.Title, out _);
                // Paths of loaded linked files are collected while the document is still open,
                // when MoveBackupFiles is on. MoveBackupFolder later moves their *_backup folders
                // too.
                if (MoveBackupFiles && _documents.TryGetValue(_closingDocumentHash, out var info) && !info.IsCloudDocument)
                {
                    var types = new FilteredElementCollector(document)
                        .OfClass(typeof(RevitLinkInstance))
                        .OfType<RevitLinkInstance>()
                        .GroupBy(i => i.GetTypeId())
                        .ToList();
                    foreach (var typeGroup in types)
                    {
                        try
                        {
                            if (document.GetElement(typeGroup.Key) is not RevitLinkType linkType) continue;
                            if (!RevitLinkType.IsLoaded(document, linkType.Id)) continue;

                            var linkedDoc = typeGroup.FirstOrDefault()?.GetLinkDocument();
                            if (linkedDoc is null) continue;

                            info.LinkFilePathNames.Add(linkedDoc.PathName);
                        }
                        catch
                        {
                            //ignore
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentClosing), ex);
            }
        }

        private void OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            try
            {
                // закрытие отменено или не удалось: документ остается открытым
                if (e.Status != RevitAPIPostEventStatus.Succeeded)
                    return;
                if (_documents.TryRemove(_closingDocumentHash, out var docInfo))
                {
                    _failedSaveCount.TryRemove(_closingDocumentHash, out var _);
                    _closingDocumentHash = 0;
                    // для облачного документа папки *_backup не переносим
                    if (!docInfo.IsCloudDocument)
                        Task.Factory.StartNew(() => MoveBackupFolder(docInfo)).Wait();
                    AddLogInfo(string.Format(ModPlusAPI.Language.GetItem(LangItem, "s42"), docInfo.Name));
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentClosed), ex);
            }
        }

        private void OnDocumentSynchronizingWithCentral(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            // This stays true until the matching Synchronized event. Backup moves are skipped
            // during a sync.
            _isAsyncInWork = true;
        }

        private void OnDocumentSynchronizedWithCentral(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            try
            {
                // The flag is cleared before the cancel check, so a cancelled sync also re-enables
                // backup moves.
                _isAsyncInWork = false;
                if (e.IsCancelled()) return;
                var hash = e.Document.GetHashCode();
                if (_documents.TryGetValue(hash, out var info))
                {
                    info.Modified = false;
                    info.Created = false;
                    info.NeedSave = false;
                    info.PathName = e.Document.PathName;
                }
                // This runs even when the document is not tracked. With null info, only the
                // counter entry is removed.
                ResetFailedSaveState(hash, info);
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentSynchronizedWithCentral), ex);
            }
        }

        /// <summary>
        /// Clears the failure count and allows the paused prompt to show again after a later run of
        /// failures.
        /// </summary>
        private void ResetFailedSaveState(int documentHashCode, DocInfo? docInfo)
        {
            _failedSaveCount.TryRemove(documentHashCode, out _);
            if (docInfo is not null) docInfo.AutosavePausedPromptShown = false;
        }

        private void OnDocumentReloadingLatest(object sender, DocumentReloadingLatestEventArgs e)
        {
            _isAsyncInWork = true;
        }

        private void OnDocumentReloadedLatest(object sender, DocumentReloadedLatestEventArgs e)
        {
            try
            {
                _isAsyncInWork = false;
                if (e.IsCancelled()) return;
                if (_documents.TryGetValue(e.Document.GetHashCode(), out var info))
                {
                    info.Modified = false;
                    info.Created = false;
                    info.PathName = e.Document.PathName;
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl13"), nameof(OnDocumentReloadedLatest), ex);
            }
        }

        private void PromptNotSaved()
        {
            if (_isPromptMessageShowing) return;
            // With reminders turned off nothing is shown, but the callers still clear Prompt and
            // postpone the next check by 15 minutes.
            if (RemindIfNotSavedDocument)
            {
                _isPromptMessageShowing = true;
                MessageBox.Show(ModPlusAPI.Language.GetItem(LangItem, "s1"), ModPlusAPI.Language.GetCommonItem("warning"), icon: MessageBoxIcon.Warning);
                _isPromptMessageShowing = false;
            }
        }

        /// <summary>
        /// Unlike PromptNotSaved, this ignores RemindIfNotSavedDocument. It is skipped only while
        /// another prompt is on screen.
        /// </summary>
        private void PromptAutosavePaused(string documentTitle)
        {
            if (_isPromptMessageShowing) return;
            _isPromptMessageShowing = true;
            MessageBox.Show(
                string.Format(ModPlusAPI.Language.GetItem(LangItem, "s43"), documentTitle),
                ModPlusAPI.Language.GetCommonItem("warning"),
                icon: MessageBoxIcon.Warning);
            _isPromptMessageShowing = false;
        }

        /// <summary>
        /// Copies the document file to &lt;name&gt;.os$ when autosave is enabled. For example,
        /// C:\P\House.rvt with BAK folder D:\BAK gives D:\BAK\House.os$, and without a BAK folder
        /// it gives C:\P\House.os$. Errors are logged, not rethrown.
        /// </summary>
        private void SaveOpenStateFile(string revitFileFullPath)
        {
            try
            {
                if (!IsEnabledAutosave)
                    return;
                var backupDirectory = GetBackupDirectory(revitFileFullPath);
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(revitFileFullPath);
                if (!string.IsNullOrEmpty(backupDirectory))
                {
                    var newName = Path.Combine(backupDirectory, $"{nameWithoutExtension}.os$");
                    // Any existing copy is deleted first, because File.Copy without overwrite
                    // throws if the target exists.
                    if (File.Exists(newName))
                        File.Delete(newName);
                    File.Copy(revitFileFullPath, newName);
                    // The timestamps are set to now, so the copy shows when it was made rather
                    // than the source file's times.
                    File.SetCreationTime(newName, DateTime.Now);
                    File.SetLastWriteTime(newName, DateTime.Now);
                    File.SetLastAccessTime(newName, DateTime.Now);
                    AddLogSuccess(ModPlusAPI.Language.GetItem(LangItem, "sl3"), revitFileFullPath + " -> " + newName);
                }
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl4"), revitFileFullPath, ex);
            }
        }

        /// <summary>
        /// Moves Revit's numbered backups (&lt;name&gt;.NNNN&lt;ext&gt;) from the document folder
        /// into the BAK folder. Both sets are trimmed so their total does not exceed BackupsCount,
        /// older BAK copies are renumbered from 0001, and the moved files are appended after them.
        /// </summary>
        private void MoveBackupFile(string pathName)
        {
            try
            {
                if (!MoveBackupFiles)
                    return;
                if (_isAsyncInWork)
                    return;

                var backupDirectory = BackupDirectory;
                if (string.IsNullOrEmpty(backupDirectory) || !Directory.Exists(backupDirectory))
                    return;

                var nameWithoutExtension = Path.GetFileNameWithoutExtension(pathName);
                var extension = Path.GetExtension(pathName);
                var currentDirectory = new FileInfo(pathName).DirectoryName;
                if (currentDirectory is null)
                    return;

                var files = new List<string>();

                // Регулярное выражение проверяет, что имя файла - это имя документа, точка, четыре цифры и расширение
                // (резервные копии другого файла, имя которого начинается с имени документа, не подходят).
                var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(nameWithoutExtension) + @"\.[0-9]{4}" + System.Text.RegularExpressions.Regex.Escape(extension) + "$";

                foreach (var f in Directory.GetFiles(currentDirectory, "*" + extension, System.IO.SearchOption.TopDirectoryOnly))
                {
                    var fileName = Path.GetFileName(f);
                    // StartsWith is a quick filter before the regex, which makes the final
                    // decision.
                    if (fileName.StartsWith(nameWithoutExtension)
                        && System.Text.RegularExpressions.Regex.IsMatch(fileName, pattern))
                        files.Add(f);
                }

                if (!files.Any()) return;

                // The numbers are zero-padded, so the sorted order is by backup number and the
                // newest copy is last.
                files.Sort();

                if (files.Count > BackupsCount)
                {
                    // удаляем лишние файлы из текущей папки
                    var count = 0;
                    // The loop counts from the newest copy and deletes everything past
                    // BackupsCount. With a count of 3 and .0001–.0005, it keeps .0003–.0005 and
                    // deletes .0001 and .0002.
                    for (int i = files.Count - 1; i >= 0; i--)
                    {
                        count++;
                        if (count > BackupsCount)
                        {
                            File.Delete(files[i]);
                            files.RemoveAt(i);
                        }
                    }
                }

                // This wildcard accepts any four characters after the dot, which is looser than
                // the regex used for the document folder.
                var backupFiles = Directory.GetFiles(backupDirectory, nameWithoutExtension + ".????" + extension, System.IO.SearchOption.TopDirectoryOnly).ToList();
                backupFiles.Sort();

                if (backupFiles.Count > BackupsCount)
                {
                    // удаляем ненужные файлы из папки BAK
                    var count = 0;
                    for (int i = backupFiles.Count - 1; i >= 0; i--)
                    {
                        count++;
                        if (count > BackupsCount)
                        {
                            File.Delete(backupFiles[i]);
                            backupFiles.RemoveAt(i);
                        }
                    }
                }

                if (files.Count + backupFiles.Count > BackupsCount)
                {
                    // The room left for old BAK copies is BackupsCount minus the new files. With a
                    // count of 3, 2 new files and 3 BAK copies, rest is 1, so only the newest BAK
                    // copy is kept. A rest of 0 or less deletes every BAK copy.
                    var rest = BackupsCount - files.Count;
                    var count = 0;
                    for (int i = backupFiles.Count - 1; i >= 0; i--)
                    {
                        count++;
                        if (count > rest)
                        {
                            File.Delete(backupFiles[i]);
                            backupFiles.RemoveAt(i);
                        }
                    }
                }

                // перенумерация файлов в папке BAK
                var j = 0;
                foreach (var backupFile in backupFiles)
                {
                    j++;
                    var newFileName = $"{nameWithoutExtension}.{j:D4}{extension}";
                    File.Move(backupFile, Path.Combine(backupDirectory, newFileName));
                }

                // перемещение архивов в папку BAK
                j = backupFiles.Count;
                foreach (var filePath in files)
                {
                    j++;
                    var newFileName = $"{nameWithoutExtension}.{j:D4}{extension}";
                    FileSystem.MoveFile(filePath, Path.Combine(backupDirectory, newFileName), true);
                }

                AddLogSuccess(ModPlusAPI.Language.GetItem(LangItem, "sl2"), pathName);
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl1"), pathName, ex);
            }
        }

        /// <summary>
        /// Переносит папки *_backup документа и его связанных файлов в папку BAK.
        /// </summary>
        private void MoveBackupFolder(DocInfo docInfo)
        {
            var path = docInfo.PathName;
            try
            {
                if (!MoveBackupFolders)
                    return;
                if (_isAsyncInWork)
                    return;

                var backupDirectory = BackupDirectory;
                if (string.IsNullOrEmpty(backupDirectory) || !Directory.Exists(backupDirectory))
                    return;

                var pathDirFromRevit = new FileInfo(path).DirectoryName;
                if (pathDirFromRevit is null)
                    return;

                var hasMove = false;

                var nameWithoutExtension = Path.GetFileNameWithoutExtension(path);

                if (MoveBackupFolderToDirectory(nameWithoutExtension, pathDirFromRevit, backupDirectory))
                    hasMove = true;

                // при закрытии собран список связанных файлов — переносим и их папки *_backup
                foreach (var linkPath in docInfo.LinkFilePathNames)
                {
                    var linkDirectory = new FileInfo(linkPath).DirectoryName;
                    if (string.IsNullOrEmpty(linkDirectory))
                        continue;
                    if (MoveBackupFolderToDirectory(Path.GetFileNameWithoutExtension(linkPath), linkDirectory, backupDirectory))
                        hasMove = true;
                }

                if (hasMove)
                    AddLogSuccess(ModPlusAPI.Language.GetItem(LangItem, "sl2"), path);
            }
            catch (Exception ex)
            {
                AddLogError(ModPlusAPI.Language.GetItem(LangItem, "sl1"), path, ex);
            }
        }

        /// <summary>
        /// Moves &lt;name&gt;_backup from currentDirectory into backupDirectory and replaces any
        /// folder of the same name already there. It returns false only when there is no source
        /// folder.
        /// </summary>
        internal static bool MoveBackupFolderToDirectory(string fileNameWithoutExtension, string currentDirectory, string backupDirectory)
        {
            var backupDirName = fileNameWithoutExtension + "_backup";
            var backupDir = Path.Combine(currentDirectory, backupDirName);
            if (!Directory.Exists(backupDir))
                return false;

            // перезаписываем существующую — в папке BAK хранится только актуальная
            var destBackupDir = Path.Combine(backupDirectory, backupDirName);
            if (Directory.Exists(destBackupDir))
                Directory.Delete(destBackupDir, true);

            FileSystem.MoveDirectory(backupDir, destBackupDir, true);
            return true;
        }

        private void AddLogError(string message, string item, Exception exception)
        {
            // Produces "message: exception text: item".
            AddToLogBuffer(message + ": " + exception.Message + ": " + item, ResultItemType.Error);
        }

        private void AddLogError(string message, string item)
        {
            AddToLogBuffer(message + ": " + item, ResultItemType.Error);
        }

        private void AddLogSuccess(string message, string item)
        {
            AddToLogBuffer(message + ": " + item, ResultItemType.OK);
        }
        private void AddLogWarning(string message, string item)
        {
            AddToLogBuffer(message + ": " + item, ResultItemType.Warning);
        }

        private void AddLogWarning(string message)
        {
            AddToLogBuffer(message, ResultItemType.Warning);
        }

        private void AddLogInfo(string message)
        {
            AddToLogBuffer(message, ResultItemType.NotDefined);
        }

        /// <summary>
        /// Deduplicates each type-and-message pair. The first occurrence is queued immediately.
        /// Repeats within LogDedupWindow of FirstSeen are only counted. The next occurrence after
        /// the window writes the line, with the count if any, and starts a new window. For example,
        /// at 0 s, 0.5 s, 1 s and 2.5 s the line is written at 0, then again at 2.5 s with
        /// "repeated 2 more times".
        /// </summary>
        private void AddToLogBuffer(string message, ResultItemType type)
        {
            try
            {
                var now = DateTime.Now;
                var isNew = false;
                var key = $"{type}: {message}";
                var entry = _logDedup.GetOrAdd(key, _ =>
                {
                    isNew = true;
                    return new LogDedupEntry { FirstSeen = now, WindowOpen = true, Message = message, Type = type };
                });

                lock (entry)
                {
                    if (isNew)
                    {
                        _logQueue.Enqueue(new LogRecord(message, type));
                        return;
                    }

                    // WindowOpen is false after FlushLogBuffer has reported the repeats, so the
                    // next occurrence is written at once and opens a new window.
                    if (entry.WindowOpen && now - entry.FirstSeen < LogDedupWindow)
                    {
                        entry.SuppressedCount++;
                        return;
                    }

                    if (entry.SuppressedCount > 0)
                    {
                        var suppressed = entry.SuppressedCount;
                        entry.SuppressedCount = 0;
                        _logQueue.Enqueue(new LogRecord(
                            $"{message} (repeated {suppressed} more times in ~{(int)LogDedupWindow.TotalSeconds} sec)",
                            type));
                    }
                    else
                    {
                        _logQueue.Enqueue(new LogRecord(message, type));
                    }

                    entry.FirstSeen = now;
                    entry.WindowOpen = true;
                }
            }
            catch
            {
                // никогда не пробрасываем исключения логгера в hot path сохранения
            }
        }

        /// <summary>
        /// Создать таймер, регулярно флашащий буфер логов в лог-файл.
        /// </summary>
        private void StartLogFlushTimer()
        {
            if (_logFlushTimer is not null) return;
            // AutoReset raises Elapsed every second on a pool thread until the process ends. The
            // null check makes repeated calls start only one timer.
            _logFlushTimer = new System.Timers.Timer(LogFlushInterval.TotalMilliseconds) { AutoReset = true };
            _logFlushTimer.Elapsed += (_, _) => FlushLogBuffer();
            _logFlushTimer.Start();
        }

        /// <summary>
        /// Reports repeats whose window passed with no further occurrence, then writes up to 10,000
        /// queued records per tick. Anything left is written on the next tick.
        /// </summary>
        private void FlushLogBuffer()
        {
            if (!Monitor.TryEnter(_logWriteLock)) return;
            try
            {
                try
                {
                    var now = DateTime.Now;

                    // Закрыть окна, пережившие тишину: вывести "(repeated N more times)".
                    foreach (var kv in _logDedup)
                    {
                        var entry = kv.Value;
                        lock (entry)
                        {
                            // This flushes the repeat counts that AddToLogBuffer would otherwise
                            // report only when the same message comes again.
                            if (entry.SuppressedCount > 0
                                && entry.WindowOpen
                                && now - entry.FirstSeen >= LogDedupWindow)
                            {
                                var suppressed = entry.SuppressedCount;
                                entry.SuppressedCount = 0;
                                entry.WindowOpen = false;
                                _logQueue.Enqueue(new LogRecord(
                                    $"{entry.Message} (repeated {suppressed} more times)",
                                    entry.Type));
                            }
                        }
                    }

                    if (_logQueue.IsEmpty)
                    {
                        CleanupDedupCache(now);
                        return;
                    }

                    var batch = new List<LogRecord>(Math.Min(1024, _logQueue.Count));
                    while (_logQueue.TryDequeue(out var item))
                    {
                        batch.Add(item);
                        if (batch.Count >= 10000) break;
                    }
                    if (batch.Count == 0) return;

                    var logger = GetLogger();
                    // Without a logger, the dequeued batch is not written.
                    if (logger is null) return;
                    foreach (var item in batch)
                    {
                        logger.Log(item.Message, item.Type, null);
                    }
                    CleanupDedupCache(now);
                }
                catch
                {
                    // Сбой записи лога не должен прерывать работу таймера
                }
            }
            finally
            {
                Monitor.Exit(_logWriteLock);
            }
        }

        /// <summary>
        /// Runs only once the cache reaches 512 entries. It then removes entries idle for over a
        /// minute that have no pending repeat count.
        /// </summary>
        private void CleanupDedupCache(DateTime now)
        {
            if (_logDedup.Count < 512) return;
            foreach (var kv in _logDedup)
            {
                var entry = kv.Value;
                if (entry.SuppressedCount == 0
                    && now - entry.FirstSeen > TimeSpan.FromMinutes(1))
                {
                    _logDedup.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// Creates the logger once. After one failed attempt it keeps returning null without
        /// retrying.
        /// </summary>
        private LoggerService? GetLogger()
        {
            lock (_loggerSyncRoot)
            {
                if (_logger is not null || _isLoggerCreationFailed)
                    return _logger;
                try
                {
                    _logger = new LoggerService("AutoSaveService", LogFileLifetime.Long, "AutoSaveService");
                }
                catch (Exception)
                {
                    _isLoggerCreationFailed = true;
                }
                return _logger;
            }
        }

        /// <summary>
        /// Переносит старые логи из папки AutoSaveService в папке пользовательских данных
        /// в папку логов и удаляет устаревшие логи старого формата (имя только из цифр, старше 7 дней).
        /// Возвращает количество удалённых файлов.
        /// </summary>
        private int MigrateLegacyLogFiles()
        {
            var deleted = 0;
            try
            {
                var logger = GetLogger();
                var logsDir = logger?.LogsDirectory;
                if (string.IsNullOrEmpty(logsDir)) return 0;

                var oldDir = Path.Combine(Constants.UserDataDirectory, "AutoSaveService");
                if (Directory.Exists(oldDir))
                {
                    try
                    {
                        foreach (var f in Directory.GetFiles(oldDir))
                        {
                            var dest = Path.Combine(logsDir!, Path.GetFileName(f));
                            // A file whose name already exists in the new folder is not moved.
                            // Directory.Delete then removes it together with the old folder.
                            if (!File.Exists(dest)) File.Move(f, dest);
                        }
                        Directory.Delete(oldDir, true);
                    }
                    catch (Exception) { }
                }

                // удаляем устаревшие логи старого формата
                var cutoffLegacy = DateTime.Now.AddDays(-7);
                foreach (var f in Directory.GetFiles(logsDir!, "*.log"))
                {
                    try
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        // Only logs whose names are digits alone and that were last written more
                        // than 7 days ago are deleted. Other names and recent files are kept.
                        if (string.IsNullOrEmpty(name) || !name.All(char.IsDigit)) continue;
                        if (File.GetLastWriteTime(f) >= cutoffLegacy) continue; // свежий — возможно открыт
                        File.Delete(f);
                        deleted++;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return deleted;
        }

        /// <summary>
        /// Returns the custom BAK folder if it exists, and otherwise the document's own folder.
        /// </summary>
        private string GetBackupDirectory(string revitFileFullPath)
        {
            var backupDirectory = BackupDirectory;
            if (!string.IsNullOrEmpty(backupDirectory) && Directory.Exists(backupDirectory))
                return backupDirectory;

            return Path.GetDirectoryName(revitFileFullPath);
        }

        private string BoolToYesNo(bool b)
        {
            return b ? ModPlusAPI.Language.GetCommonItem("yes") : ModPlusAPI.Language.GetCommonItem("no");
        }

        private string ToDisplayName(AutosaveDocument autosaveDocument)
        {
            if (autosaveDocument == AutosaveDocument.Project)
                return ModPlusAPI.Language.GetItem(LangItem, "sd1");
            if (autosaveDocument == AutosaveDocument.Family)
                return ModPlusAPI.Language.GetItem(LangItem, "sd2");
            // Any other value, including ProjectAndFamily, uses the third label.
            return ModPlusAPI.Language.GetItem(LangItem, "sd3");
        }
    }
}
