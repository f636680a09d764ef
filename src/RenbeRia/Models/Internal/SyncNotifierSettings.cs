using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using ModPlusAPI.Mvvm;

namespace RenbeRia.Models.Internal
{
    /// <summary>
    /// Настройки напоминания о синхронизации с файлом хранилища
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class SyncNotifierSettings : ObservableObject
    {
        /// <summary>
        /// Backing fields are hidden from the debugger so that only the public properties show
        /// while inspecting an instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _notify;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _vividColors;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _useGreenNotifier;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _useOrangeNotifier;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _useRedNotifier;

        /// <summary>
        /// Значение установлено на основании данных с сервера организации
        /// </summary>
        [XmlIgnore]
        public bool IsSetByOrganizationSettings { get; set; }

        /// <summary>
        /// Необходимость оповещения
        /// </summary>
        public bool Notify
        {
            get => _notify;
            set
            {
                // Every setter here returns early on an unchanged value, so PropertyChanged fires
                // only on a real change. Each interval is an independent int in minutes, and no
                // order between them is kept here.
                if (_notify == value) return;
                _notify = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Яркие цвета уведомлений
        /// </summary>
        public bool VividColors
        {
            get => _vividColors;
            set
            {
                if (_vividColors == value) return;
                _vividColors = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Использовать оповещение "менее 10 минут"
        /// </summary>
        public bool UseGreenNotifier
        {
            get => _useGreenNotifier;
            set
            {
                if (_useGreenNotifier == value) return;
                _useGreenNotifier = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Интервал в минутах для необходимости оповещения "менее 10 минут"
        /// </summary>
        public int GreenNotifierInterval
        {
            // The value defaults to 15 through the field initializer at the end of the class.
            get => _greenNotifierInterval;
            set
            {
                if (_greenNotifierInterval == value) return;
                _greenNotifierInterval = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Использовать оповещение "Более 30 минут"
        /// </summary>
        public bool UseOrangeNotifier
        {
            get => _useOrangeNotifier;
            set
            {
                if (_useOrangeNotifier == value) return;
                _useOrangeNotifier = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Интервал в минутах для необходимости оповещения "Более 30 минут"
        /// </summary>
        public int OrangeNotifierInterval
        {
            get => _orangeNotifierInterval;
            set
            {
                if (_orangeNotifierInterval == value) return;
                _orangeNotifierInterval = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Использовать оповещение "Более часа"
        /// </summary>
        public bool UseRedNotifier
        {
            get => _useRedNotifier;
            set
            {
                if (_useRedNotifier == value) return;
                _useRedNotifier = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Интервал в минутах для необходимости оповещения "Более часа"
        /// </summary>
        public int RedNotifierInterval
        {
            get => _redNotifierInterval;
            set
            {
                if (_redNotifierInterval == value) return;
                _redNotifierInterval = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// XmlSerializer sets only the elements present in the input. An interval missing from
        /// stored settings therefore keeps these values: 15, 30 and 60 minutes.
        /// </summary>
        private int _greenNotifierInterval = 15;
        private int _orangeNotifierInterval = 30;
        private int _redNotifierInterval = 60;
    }
}
