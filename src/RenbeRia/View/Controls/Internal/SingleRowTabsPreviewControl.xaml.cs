using System.Windows.Controls;

namespace RenbeRia.View.Controls.Internal
{
    using ModPlusAPI.Windows.Helpers;

    /// <summary>
    /// Interaction logic for SingleRowTabsPreviewControl.xaml
    /// </summary>
    internal partial class SingleRowTabsPreviewControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleRowTabsPreviewControl"/> class.
        /// </summary>
        public SingleRowTabsPreviewControl()
        {
            InitializeComponent();
            // The style is applied to Resources only after InitializeComponent has filled it from
            // XAML.
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
        }
    }
}
