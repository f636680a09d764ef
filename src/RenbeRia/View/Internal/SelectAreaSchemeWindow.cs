/*
 * Modal dialog that lists the given Revit area schemes in a combo box with the first one
 * preselected and localizes its title and buttons. It reports accept or cancel through
 * DialogResult and leaves the chosen scheme as the combo box's selected item.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using ModPlusStyle.Controls;

namespace RenbeRia.View.Internal
{
    internal partial class SelectAreaSchemeWindow : ModPlusWindow
    {
        public SelectAreaSchemeWindow(List<AreaScheme> schemes)
        {
            InitializeComponent();
            Title = ModPlusAPI.Language.GetCommonItem("type");
            BtAccept.Content = ModPlusAPI.Language.GetCommonItem("accept");
            BtCancel.Content = ModPlusAPI.Language.GetCommonItem("cancel");
            CbSchemes.ItemsSource = schemes;
            // Preselecting the first entry lets Accept work without the user opening the list.
            CbSchemes.SelectedIndex = 0;
        }

        private void Accept_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog
            // returns this value.
            DialogResult = true;
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
