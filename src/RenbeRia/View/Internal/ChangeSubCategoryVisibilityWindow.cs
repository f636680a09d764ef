/*
 * Shows the given subcategories in a list box of a ModPlus-styled dialog with localized title and
 * button texts; pressing Accept closes the dialog with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using ModPlusStyle.Controls;
using RenbeRia.Models.Internal;

namespace RenbeRia.View.Internal
{
    /// <summary>
    /// Скрытие подкатегорий на активном виде: отмеченные подкатегории скрыты
    /// </summary>
    internal partial class ChangeSubCategoryVisibilityWindow : ModPlusWindow
    {
        public ChangeSubCategoryVisibilityWindow(List<SubCategory> subCategories)
        {
            InitializeComponent();
            Title = ModPlusAPI.Language.GetItem("RevitDlls", "h151");
            BtAccept.Content = ModPlusAPI.Language.GetCommonItem("accept");
            BtCancel.Content = ModPlusAPI.Language.GetCommonItem("cancel");
            // The list box is given the caller's own list, not a copy, so each row is bound to the
            // same SubCategory objects the caller holds.
            LbSubCategories.ItemsSource = subCategories;
        }

        private void BtAccept_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
