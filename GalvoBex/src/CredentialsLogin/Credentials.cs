/*
 * Holds a login name and password, both starting empty, and a save-login flag; TryLogin returns
 * true whatever the fields hold.
 */
using System.Reflection;

namespace CredentialsLogin
{
	[Obfuscation]
	public class Credentials
    {
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public bool SaveLogin { get; set; }

        public bool TryLogin()
        {
            return true;
        }
	}
}
