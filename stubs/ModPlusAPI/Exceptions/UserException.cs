// Замена ModPlusAPI (платформа ModPlus): ошибка, понятная пользователю (показывается без подробностей).
namespace ModPlusAPI.Exceptions
{
    using System;

    public class UserException : Exception
    {
        public UserException(string message, bool isAlert)
            : base(message)
        {
            IsAlert = isAlert;
        }

        /// <summary>Показывать как предупреждение</summary>
        public bool IsAlert { get; }
    }
}
