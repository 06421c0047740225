// Stand-in for the CredentialManagement package (Windows Credential Manager), which no registry serves:
// only what Code.Credentials calls. Keeps each credential in a file of its own in the user's profile.
using System;
using System.IO;

namespace CredentialManagement
{
    public class Credential
    {
        private static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialStore");

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        private string file { get { return Path.Combine(Store, Uri.EscapeDataString(Target)); } }

        public bool Exists() { return File.Exists(file); }

        public bool Load()
        {
            if (!Exists()) return false;
            string[] stored = File.ReadAllLines(file);
            Username = stored[0];
            Password = stored[1];
            return true;
        }

        public bool Save()
        {
            Directory.CreateDirectory(Store);
            File.WriteAllLines(file, new[] { Username, Password });
            return true;
        }

        public bool Delete()
        {
            File.Delete(file);
            return true;
        }
    }
}
