// Замена ModPlusAPI (платформа ModPlus): базовые классы MVVM.
namespace ModPlusAPI.Mvvm
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;

    /// <summary>Объект, сообщающий об изменении свойств</summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Команда без параметра</summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Predicate<object> canExecute = null)
            : base(_ => execute(), canExecute)
        {
        }
    }

    /// <summary>Команда с параметром</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter is T t ? t : default);

        public void Execute(object parameter) => _execute(parameter is T t ? t : default);
    }
}
