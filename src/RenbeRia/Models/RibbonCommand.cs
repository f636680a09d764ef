/*
 * Wraps a ribbon command item for listing and marking favorites. The constructor derives a short
 * Id and one-line display text from the item and keeps its images. IsFavorite and IsVisible are
 * bindable state that notify only on real changes. IsValid reports whether both text and Id are
 * present. The SameId overloads and the equality members compare by Id alone, so wrappers of
 * different items with the same trailing Id count as the same command.
 */
namespace RenbeRia.Models
{
    using System.ComponentModel;
    using System.Linq;
    using Autodesk.Windows;
    using RenbeRia.Models.Internal;
    using ModPlusAPI.Mvvm;

    /// <summary>Команда Ribbon</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RibbonCommand : ObservableObject, System.IEquatable<RibbonCommand>
    {
        private bool _isFavorite;
        private bool _isVisible = true;

        /// <summary>Initializes a new instance of the <see cref="RibbonCommand"/> class.</summary>
        /// <param name="ribbonCommandItem"><see cref="RibbonCommandItem"/></param>
        public RibbonCommand(RibbonCommandItem ribbonCommandItem)
        {
            RibbonCommandItem = ribbonCommandItem;
            // Only the part after the last '%' is kept: "A%B%C" gives "C", and an Id without '%'
            // is kept whole.
            Id = ribbonCommandItem.Id.Split('%').Last();
            // Name is preferred over Text. Line breaks become spaces, with "\r\n" replaced first
            // so it becomes one space rather than two; for example, "Wall\r\nby Face" gives "Wall
            // by Face". When both are empty, Text stays null and IsValid is false.
            if (!string.IsNullOrEmpty(ribbonCommandItem.Name))
                Text = ribbonCommandItem.Name.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            else if (!string.IsNullOrEmpty(ribbonCommandItem.Text))
                Text = ribbonCommandItem.Text.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            Image = ribbonCommandItem.Image;
            LargeImage = ribbonCommandItem.LargeImage;
        }

        /// <summary>Id команды</summary>
        public string Id { get; }

        /// <summary>Команда из AdWindows</summary>
        public RibbonCommandItem RibbonCommandItem { get; }

        /// <summary>Название</summary>
        public string Text { get; set; }

        /// <summary>Image</summary>
        public System.Windows.Media.ImageSource Image { get; }

        /// <summary>LargeImage</summary>
        public System.Windows.Media.ImageSource LargeImage { get; }

        /// <summary>PreviewImage</summary>
        public System.Windows.Media.ImageSource PreviewImage => LargeImage ?? Image;

        /// <summary>Команда помечена как избранная</summary>
        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                if (value == _isFavorite)
                    return;
                _isFavorite = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Элемент является валидным для добавления в избранное</summary>
        public bool IsValid => !string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(Id);

        /// <summary>Отображать</summary>
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Является избранной командой</summary>
        /// <param name="ribbonCommand">Избранная команда</param>
        public bool SameId(FavoriteCommand ribbonCommand)
        {
            // A favorite matches by the same short Id that the constructor derived.
            return Id == ribbonCommand.Id;
        }

        /// <summary>Проверка по клиентскому id (см.<see cref="Id"/>)</summary>
        /// <param name="id">Идентификатор команды</param>
        public bool SameId(string id)
        {
            return Id == id;
        }

        /// <inheritdoc />
        public bool Equals(RibbonCommand other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Only Id is compared, which keeps this consistent with GetHashCode; text, images and
            // state are ignored.
            return Id == other.Id;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((RibbonCommand)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // A null Id hashes to 0, matching Equals, where two null Ids compare equal.
            return Id != null ? Id.GetHashCode() : 0;
        }
    }
}
