/*
 * Relays Revit's SelectionChanged event as its own OnSelectionChanged event, passing the document
 * and the selected elements in an ElementSelectionChangedEventArgs. It subscribes in the
 * constructor and never unsubscribes, so handlers keep firing for as long as the UIApplication
 * keeps raising the event.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using RenbeRia.Models;

    /// <summary>
    /// Сообщает об изменении выбранных в Revit элементов
    /// </summary>
    internal class SelectionMonitor
    {
        /// <param name="uiApplication"><see cref="UIApplication"/></param>
        public SelectionMonitor(UIApplication uiApplication)
        {
            uiApplication.SelectionChanged += UiApplicationOnSelectionChanged;
        }

        /// <summary>
        /// Выбранные элементы изменились
        /// </summary>
        public event EventHandler<ElementSelectionChangedEventArgs> OnSelectionChanged;

        private void UiApplicationOnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When no handler is attached, the null-conditional call skips building the arguments,
            // so nothing is read from e.
            OnSelectionChanged?.Invoke(this, new ElementSelectionChangedEventArgs(e.GetDocument(), e.GetSelectedElements()));
        }
    }
}
