namespace RenbeRia.Models.Interfaces
{
    /// <summary>
    /// Плагин ModPlus, установленный для Revit
    /// </summary>
    public interface ILoadedPlugin
    {
        /// <summary>
        /// Имя плагина
        /// </summary>
        string Name { get; }
    }
}
