// Заглушка Revit API (RevitAPI.dll): события документов; их вызывает приложение-заглушка.
namespace Autodesk.Revit.DB.Events
{
    using System;

    public enum RevitAPIPostEventStatus
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1,
    }

    public class RevitAPIEventArgs : EventArgs
    {
        /// <summary>
        /// This always gives false in this stub, unlike Revit, where a cancellable event reports
        /// whether it was cancelled.
        /// </summary>
        public bool IsCancelled() => false;
    }

    public class DocumentEventArgs : RevitAPIEventArgs
    {
        public DocumentEventArgs(Document document)
        {
            Document = document;
            DocumentId = document.DocumentId;
        }

        public Document Document { get; }

        public int DocumentId { get; }

        /// <summary>
        /// This is always Succeeded in this stub. In Revit a post-event status reports whether the
        /// operation failed, succeeded or was cancelled.
        /// </summary>
        public RevitAPIPostEventStatus Status => RevitAPIPostEventStatus.Succeeded;
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _document;

        public DocumentChangedEventArgs(Document document) => _document = document;

        public Document GetDocument() => _document;
    }

    public class DocumentCreatedEventArgs : DocumentEventArgs
    {
        public DocumentCreatedEventArgs(Document document) : base(document) { }
    }

    public class DocumentOpenedEventArgs : DocumentEventArgs
    {
        public DocumentOpenedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavingEventArgs : DocumentEventArgs
    {
        public DocumentSavingEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavingAsEventArgs : DocumentEventArgs
    {
        public DocumentSavingAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedEventArgs : DocumentEventArgs
    {
        public DocumentSavedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedAsEventArgs : DocumentEventArgs
    {
        public DocumentSavedAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentClosingEventArgs : DocumentEventArgs
    {
        public DocumentClosingEventArgs(Document document) : base(document) { }
    }

    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        public DocumentClosedEventArgs(int documentId) => DocumentId = documentId;

        public int DocumentId { get; }

        public RevitAPIPostEventStatus Status => RevitAPIPostEventStatus.Succeeded;
    }

    public class SynchronizeWithCentralOptions
    {
        public bool SaveLocalFile { get; set; }
    }

    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs
    {
        public DocumentSynchronizingWithCentralEventArgs(Document document, SynchronizeWithCentralOptions options)
            : base(document) => Options = options;

        public SynchronizeWithCentralOptions Options { get; }
    }

    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document) : base(document) { }
    }

    public class DocumentReloadingLatestEventArgs : DocumentEventArgs
    {
        public DocumentReloadingLatestEventArgs(Document document) : base(document) { }
    }

    public class DocumentReloadedLatestEventArgs : DocumentEventArgs
    {
        public DocumentReloadedLatestEventArgs(Document document) : base(document) { }
    }
}
