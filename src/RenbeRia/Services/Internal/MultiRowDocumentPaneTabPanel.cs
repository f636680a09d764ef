/*
 * Lays out document tabs in as many rows as the width needs instead of a single strip. It can also
 * start a new row for each document and draw that document's title as a bold header above its
 * first row. MeasureOverride and ArrangeOverride both call BuildRows, which wraps tabs by width
 * and by document. Measure also measures the tabs; Arrange reuses their desired sizes, positions
 * them and stores the rows for OnRender. OnRender draws header text into the space AssignHeaders
 * reserved, and InvalidateHeadersRenderIfNeeded repaints only when the header layout changes.
 * Settings, theme and titles come from ModPlus.TabsService, and each read falls back to false or
 * null on error.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using Xceed.Wpf.AvalonDock.Controls;
    using Xceed.Wpf.AvalonDock.Layout;
    using UIFramework;

    /// <summary>
    /// MultiRowDocumentPaneTabPanel class
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class MultiRowDocumentPaneTabPanel : DocumentPaneTabPanel
    {
        /// <summary>
        /// The header font is 85% of the panel's font size and never below 9. Text is inset 7 units
        /// on the left and right, 4 above and 1 below.
        /// </summary>
        private const double HeaderFontScale = 0.85;
        private const double HeaderMinFontSize = 9.0;
        private const double HeaderTextLeftPadding = 7.0;
        private const double HeaderTextRightPadding = 7.0;
        private const double HeaderTopPadding = 4.0;
        private const double HeaderBottomPadding = 1.0;

        /// <summary>
        /// These brushes are shared by all instances, so they are frozen, which makes them
        /// read-only and usable from any thread.
        /// </summary>
        private static readonly Brush LightHeaderForeground = CreateFrozenBrush(255, 31, 31, 31);
        private static readonly Brush DarkHeaderForeground = CreateFrozenBrush(255, 245, 245, 245);

        /// <summary>
        /// Rows from the last arrange pass, read by OnRender; _renderWidth is that pass's final
        /// width.
        /// </summary>
        private readonly List<TabRow> _rows = new List<TabRow>();
        private double _renderWidth;
        /// <summary>
        /// Cached header row height, with the font size and DPI scale it was computed for.
        /// </summary>
        private double _cachedHeaderRowHeight;
        private double _cachedHeaderFontSize;
        private double _cachedPixelsPerDip;
        /// <summary>
        /// Hash of the header layout that last caused a repaint; while _hasLastLayoutHash is false,
        /// the first arrange always repaints.
        /// </summary>
        private int _lastLayoutHash;
        private bool _hasLastLayoutHash;

        /// <summary>
        /// Gets the desired size of the panel.
        /// </summary>
        /// <param name="availableSize">The size available to the panel.</param>
        /// <returns>The desired panel size.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            var eachDocumentOnNewRow = IsEachDocumentOnNewRow();
            // Header space is reserved only when documents get their own rows and headers are
            // turned on.
            var headerHeight = eachDocumentOnNewRow && IsShowDocumentHeaders()
                ? GetHeaderRowHeight()
                : 0.0;
            // Tabs are measured here with unlimited size, so each reports its natural width.
            var rows = BuildRows(availableSize.Width, measureChildren: true, eachDocumentOnNewRow, headerHeight);
            var desiredWidth = 0.0;
            var desiredHeight = 0.0;

            foreach (var row in rows)
            {
                desiredWidth = Math.Max(desiredWidth, row.Width);
                desiredHeight += row.Height + row.HeaderHeight;
            }

            // Width is the widest row capped at the available width, because a single tab wider
            // than the panel still gets a row of its own. Height adds up each row's tab height and
            // header height. E.g. two rows 24 high with a 19-unit header on the first give 67.
            return new Size(Math.Min(desiredWidth, availableSize.Width), desiredHeight);
        }

        /// <summary>
        /// Arranges the content of the panel.
        /// </summary>
        /// <param name="finalSize">The final area within the parent that this panel should use to arrange itself and its children.</param>
        /// <returns>The actual size that is used after the panel is arranged in layout.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var eachDocumentOnNewRow = IsEachDocumentOnNewRow();
            var headerHeight = eachDocumentOnNewRow && IsShowDocumentHeaders()
                ? GetHeaderRowHeight()
                : 0.0;
            // Rebuilds the rows from the desired sizes Measure produced, so they match the
            // measured rows when the width is the same.
            var rows = BuildRows(finalSize.Width, measureChildren: false, eachDocumentOnNewRow, headerHeight);
            var currentY = 0.0;

            foreach (var row in rows)
            {
                // A header sits above its row's tabs and pushes them down by its height.
                if (row.HasHeader)
                {
                    row.HeaderY = currentY;
                    currentY += row.HeaderHeight;
                }

                var currentX = 0.0;
                foreach (var child in row.Children)
                {
                    var childWidth = child.DesiredSize.Width;
                    var childHeight = child.DesiredSize.Height;
                    // Tabs are bottom-aligned: in a row 24 high, a tab 20 high is placed 4 lower.
                    var yOffset = row.Height - childHeight;
                    child.Arrange(new Rect(currentX, currentY + yOffset, childWidth, childHeight));
                    currentX += childWidth;
                }

                currentY += row.Height;
            }

            // Stored after arranging, so OnRender draws headers at the HeaderY values set above.
            _rows.Clear();
            _rows.AddRange(rows);
            _renderWidth = finalSize.Width;
            InvalidateHeadersRenderIfNeeded();
            return finalSize;
        }

        /// <summary>
        /// Draws the headers.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Nothing is drawn before the first arrange or at zero width.
            if (_rows.Count == 0 || _renderWidth <= 0.0)
                return;

            var foreground = IsDarkTheme() ? DarkHeaderForeground : LightHeaderForeground;
            var typeface = GetHeaderTypeface();
            var fontSize = GetHeaderFontSize();
            var pixelsPerDip = GetPixelsPerDip();
            // Headers span the full panel width minus padding, not the width of their row's tabs.
            // E.g. a panel 400 wide leaves 386 for text, trimmed to one line with an ellipsis.
            var textWidth = _renderWidth - HeaderTextLeftPadding - HeaderTextRightPadding;
            if (textWidth <= 0)
                return;

            foreach (var row in _rows)
            {
                if (!row.HasHeader)
                    continue;

                var text = new FormattedText(
                    row.HeaderText,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    foreground,
                    pixelsPerDip)
                {
                    MaxLineCount = 1,
                    MaxTextWidth = textWidth,
                    Trimming = TextTrimming.CharacterEllipsis
                };

                // Drawn 4 units below the header top, matching the top padding counted in
                // GetHeaderRowHeight.
                drawingContext.DrawText(text, new Point(HeaderTextLeftPadding, row.HeaderY + HeaderTopPadding));
            }
        }

        private static Brush CreateFrozenBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A missing service or settings object, or any exception while reading it, means false;
        /// the two following checks work the same way.
        /// </summary>
        private static bool IsEachDocumentOnNewRow()
        {
            try
            {
                return ModPlus.TabsService?.Settings?.EachDocumentOnNewRow ?? false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsShowDocumentHeaders()
        {
            try
            {
                return ModPlus.TabsService?.Settings?.ShowDocumentHeaders ?? false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsDarkTheme()
        {
            try
            {
                return ModPlus.TabsService?.IsDarkTheme ?? false;
            }
            catch
            {
                return false;
            }
        }

        private static string GetDocumentTitle(long documentId)
        {
            // -1 marks a tab whose document couldn't be found, so no title is requested for it.
            if (documentId == -1)
                return null;

            try
            {
                return ModPlus.TabsService?.GetDocumentTitle(documentId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the first row of each run of consecutive rows with the same document gets a header,
        /// so rows wrapped from one document have no header of their own. A row whose title is null
        /// or blank keeps a header height of 0, so no space is reserved for it, and -1 rows never
        /// get a title.
        /// </summary>
        private static void AssignHeaders(List<TabRow> rows, double headerHeight)
        {
            var hasPrevious = false;
            var previousDocumentId = 0L;

            foreach (var row in rows)
            {
                var isNewGroup = !hasPrevious || row.DocumentId != previousDocumentId;
                previousDocumentId = row.DocumentId;
                hasPrevious = true;

                if (!isNewGroup)
                    continue;

                var title = GetDocumentTitle(row.DocumentId);
                if (string.IsNullOrWhiteSpace(title))
                    continue;

                row.HeaderText = title;
                row.HeaderHeight = headerHeight;
            }
        }

        private static long GetTabDocumentId(UIElement uiElement)
        {
            // Children that aren't TabItem report -1.
            if (uiElement is TabItem tab)
                return GetTabDocumentId(tab);

            return -1;
        }

        private static long GetTabDocumentId(TabItem tab)
        {
            if (tab == null)
                return -1;

            try
            {
                // Follows the tab's content through LayoutDocument, MFCMDIChildFrameControl and
                // MFCMDIFrameHost to the host's document handle as a 64-bit value; a failed cast
                // or a null on the way gives -1.
                return ((MFCMDIFrameHost)((MFCMDIChildFrameControl)((LayoutDocument)tab.Content).Content).Content).document.ToInt64();
            }
            catch
            {
                // ignore
                return -1;
            }
        }

        /// <summary>
        /// Walks the children in order and closes the current row when the next tab would overflow
        /// the width or, in per-document mode, when its document differs from the previous tab's.
        /// E.g. at width 300, three tabs 120 wide from one document give rows 240 and 120 wide.
        /// Tabs 100 wide from documents A, A and B give rows A A and B even though B would fit.
        /// </summary>
        private List<TabRow> BuildRows(double availableWidth, bool measureChildren, bool eachDocumentOnNewRow, double headerHeight)
        {
            var rows = new List<TabRow>();
            var currentRow = new TabRow { DocumentId = -1 };
            var currentWidth = 0.0;
            var hasPreviousDocument = false;
            var previousDocumentId = 0L;

            foreach (UIElement child in InternalChildren)
            {
                if (measureChildren)
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                var childWidth = child.DesiredSize.Width;
                var childHeight = child.DesiredSize.Height;
                var documentId = eachDocumentOnNewRow ? GetTabDocumentId(child) : -1;
                var startNewRow = false;

                if (eachDocumentOnNewRow)
                {
                    // The width check keeps a row from being closed while it has no width yet.
                    if (hasPreviousDocument && documentId != previousDocumentId && currentWidth > 0)
                        startNewRow = true;

                    previousDocumentId = documentId;
                    hasPreviousDocument = true;
                }

                // A tab wider than the panel still goes on the current row when that row is empty,
                // so every tab is placed.
                if (startNewRow || (currentWidth + childWidth > availableWidth && currentWidth > 0))
                {
                    rows.Add(currentRow);
                    currentRow = new TabRow { DocumentId = documentId };
                    currentWidth = 0.0;
                }

                // The first row is created with -1, so its first tab sets its document.
                if (currentRow.Children.Count == 0)
                    currentRow.DocumentId = documentId;

                currentRow.Children.Add(child);
                currentWidth += childWidth;
                currentRow.Width = currentWidth;
                currentRow.Height = Math.Max(currentRow.Height, childHeight);
            }

            // A panel with no tabs yields no rows and a desired height of 0.
            if (currentRow.Children.Count > 0)
                rows.Add(currentRow);

            if (eachDocumentOnNewRow && headerHeight > 0)
                AssignHeaders(rows, headerHeight);

            return rows;
        }

        private double GetPixelsPerDip()
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                return dpi.PixelsPerDip;
            }
            catch
            {
                // Falls back to 1.0, meaning no scaling, when the DPI can't be read.
                return 1.0;
            }
        }

        private double GetHeaderFontSize()
        {
            var baseFontSize = TextElement.GetFontSize(this);
            // A NaN or non-positive size falls back to the system message font size. E.g. 12 gives
            // 10.2, while 9 gives 7.7 and is raised to 9.
            if (double.IsNaN(baseFontSize) || baseFontSize <= 0)
                baseFontSize = SystemFonts.MessageFontSize;

            return Math.Max(HeaderMinFontSize, Math.Round(baseFontSize * HeaderFontScale, 1));
        }

        private Typeface GetHeaderTypeface()
        {
            var baseFontFamily = TextElement.GetFontFamily(this) ?? SystemFonts.MessageFontFamily;
            return new Typeface(baseFontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        }

        // Вычисление высоты строки с заголовком (FormattedText создаётся только при изменении шрифта/DPI).
        private double GetHeaderRowHeight()
        {
            var fontSize = GetHeaderFontSize();
            var pixelsPerDip = GetPixelsPerDip();

            // The cache is reused while the font size and DPI scale each stay within 0.01 of the
            // values it was built for.
            if (_cachedHeaderRowHeight > 0
                && Math.Abs(_cachedHeaderFontSize - fontSize) < 0.01
                && Math.Abs(_cachedPixelsPerDip - pixelsPerDip) < 0.01)
            {
                return _cachedHeaderRowHeight;
            }

            var typeface = GetHeaderTypeface();
            var sample = new FormattedText(
                "Ag",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                pixelsPerDip);

            _cachedHeaderFontSize = fontSize;
            _cachedPixelsPerDip = pixelsPerDip;
            // Sample text height plus 5 units of padding, rounded up; e.g. a text height of 13.3
            // gives 19.
            _cachedHeaderRowHeight = Math.Ceiling(sample.Height + HeaderTopPadding + HeaderBottomPadding);
            return _cachedHeaderRowHeight;
        }

        private void InvalidateHeadersRenderIfNeeded()
        {
            var hash = 17;
            // Combines the width with each row's document, header position, header height and
            // text, so OnRender reruns only when what it draws could differ.
            hash = hash * 31 + _renderWidth.GetHashCode();
            foreach (var row in _rows)
            {
                hash = hash * 31 + row.DocumentId.GetHashCode();
                hash = hash * 31 + row.HeaderY.GetHashCode();
                hash = hash * 31 + row.HeaderHeight.GetHashCode();
                hash = hash * 31 + (row.HeaderText?.GetHashCode() ?? 0);
            }

            if (_hasLastLayoutHash && _lastLayoutHash == hash)
                return;

            _lastLayoutHash = hash;
            _hasLastLayoutHash = true;
            InvalidateVisual();
        }

        private sealed class TabRow
        {
            public long DocumentId { get; set; }

            public List<UIElement> Children { get; } = new List<UIElement>();

            public double Width { get; set; }

            public double Height { get; set; }

            public double HeaderHeight { get; set; }

            public double HeaderY { get; set; }

            public string HeaderText { get; set; }

            /// <summary>
            /// A row shows a header only when AssignHeaders gave it both a height and a title.
            /// </summary>
            public bool HasHeader => HeaderHeight > 0 && !string.IsNullOrEmpty(HeaderText);
        }
    }
}
