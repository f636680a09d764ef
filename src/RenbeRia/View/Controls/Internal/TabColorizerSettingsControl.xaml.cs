using System.Windows.Controls;
using ModPlusAPI;
using ModPlusAPI.Windows.Helpers;

namespace RenbeRia.View.Controls.Internal
{
    /// <summary>
    /// Interaction logic for TabColorizerSettingsControl.xaml
    /// </summary>
    internal partial class TabColorizerSettingsControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TabColorizerSettingsControl"/> class.
        /// </summary>
        public TabColorizerSettingsControl()
        {
            InitializeComponent();
            WindowHelpers.ChangeStyleForResourceDictionary(Resources);
            // Localization is hooked after the style change, once InitializeComponent has loaded
            // the XAML resources, so localized strings resolve in the current language.
            ModPlusAPI.Language.SetLanguageProviderForResourceDictionary(Resources);
        }
    }
}
