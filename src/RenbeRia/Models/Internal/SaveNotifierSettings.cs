using System.ComponentModel;

namespace RenbeRia.Models.Internal
{
    /// <summary>
    /// Настройки напоминания о том, что документ давно не сохранялся
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class SaveNotifierSettings : SyncNotifierSettings
    {
    }
}
