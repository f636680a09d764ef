/*
 * Code-behind of the favorites window. It fills localized texts after InitializeComponent and
 * saves the FavoritesPluginsContext whenever the window closes, whether through the accept button
 * or any other way.
 */
namespace RenbeRia.View
{
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Окно редактора избранных команд
    /// </summary>
    internal partial class FavoritesPluginsWindow
    {
        public FavoritesPluginsWindow()
        {
            // The named controls used below exist only after InitializeComponent, so the texts
            // must be set after it.
            InitializeComponent();
            Title = ModPlusAPI.Language.GetItem("RevitDlls", "h82");
            ChkHideText.Content = ModPlusAPI.Language.GetItem("RevitDlls", "h81");
            BtClose.Content = ModPlusAPI.Language.GetCommonItem("accept");
        }

        /// <inheritdoc />
        protected override void OnClosing(CancelEventArgs e)
        {
            (DataContext as FavoritesPluginsContext)?.Save();
            // Save has already run by now, even if a Closing handler cancels the close.
            base.OnClosing(e);
        }

        private void BtClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
