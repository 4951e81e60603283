namespace GalvoBex.AppSettings
{
    /// <summary>
    /// The saved login settings, kept through SettingsService under the app's shared name.
    /// </summary>
    public class Settings : ISettings
    {
        private readonly ISettingsService service = new SettingsService("GalvoBex");

        public string Login { get => service.GetValueOrDefault(nameof(Login), string.Empty); set => service.AddOrUpdateValue(nameof(Login), value); }
        public string Password { get => service.GetValueOrDefault(nameof(Password), string.Empty); set => service.AddOrUpdateValue(nameof(Password), value); }
        public bool SavePassword { get => service.GetValueOrDefault(nameof(SavePassword), false); set => service.AddOrUpdateValue(nameof(SavePassword), value); }
    }
}
