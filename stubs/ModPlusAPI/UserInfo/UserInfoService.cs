// Заглушка ModPlusAPI (платформа ModPlus): вход пользователя, сведения о нем и обратная связь - это
// серверы ModPlus, поэтому здесь простая замена без сети: пользователь не вошел, отзыв не отправляется.
namespace ModPlusAPI.UserInfo
{
    using ModPlusAPI.Enums;
    using ModPlusAPI.Windows;

    public static class UserInfoService
    {
        /// <summary>Сведения о пользователе: без сервера ModPlus пользователь не вошел</summary>
        public static void ShowUserInfo(SupportedProduct product) =>
            MessageBox.Show("Пользователь не вошел: сведения о пользователе дает сервер ModPlus.", MessageBoxIcon.Information);

        /// <summary>Обратная связь: без сервера ModPlus отзыв не отправляется</summary>
        public static void ShowFeedback(SupportedProduct product) =>
            MessageBox.Show("Отзыв не отправлен: обратную связь принимает сервер ModPlus.", MessageBoxIcon.Information);
    }
}

namespace ModPlusAPI
{
    /// <summary>Статистика платформы ModPlus (сервер; в заглушке ничего не отправляется)</summary>
    public static class Statistic
    {
        /// <summary>Отправить ошибку на сервер ModPlus: без сервера ничего не отправляется</summary>
        public static void SendException(System.Exception exception)
        {
        }
    }
}
