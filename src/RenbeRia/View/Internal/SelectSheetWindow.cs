/*
 * Modal dialog that shows the given sheets in a list box and localizes its caption and buttons.
 * The selection-change handler ties whether Accept is enabled to whether any sheet is selected.
 * The outcome is reported through DialogResult, and the picked sheets stay in the list box's
 * SelectedItems.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RenbeRia.Models.Internal;
using ModPlusAPI;
using ModPlusStyle.Controls;

namespace RenbeRia.View.Internal
{
    /// <summary>
    /// Interaction logic for SelectSheetWindow.xaml
    /// </summary>
    internal partial class SelectSheetWindow : ModPlusWindow
    {
        public SelectSheetWindow(
            IEnumerable<Sheet> sheets)
        {
            this.InitializeComponent();
            this.Title = ModPlusAPI.Language.GetItem("RevitDlls", "tcm4");
            this.BtAccept.Content = ModPlusAPI.Language.GetCommonItem("accept");
            this.BtCancel.Content = ModPlusAPI.Language.GetCommonItem("cancel");
            // Binding the sheets sets no selection, so nothing is selected until the user clicks.
            this.LbSheets.ItemsSource = sheets;
        }

        private void BtAccept_OnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void BtCancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void LbSheets_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This runs on every selection change, so Accept also turns off again when the user
            // clears the last selected sheet.
            this.BtAccept.IsEnabled = this.LbSheets.SelectedItems.Count > 0;
        }
    }
}
