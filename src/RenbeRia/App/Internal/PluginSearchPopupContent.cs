/*
 * Shows the search results under the ribbon search field and turns user input on them into
 * requests for the owner to handle. SetItems replaces the list and clears the selection.
 * MoveSelection moves through the list with wrap-around. A left double-click or Enter becomes
 * LaunchRequested, but only for items with IsAvailable set, and a middle click becomes
 * HighlightRequested. ApplyTheme puts frozen theme brushes into the control's resources under
 * fixed keys and then recolors the clear icon. UpdateClearIcon rebuilds that icon from the
 * ClearIcon canvas resource, using its vector paths when there are any and a 16-pixel bitmap
 * render otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RenbeRia.App.Internal
{
    /// <summary>
    /// Popup content for quick plugin/panel search.
    /// </summary>
    public partial class PluginSearchPopupContent
    {
        public PluginSearchPopupContent()
        {
            InitializeComponent();
            // ApplyTheme has not run yet at this point, and UpdateClearIcon treats a Background
            // that is not a SolidColorBrush as dark.
            UpdateClearIcon();
        }

        /// <summary>
        /// Filtered plugin items for the current search query.
        /// </summary>
        public IEnumerable<PluginSearchItem> Items => ItemsListBox.ItemsSource as IEnumerable<PluginSearchItem>;

        /// <summary>
        /// Raised on a left double-click or on Enter, and only when the selected item is available.
        /// </summary>
        public event EventHandler<PluginSearchItem> LaunchRequested;
        /// <summary>
        /// Raised on a single middle click, whether or not the item is available.
        /// </summary>
        public event EventHandler<PluginSearchItem> HighlightRequested;

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public PluginSearchItem SelectedItem => ItemsListBox.SelectedItem as PluginSearchItem;

        /// <summary>
        /// Each color role gets one value per theme. The accent color is the same in both themes
        /// and also becomes the popup border.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            var bgColor = isDark
                ? Color.FromRgb(0x2d, 0x2d, 0x30)
                : Color.FromRgb(0xf5, 0xf5, 0xf5);
            var fgColor = isDark
                ? Color.FromRgb(0xee, 0xee, 0xee)
                : Color.FromRgb(0x1a, 0x1a, 0x1a);
            var secColor = isDark
                ? Color.FromRgb(0x9e, 0x9e, 0x9e)
                : Color.FromRgb(0x61, 0x61, 0x61);
            var borderColor = isDark
                ? Color.FromRgb(0x48, 0x48, 0x48)
                : Color.FromRgb(0xd0, 0xd0, 0xd0);
            var hoverColor = isDark
                ? Color.FromRgb(0x3d, 0x3d, 0x40)
                : Color.FromRgb(0xe5, 0xe5, 0xe5);
            var accentColor = Color.FromRgb(0x19, 0xa5, 0xfa);

            // Background is set before UpdateClearIcon runs at the end, because that method picks
            // the icon color from this brush's luminance.
            Background = Brush(bgColor);
            BorderBrush = Brush(accentColor);
            SetRes("ThemeFgBrush", Brush(fgColor));
            SetRes("ThemeBgBrush", Brush(bgColor));
            SetRes("ThemeSecondaryBrush", Brush(secColor));
            SetRes("ThemeBorderBrush", Brush(borderColor));
            SetRes("ThemeHoverBrush", Brush(hoverColor));
            SetRes("ThemeAccentBrush", Brush(accentColor));

            // Runs again so the clear icon contrasts with the new background.
            UpdateClearIcon();
        }

        /// <summary>
        /// A source that already is an IList is reused as is. Any other sequence is copied once
        /// into a List, which MoveSelection can count through the non-generic ICollection.
        /// </summary>
        public void SetItems(IEnumerable<PluginSearchItem> items)
        {
            var itemList = items is IList<PluginSearchItem> list ? list : new List<PluginSearchItem>(items);
            ItemsListBox.ItemsSource = itemList;
            // With index -1 nothing is selected, so the first Down press in MoveSelection lands on
            // index 0 (-1 + 1) and the first Up press wraps to the last item.
            ItemsListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Does nothing when there is no source, when the source cannot report a count, or when it
        /// is empty.
        /// </summary>
        public void MoveSelection(int delta)
        {
            if (Items == null || !(Items is ICollection counted) || counted.Count == 0)
                return;

            var count = counted.Count;
            var newIndex = ItemsListBox.SelectedIndex + delta;
            // Wraps at both ends. With 5 items, index 4 plus 1 gives 5, which becomes 0. Index 0
            // minus 1 gives -1, which becomes 4.
            if (newIndex < 0)
                newIndex = count - 1;
            else if (newIndex >= count)
                newIndex = 0;

            ItemsListBox.SelectedIndex = newIndex;
            // Keeps the newly selected row in view when the list scrolls.
            ItemsListBox.ScrollIntoView(ItemsListBox.SelectedItem);
        }

        /// <summary>
        /// Runs in the preview phase, before the ListBox handles the click itself.
        /// </summary>
        private void ItemsListBoxOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Middle click does not change the selection: select the clicked item first
            if ((e.ChangedButton == MouseButton.Middle) && (ItemsControl.ContainerFromElement(ItemsListBox, e.OriginalSource as DependencyObject) is ListBoxItem clicked))
                clicked.IsSelected = true;

            // For a left double-click, the first click of the pair has already set the selection,
            // so the item is read from the ListBox that raised the event.
            var item = GetSelectedItem(sender);
            if (item == null)
                return;

            if ((e.ChangedButton == MouseButton.Left) && (e.ClickCount == 2))
            {
                // Marked handled even when the item is unavailable, so the double-click goes no
                // further either way.
                e.Handled = true;
                if (item.IsAvailable)
                    LaunchRequested?.Invoke(this, item);
            }
            else if ((e.ChangedButton == MouseButton.Middle) && (e.ClickCount == 1))
            {
                // A highlight is requested regardless of IsAvailable.
                e.Handled = true;
                HighlightRequested?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Enter only launches. With no selection or an unavailable item, the key is left
        /// unhandled.
        /// </summary>
        private void ItemsListBoxOnKeyDown(object sender, KeyEventArgs e)
        {
            var item = GetSelectedItem(sender);
            if ((e.Key == Key.Return) && (item != null) && item.IsAvailable)
                LaunchRequested?.Invoke(this, item);
        }

        /// <summary>
        /// With ItemsSource cleared, Items returns null, and MoveSelection does nothing until
        /// SetItems is called again.
        /// </summary>
        private void ClearButtonOnClick(object sender, RoutedEventArgs e)
        {
            ItemsListBox.ItemsSource = null;
        }

        /// <summary>
        /// Returns without change when the ClearIcon resource is missing or is not a Canvas.
        /// </summary>
        private void UpdateClearIcon()
        {
            if (!(TryFindResource("ClearIcon") is Canvas canvas))
                return;

            // Scaling is reset to 1:1 so that the RenderSize used by the bitmap fallback reflects
            // the unscaled canvas.
            if (canvas.LayoutTransform is ScaleTransform scale)
            {
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }
            else
            {
                canvas.LayoutTransform = new ScaleTransform(1, 1);
            }

            // Forces measure, render and layout now, so RenderSize is current before the fallback
            // reads it.
            canvas.InvalidateMeasure();
            canvas.InvalidateVisual();
            canvas.UpdateLayout();

            // Weighted luminance: 0.2126 R + 0.7152 G + 0.0722 B, where below 128 counts as dark.
            // For the dark theme background (45, 45, 48) this gives about 45.2, so dark. For the
            // light one (245, 245, 245) it gives 245, so light. A background that is not a solid
            // brush counts as dark.
            var isDark = (Background is SolidColorBrush brush)
                ? ((brush.Color.R * 0.2126) + (brush.Color.G * 0.7152) + (brush.Color.B * 0.0722)) < 128
                : true;
            // A light icon on dark backgrounds and a darker one on light backgrounds.
            var iconColor = isDark ? Color.FromRgb(0xd8, 0xd8, 0xd8) : Color.FromRgb(0x75, 0x75, 0x75);
            var newBrush = new SolidColorBrush(iconColor);
            newBrush.Freeze();

            // Each Path child's geometry is redrawn as a GeometryDrawing filled with the new
            // brush. Non-Path children and paths without Data are skipped, and the paths' own
            // strokes are not carried over.
            var group = new DrawingGroup();
            foreach (var child in canvas.Children)
            {
                if (child is not System.Windows.Shapes.Path path || path.Data == null)
                    continue;

                var newPath = new GeometryDrawing(newBrush, null, path.Data);
                group.Children.Add(newPath);
            }

            // The frozen DrawingImage replaces the icon, and the return skips the bitmap fallback.
            if (group.Children.Count > 0)
            {
                var image = new DrawingImage(group);
                image.Freeze();
                ClearImage.Source = image;
                return;
            }

            // Fallback when the canvas holds no usable Path: its children are drawn, scaled, into
            // a fixed 16x16 bitmap.
            const double iconSize = 16.0;
            var container = new DrawingVisual();
            using (var dc = container.RenderOpen())
            {
                var size = canvas.RenderSize;
                // Before the canvas has been laid out its size can be zero. Falling back to 16x16
                // then gives a scale of 1.
                if ((size.Width <= 0) || (size.Height <= 0))
                {
                    size = new Size(iconSize, iconSize);
                }
                // Scales the content to fit 16 px. A 32x24 canvas gives scaleX 0.5 and scaleY
                // about 0.667. Math.Max keeps sizes below 1 from inflating the scale.
                var scaleX = iconSize / Math.Max(size.Width, 1);
                var scaleY = iconSize / Math.Max(size.Height, 1);
                dc.PushTransform(new ScaleTransform(scaleX, scaleY));
                foreach (var child in canvas.Children)
                {
                    var visual = child as Visual;
                    // Children that have no drawing of their own are skipped.
                    var drawing = VisualTreeHelper.GetDrawing(visual);
                    if (drawing == null)
                        continue;

                    // Frozen when possible before being recorded into the drawing context.
                    if (drawing.CanFreeze)
                        drawing.Freeze();
                    dc.DrawDrawing(drawing);
                }
                dc.Pop();
            }

            // At 96 DPI one device-independent unit maps to one pixel. Premultiplied BGRA keeps
            // the transparent background.
            var renderTarget = new RenderTargetBitmap(
                (int)iconSize,
                (int)iconSize,
                96,
                96,
                PixelFormats.Pbgra32);
            renderTarget.Render(container);
            renderTarget.Freeze();
            ClearImage.Source = renderTarget;
        }

        /// <summary>
        /// Frozen brushes are read-only and carry no change tracking.
        /// </summary>
        private static SolidColorBrush Brush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Writes into this control's own resource dictionary, replacing any entry with the same
        /// key.
        /// </summary>
        private void SetRes(string key, object value)
        {
            Resources[key] = value;
        }

        /// <summary>
        /// Returns null for a null sender, for a sender that is not a ListBox, for a selection that
        /// is not a PluginSearchItem, and for any exception.
        /// </summary>
        private static PluginSearchItem GetSelectedItem(object sender)
        {
            try
            {
                if (ReferenceEquals(sender, null))
                    return null;

                if (sender is ListBox listBox && listBox.SelectedItem is PluginSearchItem selectedItem)
                    return selectedItem;

                return null;
            }
            catch
            {
                // ignore
                return null;
            }
        }
    }
}
