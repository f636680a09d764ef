/*
 * View-selection dialog whose code-behind sets no title or items. It only maps Accept and Cancel
 * to DialogResult.
 */
using System.Windows;
using ModPlusStyle.Controls;

namespace RenbeRia.View.Internal
{
    /// <summary>
    /// Interaction logic for viewsSelectionWindow.xaml
    /// </summary>
    internal partial class ViewsSelectionWindow : ModPlusWindow
    {
        public ViewsSelectionWindow()
        {
            this.InitializeComponent();
        }

        private void BtAccept_OnClick(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult closes the window, and ShowDialog returns true.
            this.DialogResult = true;
        }

        private void BtCancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
