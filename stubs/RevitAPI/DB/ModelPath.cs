// Заглушка Revit API (RevitAPI.dll): пути моделей.
namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        public ModelPath(string userVisiblePath) => UserVisiblePath = userVisiblePath;

        public bool Empty => string.IsNullOrEmpty(UserVisiblePath);

        internal string UserVisiblePath { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserVisiblePath;
    }
}
