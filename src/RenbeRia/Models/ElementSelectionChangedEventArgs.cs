using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RenbeRia.Models
{
    /// <summary>
    /// Данные изменения выбранных элементов в документе
    /// </summary>
    public class ElementSelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ElementSelectionChangedEventArgs"/>
        /// </summary>
        /// <param name="document">Документ</param>
        /// <param name="elementIds">Идентификаторы выбранных элементов</param>
        public ElementSelectionChangedEventArgs(Document document, ISet<ElementId> elementIds)
        {
            // Neither argument is null-checked. The set is kept by reference, so the raiser and
            // every handler share one instance and see each other's changes.
            Document = document;
            SelectedElementIds = elementIds;
        }

        /// <summary>
        /// Документ
        /// </summary>
        public Document Document { get; }

        /// <summary>
        /// Идентификаторы выбранных элементов
        /// </summary>
        public ISet<ElementId> SelectedElementIds { get; }
    }
}
