// Заглушка Revit API (RevitAPI.dll): приложение Revit без интерфейса, только то, что вызывает надстройка.
namespace Autodesk.Revit.ApplicationServices
{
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
        public Application(string versionNumber, LanguageType language)
        {
            VersionNumber = versionNumber;
            Language = language;
        }

        public string VersionNumber { get; }

        public LanguageType Language { get; }
    }

    /// <summary>Приложение Revit, доступное в OnStartup; события общие с <see cref="Application"/></summary>
    public class ControlledApplication
    {
        public ControlledApplication(Application application)
        {
            Application = application;
        }

        /// <summary>Приложение, которое стоит за этим (только для заглушки)</summary>
        public Application Application { get; }

        public string VersionNumber => Application.VersionNumber;

        public LanguageType Language => Application.Language;
    }
}
