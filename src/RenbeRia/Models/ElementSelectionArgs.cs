using RenbeRia.Enums;
using ModPlusStyle.Controls;

namespace RenbeRia.Models
{
    /// <summary>
    /// Аргументы для обработчика событий кнопки c выбором элементов на модели с параметрами выбора
    /// </summary>
    [System.Obsolete("Use ButtonWithOptionsControl from ModPlusAPI")]
    public class ElementSelectionArgs
    {
        /// <summary>
        /// Holds the window the selection starts from and the scope of elements to pick. It is
        /// created only inside this assembly.
        /// </summary>
        internal ElementSelectionArgs(ModPlusWindow window, ElementsSelectionScope scope)
        {
            Window = window;
            Scope = scope;
        }

        /// <summary>
        /// Окно, из которого выполняется выбор элементов
        /// </summary>
        public ModPlusWindow Window { get; }

        /// <summary>
        /// Объем выбираемых элементов
        /// </summary>
        public ElementsSelectionScope Scope { get; }
    }
}
