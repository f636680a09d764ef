/*
 * Window with a localized caption whose button just closes it, without reporting any result.
 */
using System.Windows;
using ModPlusStyle.Controls;

namespace RenbeRia.View.Internal
{
    internal partial class SetTabsVisibilityWindow : ModPlusWindow
    {
        public SetTabsVisibilityWindow()
        {
            InitializeComponent();
            Title = ModPlusAPI.Language.GetItem("RevitDlls", "h15");
        }

        private void AcceptButton_OnClick(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false here.
            Close();
        }
    }
}
