// Заглушка Revit API (RevitAPI.dll): документ Revit в памяти.
namespace Autodesk.Revit.DB
{
    public class Document
    {
        public Document(string title, string pathName = "", bool isFamilyDocument = false)
        {
            Title = title;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; set; }

        public string PathName { get; set; }

        public bool IsFamilyDocument { get; }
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

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        public TransactionMode Mode { get; }
    }
}
