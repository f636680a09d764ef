/*
 * Represents one built-in command as an item in a checkable list. The command, name, description
 * and image are fixed at construction, and only IsChecked can change afterwards, raising a
 * notification when it does. BuiltInCommandsSettings creates these items and listens to IsChecked
 * to keep its list of switched-off commands current.
 */
namespace RenbeRia.Models.Internal
{
    using System.ComponentModel;
    using System.Windows.Media.Imaging;
    using Enums;
    using ModPlusAPI.Mvvm;

    /// <summary>Модель командыв трее</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class BuiltInCommandModel : ObservableObject
    {
        private bool _isChecked;

        /// <summary>Initializes a new instance of the <see cref="BuiltInCommandModel"/> class.</summary>
        /// <param name="builtInCommand">Команда</param>
        /// <param name="name">Имя</param>
        /// <param name="description">Описание</param>
        /// <param name="image">Изображение</param>
        public BuiltInCommandModel(BuiltInCommand builtInCommand, string name, string description, BitmapImage image)
        {
            BuiltInCommand = builtInCommand;
            Name = name;
            Description = description;
            Image = image;
        }

        /// <summary>Команда</summary>
        public BuiltInCommand BuiltInCommand { get; }

        /// <summary>Имя</summary>
        public string Name { get; }
        
        /// <summary>Описание</summary>
        public string Description { get; }
        
        /// <summary>Изображение</summary>
        public BitmapImage Image { get; }

        /// <summary>Флаг включен</summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The equality guard stops a repeated assignment from notifying, so listeners that
                // save on each change run only on real changes.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                OnPropertyChanged();
            }
        }
    }
}
