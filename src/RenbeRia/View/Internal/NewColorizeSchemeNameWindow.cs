/*
 * Asks for the name of a new colour scheme in a dialog owned by the given window, checking on each
 * text change whether the typed name may be accepted; Accept then closes the dialog with a true
 * result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ModPlusStyle.Controls;

namespace RenbeRia.View.Internal
{
    /// <summary>
    /// Имя новой цветовой схемы
    /// </summary>
    internal partial class NewColorizeSchemeNameWindow : ModPlusWindow
    {
        private readonly List<string> _existingNames;

        public NewColorizeSchemeNameWindow(ModPlusWindow owner, List<string> existingNames)
        {
            InitializeComponent();
            Owner = owner;
            // Only a reference is kept, so the names checked are whatever the caller's list holds
            // when the text changes.
            _existingNames = existingNames;
            Title = ModPlusAPI.Language.GetItem("RevitDlls", "c10");
            BtAccept.Content = ModPlusAPI.Language.GetCommonItem("accept");
            TbName.Focus();
        }

        private void TbName_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var name = TbName.Text.Trim();
            // The check is exact and case-sensitive after trimming: with "Scheme" already present,
            // " Scheme " disables Accept, while "scheme" enables it.
            BtAccept.IsEnabled = name.Length > 0 && !_existingNames.Contains(name);
        }

        private void BtAccept_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
