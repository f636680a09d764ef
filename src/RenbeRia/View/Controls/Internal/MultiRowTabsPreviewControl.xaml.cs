using System.Windows.Controls;

namespace RenbeRia.View.Controls.Internal
{
    using ModPlusAPI.Windows.Helpers;

    /// <summary>
    /// Interaction logic for MultiRowTabsPreviewControl.xaml
    /// </summary>
    internal partial class MultiRowTabsPreviewControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MultiRowTabsPreviewControl"/> class.
        /// </summary>
        public MultiRowTabsPreviewControl()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the resources declared in XAML are already in
            // Resources when the style is applied.
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
        }
    }
}
