using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using RenbeRia.Utils;
using ModPlusAPI.Windows.Helpers;
using Color = System.Windows.Media.Color;

namespace RenbeRia.View.Controls.Internal
{
    /// <summary>
    /// Interaction logic for RevitColorControl.xaml
    /// </summary>
    internal partial class RevitColorControl : UserControl
    {
        /// <summary>
        /// Cвойство зависимости для выбранного цвета
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color),
            typeof(Color),
            typeof(RevitColorControl),
            new PropertyMetadata(default(Color), Color_PropertyChangedCallback));

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitColorControl"/> class.
        /// </summary>
        public RevitColorControl()
        {
            InitializeComponent();
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
        }

        /// <summary>
        /// Чтобы при изменении кода цвета обновялась его отрисовка тоже
        /// </summary>
        /// <param name="d">The <see cref="T:System.Windows.DependencyObject" /> on which the property has changed value.</param>
        /// <param name="e">Event data that is issued by any event that tracks changes to the effective value of this property.</param>
        private static void Color_PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RevitColorControl c)
            {
                // Both the swatch and the text are refreshed here, so a Color set from code, a
                // binding or the dialog always redraws the control.
                c.BorderColor.Background = new SolidColorBrush(c.Color);
                // For R=255, G=128, B=0 this shows "255 - 128 - 0"; alpha is not shown.
                c.TextBoxColor.Text = $"{c.Color.R} - {c.Color.G} - {c.Color.B}";
            }
        }

        /// <summary>
        /// Выбранный цыет
        /// </summary>
        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        private void Control_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var dialog = new ColorSelectionDialog();

            // ReSharper disable once LocalizableElement
            dialog.OriginalColor = Color.ToRevitColor();
            // Color changes only when the user confirms; cancelling leaves the current value
            // untouched.
            if (dialog.Show() == ItemSelectionDialogResult.Confirmed)
            {
                // Goes through the dependency property, so the change callback updates the swatch
                // and text.
                Color = dialog.SelectedColor.ToMediaColor();

            }

            // Brings the hosting window back to the front after the Revit dialog closes, whatever
            // the result.
            Window.GetWindow(this).Activate();
        }
    }
}
