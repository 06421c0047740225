/*
 * Wraps the Windows Credential Store entry for one RD server, kept under the target "DorlaDex:"
 * plus the host name. The constructor loads any stored entry at once, the properties read empty
 * strings when nothing is stored, and changes reach the store only through Save.
 */
using CredentialManagement;

namespace DorlaDex.Code
{
    /// <summary>The credentials stored for one RD server in the Windows Credential Store.</summary>
    public class Credentials
    {
        private readonly Credential _credential;

        public Credentials(string hostName)
        {
            _credential = new Credential { Target = "DorlaDex:" + hostName };
            _credential.Load();
        }

        public string UserName { get { return _credential.Username ?? string.Empty; } set { _credential.Username = value; } }
        public string Password { get { return _credential.Password ?? string.Empty; } set { _credential.Password = value; } }

        public void Save() { _credential.Save(); }

        public void Delete()
        {
            if (_credential.Exists()) _credential.Delete();
        }
    }
}
