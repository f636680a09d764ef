// Заглушка Revit API (RevitAPI.dll): исключения Revit.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message)
            : base(message)
        {
        }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message)
            : base(message)
        {
        }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message)
            : base(message)
        {
        }
    }
}
