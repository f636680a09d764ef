using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using ModPlusAPI;
using ModPlusAPI.Windows.Helpers;

namespace RenbeRia.View.Controls.Internal
{
    /// <summary>
    /// Interaction logic for RevitColorSchemesControl.xaml
    /// </summary>
    internal partial class RevitColorSchemesControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RevitColorSchemesControl"/> class.
        /// </summary>
        public RevitColorSchemesControl()
        {
            InitializeComponent();
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
            // Unlike the tab preview controls, this one also hooks its resources to the ModPlusAPI
            // language provider, so localized text appears in the current language.
            ModPlusAPI.Language.SetLanguageProviderForResourceDictionary(Resources);
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var dialog = new ColorSelectionDialog();

            // ReSharper disable once LocalizableElement
            dialog.Show();
        }
    }
}
