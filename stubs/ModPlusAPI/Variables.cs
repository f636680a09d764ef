// Замена ModPlusAPI (платформа ModPlus): общие переменные платформы, хранятся в файле конфигурации пользователя.
namespace ModPlusAPI
{
    public static class Variables
    {
        /// <summary>Имя темы оформления плагинов</summary>
        public static string PluginStyle
        {
            get
            {
                var value = UserConfigFile.GetValue("Settings", nameof(PluginStyle));
                return string.IsNullOrEmpty(value) ? "LightBlue" : value;
            }
            set => UserConfigFile.SetValue("Settings", nameof(PluginStyle), value, true);
        }
    }
}
