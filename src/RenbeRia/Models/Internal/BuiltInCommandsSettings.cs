/*
 * Stores which built-in commands are switched off and where they are placed, and builds a
 * checkable list of every command for display. FillDisplayCommands creates one item per enum value
 * and subscribes to its IsChecked, so each tick or untick rewrites OffCommands through
 * SaveCheckedCommands. Use then answers for each command from OffCommands. DisplayCommands is
 * excluded from XML, so only OffCommands, IsOn and CommandPosition are stored.
 */
namespace RenbeRia.Models.Internal
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml.Serialization;
    using RenbeRia.Enums;
    using RenbeRia.Services.Internal;
    using ModPlusAPI.Mvvm;

    /// <summary>Настройки для отображения сттандартных команд Revit</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class BuiltInCommandsSettings : ObservableObject
    {
        /// <summary>
        /// These defaults apply when nothing was loaded: commands on, placed at the end.
        /// </summary>
        private bool _isOn = true;
        private BuiltInCommandPosition _commandPosition = BuiltInCommandPosition.End;

        /// <summary>Состояние - включено</summary>
        public bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                    return;
                _isOn = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Координаты закрепления на кузоовом окне Revit</summary>
        public BuiltInCommandPosition CommandPosition
        {
            get => _commandPosition;
            set
            {
                if (_commandPosition == value)
                    return;
                _commandPosition = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Выключенные команды</summary>
        public List<BuiltInCommand> OffCommands { get; set; } = new();

        /// <summary>Объекты для отображения</summary>
        [XmlIgnore]
        public ObservableCollection<BuiltInCommandModel> DisplayCommands { get; } = new();
        
        /// <summary>Заполняет отображаемые объекты</summary>
        public void FillDisplayCommands(bool isDarkTheme)
        {
            // Old items are removed so repeated calls do not duplicate the list. Numbering
            // restarts at 1 in enum order, so the third enum value is shown as "3. " followed by
            // its name.
            DisplayCommands.Clear();
            int i = 1;
            foreach (var commandValue in System.Enum.GetValues(typeof(BuiltInCommand)).OfType<BuiltInCommand>())
            {
                var item = new BuiltInCommandModel(
                    commandValue,
                    $"{i}. {BuiltInCommandsService.GetDisplayName(commandValue)}",
                    BuiltInCommandsService.GetDisplayDescription(commandValue),
                    BuiltInCommandsService.GetLargeIcon(commandValue, isDarkTheme))
                {
                    IsChecked = !OffCommands.Contains(commandValue)
                };
                // The handler is attached after IsChecked is set, so setting the initial state
                // does not trigger a save.
                item.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(BuiltInCommandModel.IsChecked))
                        SaveCheckedCommands();
                };
                DisplayCommands.Add(item);
                i++;
            }
        }

        /// <summary>Сохраняет выключенные команды</summary>
        public void SaveCheckedCommands()
        {
            // OffCommands is rebuilt from DisplayCommands alone, so this must run after
            // FillDisplayCommands. With an empty display list it clears OffCommands and every
            // command counts as on.
            OffCommands.Clear();
            foreach (var builtInCommand in DisplayCommands.Where(c => !c.IsChecked))
            {
                OffCommands.Add(builtInCommand.BuiltInCommand);
            }
        }

        /// <summary>Разрешено использование</summary>
        /// <param name="builtInCommand"></param>
        /// <returns></returns>
        public bool Use(BuiltInCommand builtInCommand) => !OffCommands.Contains(builtInCommand);
    }
}
