/*
 * Draws a 2-unit rounded frame in a given colour just outside an adorned ribbon element. The pen
 * is built and frozen once in the constructor, and every render reuses it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenbeRia.App.Internal
{
    /// <summary>
    /// Рамка подсветки кнопки на ленте
    /// </summary>
    internal class RibbonHighlightAdorner : Adorner
    {
        private readonly Pen _pen;

        /// <param name="adornedElement">Подсвечиваемый элемент</param>
        /// <param name="color">Цвет рамки</param>
        public RibbonHighlightAdorner(FrameworkElement adornedElement, Color color)
            : base(adornedElement)
        {
            _pen = new Pen(new SolidColorBrush(color), 2);
            // Freezing makes the pen immutable, so each OnRender call can reuse it without change
            // tracking.
            _pen.Freeze();
            // With hit testing off, clicks on the frame reach the ribbon element beneath it.
            IsHitTestVisible = false;
        }

        /// <inheritdoc />
        protected override void OnRender(DrawingContext drawingContext)
        {
            var rect = new Rect(AdornedElement.RenderSize);
            // Growing the rectangle by 1 on each side puts the frame outside the element. For
            // example, a 40x20 element gets a 42x22 rectangle starting at (-1,-1).
            rect.Inflate(1, 1);
            drawingContext.DrawRoundedRectangle(null, _pen, rect, 2, 2);
        }
    }
}
