/*
 * Declares a read-write login, a password and a flag for saving the password.
 */
namespace GalvoBex.AppSettings
{
    public interface ISettings
    {
        string Login { get; set; }
        string Password { get; set; }
        bool SavePassword { get; set; }
    }
}
