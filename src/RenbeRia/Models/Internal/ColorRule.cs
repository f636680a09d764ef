namespace RenbeRia.Models.Internal
{
    using System.Windows.Media;
    using ModPlusAPI.Mvvm;

    /// <summary>
    /// Правило раскраски вкладок: цвета и маски документов и видов, к которым оно относится
    /// </summary>
    public class ColorRule : ObservableObject
    {
        private Color _color;
        private Color _textColor;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorRule"/> class.
        /// </summary>
        /// <param name="background">Цвет фона</param>
        /// <param name="text">Цвет текста</param>
        public ColorRule(Color background, Color text)
        {
            // Fields are set directly, so construction raises no change notifications.
            _color = background;
            _textColor = text;
        }

        /// <summary>
        /// Цвет фона
        /// </summary>
        public Color Color
        {
            get => _color;
            set
            {
                // Brush is built from Color on every read, so it is notified along with Color.
                _color = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Brush));
            }
        }

        /// <summary>
        /// Цвет текста
        /// </summary>
        public Color TextColor
        {
            get => _textColor;
            set
            {
                // TextBrush is built from TextColor on every read, so it is notified along with
                // TextColor.
                _textColor = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TextBrush));
            }
        }

        /// <summary>
        /// Кисть фона
        /// </summary>
        public SolidColorBrush Brush => new SolidColorBrush(Color);

        /// <summary>
        /// Кисть текста
        /// </summary>
        public SolidColorBrush TextBrush => new SolidColorBrush(TextColor);

        /// <summary>
        /// Маска имени документа проекта
        /// </summary>
        public string DocumentNameMask { get; set; } = string.Empty;

        /// <summary>
        /// Маска вида (подсказки вкладки) проекта
        /// </summary>
        public string ViewNameMask { get; set; } = string.Empty;

        /// <summary>
        /// Маска имени документа семейства
        /// </summary>
        public string FamilyDocumentNameMask { get; set; } = string.Empty;

        /// <summary>
        /// Маска вида (подсказки вкладки) семейства
        /// </summary>
        public string FamilyViewNameMask { get; set; } = string.Empty;

        /// <summary>
        /// Правила совпадают по цветам
        /// </summary>
        /// <param name="other">Другое правило</param>
        public bool Match(ColorRule other)
        {
            // Compares only the two colors; masks are ignored. A null rule gives false.
            return other != null && other.Color == Color && other.TextColor == TextColor;
        }
    }
}
