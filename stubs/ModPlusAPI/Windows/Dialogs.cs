// Замена ModPlusAPI (платформа ModPlus): окна сообщений и ошибок (диалоги WPF).
namespace ModPlusAPI.Windows
{
    using System;
    using System.Windows;

    public enum MessageBoxIcon
    {
        None,
        Information,
        Question,
        Warning,
        Alert,
        Close,
    }

    public static class MessageBox
    {
        public static void Show(string message, MessageBoxIcon icon) => Show(message, "ModPlus", icon);

        public static void Show(string message, string title = "ModPlus", MessageBoxIcon icon = MessageBoxIcon.None)
        {
            System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, ToImage(icon));
        }

        private static MessageBoxImage ToImage(MessageBoxIcon icon)
        {
            return icon switch
            {
                MessageBoxIcon.Information => MessageBoxImage.Information,
                MessageBoxIcon.Question => MessageBoxImage.Question,
                MessageBoxIcon.Warning => MessageBoxImage.Warning,
                MessageBoxIcon.Alert or MessageBoxIcon.Close => MessageBoxImage.Error,
                _ => MessageBoxImage.None,
            };
        }
    }

    public static class ExceptionBox
    {
        public static void Show(Exception exception) =>
            System.Windows.MessageBox.Show(exception.ToString(), "ModPlus", MessageBoxButton.OK, MessageBoxImage.Error);

        public static void ShowInExceptionBox(Exception exception) => Show(exception);
    }
}
