using ModPlusAPI.Mvvm;

namespace RenbeRia.App;

/// <summary>
/// Вкладка ленты в списках окна видимости вкладок
/// </summary>
internal class TabInfo : ObservableObject
{
    private bool _isSelected;

    /// <summary>
    /// Id and Title are fixed at creation; only the selection can change.
    /// </summary>
    public TabInfo(string id, string title)
    {
        Id = id;
        Title = title;
    }

    /// <summary>
    /// Идентификатор вкладки
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Заголовок вкладки
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Выбрана в списке
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises the notification on every assignment, even when the value is unchanged.
            _isSelected = value;
            OnPropertyChanged();
        }
    }
}
