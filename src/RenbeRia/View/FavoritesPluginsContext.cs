/*
 * Backs the favorites editor. It loads all ribbon commands grouped by tab and panel, plus the
 * saved favorite panels and the hide-text flag from the RevitFavorites settings. The commands add
 * and remove panels, and add and remove entries in the selected panel. UpdateIsFavorite recomputes
 * each ribbon command's IsFavorite flag across all panels, and SearchText filters ribbon commands
 * through their IsVisible flag. Nothing is stored until Save writes both values back under the
 * keys the constructor read.
 */
namespace RenbeRia.View
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using ModPlusAPI;
    using ModPlusAPI.Mvvm;
    using ModPlusAPI.Services;
    using RenbeRia.App;
    using RenbeRia.Models;
    using RenbeRia.Models.Internal;

    /// <summary>
    /// Редактор избранных команд: команды ленты раскладываются по именованным панелям избранного
    /// </summary>
    internal class FavoritesPluginsContext : ObservableObject
    {
        /// <summary>
        /// The constructor and Save share this settings group, so the FavoriteCommands and
        /// HideTextOfSmallButtons keys are read and written in the same place.
        /// </summary>
        private readonly UserSettingsService _userSettings = new UserSettingsService("RevitFavorites");
        private FavoritePanel _selectedPanel;
        private string _searchText;

        public FavoritesPluginsContext()
        {
            RibbonTabs = RibbonBuilder.GetAllRibbonCommands().ToList();
            // The saved list is copied into an observable collection so that adding or removing
            // panels updates the bound view.
            FavoriteCommands = new ObservableCollection<FavoritePanel>(
                _userSettings.Get<List<FavoritePanel>>("FavoriteCommands"));
            HideTextOfSmallButtons = _userSettings.Get<bool>("HideTextOfSmallButtons");
            // Selection starts on the first panel, or on null when there are none. A null panel
            // disables every command whose check needs a selected panel.
            SelectedPanel = FavoriteCommands.FirstOrDefault();
            // Marks the ribbon commands that already appear in any saved panel.
            UpdateIsFavorite();
        }

        /// <summary>
        /// Вкладки ленты с их командами
        /// </summary>
        public List<RibbonTab> RibbonTabs { get; }

        /// <summary>
        /// Панели избранного
        /// </summary>
        public ObservableCollection<FavoritePanel> FavoriteCommands { get; }

        /// <summary>
        /// Выбранная панель избранного
        /// </summary>
        public FavoritePanel SelectedPanel
        {
            get => _selectedPanel;
            set
            {
                _selectedPanel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Скрывать текст маленьких кнопок
        /// </summary>
        public bool HideTextOfSmallButtons { get; set; }

        /// <summary>
        /// Поиск команд по названию
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                // SearchText itself raises no change notification; the view sees only each
                // command's IsVisible. An empty or null value shows every command. Otherwise a
                // command stays visible when RibbonBuilder.ContainsIgnoreCase accepts its Text and
                // the value.
                foreach (var command in AllCommands())
                    command.IsVisible = string.IsNullOrEmpty(value) || RibbonBuilder.ContainsIgnoreCase(command.Text, value);
            }
        }

        /// <summary>
        /// Добавить панель избранного
        /// </summary>
        public ICommand AddPanelCommand => new RelayCommand(() =>
        {
            // Every new panel gets the same localized default name, and the code does not prevent
            // duplicate names.
            var panel = new FavoritePanel { Name = Language.GetItem("CUI", "favorites") };
            FavoriteCommands.Add(panel);
            SelectedPanel = panel;
        });

        /// <summary>
        /// Удалить выбранную панель избранного
        /// </summary>
        public ICommand RemovePanelCommand => new RelayCommand(
            () =>
            {
                // After removal, the selection moves to the first remaining panel. IsFavorite is
                // then recomputed, because the removed panel may have been the only one marking
                // some ribbon commands.
                FavoriteCommands.Remove(SelectedPanel);
                SelectedPanel = FavoriteCommands.FirstOrDefault();
                UpdateIsFavorite();
            },
            _ => SelectedPanel != null);

        /// <summary>
        /// Добавить команду в выбранную панель избранного
        /// </summary>
        public ICommand AddCommand => new RelayCommand<RibbonCommand>(
            command =>
            {
                // The can-execute check rejects a command that command.SameId already matches in
                // the selected panel. So one panel holds no duplicates, but the same command may
                // still sit in several panels.
                SelectedPanel.Commands.Add(new FavoriteCommand(command));
                // Setting the flag directly is enough here, because adding can only make a command
                // a favorite; removal needs the full recount.
                command.IsFavorite = true;
            },
            command => command != null && SelectedPanel != null && !SelectedPanel.Commands.Any(command.SameId));

        /// <summary>
        /// Удалить команду из выбранной панели избранного
        /// </summary>
        public ICommand RemoveCommand => new RelayCommand<FavoriteCommand>(
            command =>
            {
                SelectedPanel.Commands.Remove(command);
                // A full recount is needed because the removed command may still sit in another
                // panel. IsFavorite is cleared only when no panel still matches it.
                UpdateIsFavorite();
            },
            command => command != null && SelectedPanel != null);

        /// <summary>
        /// Сохранить избранное туда, откуда его читает построение ленты
        /// </summary>
        public void Save()
        {
            // Stores a plain List copy of the panels, the same type the constructor reads back
            // under this key.
            _userSettings.Set(FavoriteCommands.ToList(), "FavoriteCommands");
            _userSettings.Set(HideTextOfSmallButtons, "HideTextOfSmallButtons");
        }

        /// <summary>
        /// Flattens tabs, then panels, then commands, in ribbon order. Both the search filter and
        /// the favorite recount walk this sequence.
        /// </summary>
        private IEnumerable<RibbonCommand> AllCommands() => RibbonTabs.SelectMany(t => t.Panels).SelectMany(p => p.Commands);

        private void UpdateIsFavorite()
        {
            // For each ribbon command, scans every entry of every panel with SameId, so the cost
            // grows with ribbon commands times favorite entries.
            foreach (var command in AllCommands())
                command.IsFavorite = FavoriteCommands.Any(p => p.Commands.Any(command.SameId));
        }
    }
}
