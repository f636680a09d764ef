// Замена ModPlusAPI (платформа ModPlus): перечисления журнала.
namespace ModPlusAPI.Enums
{
    /// <summary>Вид записи журнала</summary>
    public enum ResultItemType
    {
        NotDefined,
        Info,
        OK,
        Warning,
        Error,
    }

    /// <summary>Сколько живет файл журнала</summary>
    public enum LogFileLifetime
    {
        /// <summary>Файл пишется заново при каждом запуске</summary>
        OnlyActualFile,

        /// <summary>Свой файл на каждый сеанс</summary>
        Session,

        /// <summary>Один файл, дописывается</summary>
        Long,
    }
}

namespace ModPlusAPI.Enums
{
    /// <summary>Продукт, для которого работает плагин</summary>
    public enum SupportedProduct
    {
        AutoCAD,
        Revit,
    }
}
