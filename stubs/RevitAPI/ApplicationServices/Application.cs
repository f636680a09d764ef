// Заглушка Revit API (RevitAPI.dll): приложение Revit без интерфейса. Хост (пример, тесты) открывает,
// создает, изменяет, синхронизирует и закрывает документы, а приложение вызывает события, как Revit.
namespace Autodesk.Revit.ApplicationServices
{
    using System;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    /// <summary>Язык интерфейса Revit</summary>
    public enum LanguageType
    {
        Unknown = -1,
        English_USA = 0,
        German = 1,
        Spanish = 2,
        Chinese_Simplified = 8,
        Russian = 12,
    }

    /// <summary>Приложение Revit, доступное после загрузки</summary>
    public class Application
    {
        /// <summary>
        /// In Revit, add-ins cannot construct an Application; Revit creates it. This stub instead
        /// takes the version string and language from the host.
        /// </summary>
        public Application(string versionNumber, LanguageType language)
        {
            VersionNumber = versionNumber;
            Language = language;
        }

        public string VersionNumber { get; }

        public LanguageType Language { get; }

        public DocumentSet Documents { get; } = new DocumentSet();

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;

        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;

        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;

        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;

        /// <summary>Открыть документ (только для хоста-заглушки)</summary>
        public Document OpenDocument(Document document)
        {
            document.Application = this;
            Documents.Insert(document);
            // Only DocumentOpened is raised here. Revit raises DocumentOpening before it, and this
            // stub has no such event.
            RaiseDocumentEvent(document, DocumentEvent.Opened);
            return document;
        }

        /// <summary>Создать новый документ (только для хоста-заглушки)</summary>
        public Document CreateDocument(Document document)
        {
            document.Application = this;
            Documents.Insert(document);
            // Likewise, only DocumentCreated is raised. Revit raises DocumentCreating first.
            RaiseDocumentEvent(document, DocumentEvent.Created);
            return document;
        }

        /// <summary>Закрыть документ (только для хоста-заглушки)</summary>
        public void CloseDocument(Document document)
        {
            RaiseDocumentEvent(document, DocumentEvent.Closing);
            Documents.Erase(document);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(document.DocumentId));
        }

        /// <summary>Изменить документ (только для хоста-заглушки)</summary>
        public void ChangeDocument(Document document) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));

        /// <summary>Сохранить документ под другим именем (только для хоста-заглушки)</summary>
        public void SaveDocumentAs(Document document, string pathName)
        {
            document.PathName = pathName;
            RaiseDocumentEvent(document, DocumentEvent.SavedAs);
        }

        /// <summary>Синхронизировать документ с центральной моделью (только для хоста-заглушки)</summary>
        public void SynchronizeWithCentral(Document document, bool saveLocalFile)
        {
            DocumentSynchronizingWithCentral?.Invoke(this, new DocumentSynchronizingWithCentralEventArgs(
                document, new SynchronizeWithCentralOptions { SaveLocalFile = saveLocalFile }));
            DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs(document));
        }

        /// <summary>Загрузить последние изменения (только для хоста-заглушки)</summary>
        public void ReloadLatest(Document document)
        {
            DocumentReloadingLatest?.Invoke(this, new DocumentReloadingLatestEventArgs(document));
            DocumentReloadedLatest?.Invoke(this, new DocumentReloadedLatestEventArgs(document));
        }

        internal void RaiseDocumentEvent(Document document, DocumentEvent documentEvent)
        {
            switch (documentEvent)
            {
                case DocumentEvent.Opened:
                    DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
                    break;
                case DocumentEvent.Created:
                    DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(document));
                    break;
                case DocumentEvent.Saved:
                    DocumentSaving?.Invoke(this, new DocumentSavingEventArgs(document));
                    DocumentSaved?.Invoke(this, new DocumentSavedEventArgs(document));
                    break;
                case DocumentEvent.SavedAs:
                    DocumentSavingAs?.Invoke(this, new DocumentSavingAsEventArgs(document));
                    DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(document));
                    break;
                case DocumentEvent.Closing:
                    DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
                    break;
            }
        }
    }

    /// <summary>Приложение Revit, доступное в OnStartup; события общие с <see cref="Application"/></summary>
    public class ControlledApplication
    {
        /// <summary>
        /// Revit's ControlledApplication has no public constructor. Here it wraps a host
        /// Application, and each event below forwards add and remove to that Application, so both
        /// objects share one set of handlers.
        /// </summary>
        public ControlledApplication(Application application)
        {
            Application = application;
        }

        /// <summary>Приложение, которое стоит за этим (только для заглушки)</summary>
        public Application Application { get; }

        public string VersionNumber => Application.VersionNumber;

        public LanguageType Language => Application.Language;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => Application.DocumentChanged += value; remove => Application.DocumentChanged -= value; }

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add => Application.DocumentCreated += value; remove => Application.DocumentCreated -= value; }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => Application.DocumentOpened += value; remove => Application.DocumentOpened -= value; }

        /// <summary>
        /// Revit's ControlledApplication also offers DocumentSaving and DocumentSavingAs. This stub
        /// does not forward them, so handlers for those two can be attached only on Application.
        /// </summary>
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved { add => Application.DocumentSaved += value; remove => Application.DocumentSaved -= value; }

        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs { add => Application.DocumentSavedAs += value; remove => Application.DocumentSavedAs -= value; }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => Application.DocumentClosing += value; remove => Application.DocumentClosing -= value; }

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => Application.DocumentClosed += value; remove => Application.DocumentClosed -= value; }

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral { add => Application.DocumentSynchronizingWithCentral += value; remove => Application.DocumentSynchronizingWithCentral -= value; }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add => Application.DocumentSynchronizedWithCentral += value; remove => Application.DocumentSynchronizedWithCentral -= value; }

        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest { add => Application.DocumentReloadingLatest += value; remove => Application.DocumentReloadingLatest -= value; }

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest { add => Application.DocumentReloadedLatest += value; remove => Application.DocumentReloadedLatest -= value; }
    }

    internal enum DocumentEvent
    {
        Opened,
        Created,
        Saved,
        SavedAs,
        Closing,
    }
}
