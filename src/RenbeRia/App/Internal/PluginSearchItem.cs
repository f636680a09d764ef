using RenbeRia.Models;

namespace RenbeRia.App.Internal
{
    /// <summary>
    /// Item for quick plugin/panel search.
    /// </summary>
    public class PluginSearchItem
    {
        /// <param name="command">Original model command.</param>
        /// <param name="panelName">Ribbon panel name.</param>
        /// <param name="description">Command description/tooltip.</param>
        /// <param name="isAvailable">Indicates whether the command can be executed via Revit handler.</param>
        /// <param name="isPanelHidden">Indicates whether the ribbon panel is currently hidden.</param>
        public PluginSearchItem(
            RibbonCommand command,
            string panelName,
            string description,
            bool isAvailable,
            bool isPanelHidden)
        {
            Command = command;
            // PluginName is the command Id, not the display text; HighlightButton matches it
            // against ribbon item ids.
            PluginName = command.Id;
            // Commands with null or empty text fall back to their Id, so the popup never shows an
            // empty title.
            Text = string.IsNullOrEmpty(command.Text) ? command.Id : command.Text;
            PanelName = panelName;
            Description = description;
            IsAvailable = isAvailable;
            IsPanelHidden = isPanelHidden;
            // Only items on a hidden panel can be highlighted; a visible panel needs no temporary
            // reveal, so the two flags always start equal.
            CanHighlight = isPanelHidden;
        }

        /// <summary>
        /// Original model command.
        /// </summary>
        public RibbonCommand Command { get; }

        /// <summary>
        /// Full plugin name used for highlight and sorting.
        /// </summary>
        public string PluginName { get; }

        /// <summary>
        /// Plugin text/title for popup display.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Panel name for popup display.
        /// </summary>
        public string PanelName { get; }

        /// <summary>
        /// Plugin description for popup display.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Indicates whether the plugin can be launched through the Revit command handler.
        /// </summary>
        public bool IsAvailable { get; }

        /// <summary>
        /// Indicates whether the ribbon panel is currently hidden.
        /// </summary>
        public bool IsPanelHidden { get; }

        /// <summary>
        /// Indicates whether the hidden ribbon panel can be highlighted after search popup closes.
        /// </summary>
        public bool CanHighlight { get; }
    }
}
