// Заглушка Revit API (RevitAPI.dll): документ Revit в памяти с его элементами.
namespace Autodesk.Revit.DB
{
    using System.Collections.Generic;
    using Autodesk.Revit.ApplicationServices;

    public class Document
    {
        private static int _lastDocumentId;
        private readonly List<Element> _elements = new List<Element>();
        private long _lastElementId = 100;

        public Document(string title, string pathName = "", bool isFamilyDocument = false)
        {
            Title = title;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
            DocumentId = ++_lastDocumentId;
        }

        /// <summary>Настройки документа: категории</summary>
        public Settings Settings { get; } = new Settings();

        /// <summary>Приложение, в котором открыт документ</summary>
        public Application Application { get; internal set; }

        public string Title { get; set; }

        public string PathName { get; set; }

        public bool IsFamilyDocument { get; }

        public bool IsLinked { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsReadOnlyFile { get; set; }

        public bool IsModelInCloud { get; set; }

        public bool IsWorkshared { get; set; }

        /// <summary>Путь к центральной модели (только для заглушки задается напрямую)</summary>
        public string CentralModelPath { get; set; }

        /// <summary>Сколько раз документ сохранен (только для заглушки)</summary>
        public int SaveCount { get; private set; }

        /// <summary>Все элементы документа (только для заглушки)</summary>
        public IReadOnlyList<Element> Elements => _elements;

        internal int DocumentId { get; }

        /// <summary>Добавить элемент в документ (только для заглушки)</summary>
        public T AddElement<T>(T element)
            where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(++_lastElementId);
            _elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => _elements.Find(e => e.Id == id);

        public ModelPath GetWorksharingCentralModelPath() => CentralModelPath == null ? null : new ModelPath(CentralModelPath);

        /// <summary>
        /// Always built from PathName, even for a document that is not in the cloud, where real
        /// Revit throws.
        /// </summary>
        public ModelPath GetCloudModelPath() => new ModelPath(PathName);

        /// <summary>
        /// Any document closes here, the active one included, and saveModified only decides whether
        /// Save runs; real Revit refuses to close the active document.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (saveModified)
                Save();
            Application?.CloseDocument(this);
            return true;
        }

        public bool Close() => Close(true);

        public void Save()
        {
            SaveCount++;
            Application?.RaiseDocumentEvent(this, DocumentEvent.Saved);
        }
    }

    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _documents = new List<Document>();

        public bool IsEmpty => _documents.Count == 0;

        public int Size => _documents.Count;

        public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Insert(Document document) => _documents.Add(document);

        internal void Erase(Document document) => _documents.Remove(document);
    }

    public class ElementSet
    {
    }

    public class CategorySet
    {
    }
}

namespace Autodesk.Revit.Attributes
{
    using System;

    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2,
    }

    public enum RegenerationOption
    {
        Manual = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) => Option = option;

        public RegenerationOption Option { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        public TransactionMode Mode { get; }
    }
}
