/*
 * Code-behind for the tab-visibility dialog. It sets a localized title after loading the markup
 * and closes the window when Accept is clicked.
 */
using ModPlusAPI;
using ModPlusStyle.Controls;
using System.Windows;
using System.Windows.Controls;

namespace RenbeRia.App;

internal partial class SetTabsVisibilityWindow
{
    public SetTabsVisibilityWindow()
    {
        InitializeComponent();
        Title = ModPlusAPI.Language.GetItem("RevitDlls", "h15");
    }

    private void AcceptButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
