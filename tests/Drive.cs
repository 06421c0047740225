using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DorlaDex.Tests
{
    // Starts the stand-in server as the README does, with a fresh user profile.
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Filled from the output reader's thread, hence the lock on every access; the end of the
        /// stream adds an empty line.
        /// </summary>
        public static readonly List<string> Console = new List<string>();
        private readonly Process _server;

        public StandIn()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false; // Mono's WCF client stalls on a WinForms context that no loop pumps
            // On Mono this moves ApplicationData, which also holds the credential store, to a new
            // empty folder. The server child inherits the setting, and whatever is saved there
            // lasts for all tests of the collection.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            // The relative path assumes the working directory is four levels below the folder
            // holding stubs. Redirecting output requires UseShellExecute to be false.
            _server = Process.Start(new ProcessStartInfo("mono", "../../../../stubs/Server/bin/Debug/net48/StandIn.exe") { UseShellExecute = false, RedirectStandardOutput = true });
            _server.OutputDataReceived += (s, e) => { lock (Console) Console.Add(e.Data ?? ""); };
            _server.BeginOutputReadLine();
            Drive.Until(() => Printed("Stand-in ready") != null);
        }

        public static string Printed(string start)
        {
            lock (Console) return Console.LastOrDefault(l => l.StartsWith(start));
        }

        public void Dispose() { _server.Kill(); }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    // Drives FMain as a user would: through its controls, menus and timers.
    public static class Drive
    {
        public static readonly List<string> Dialogs = new List<string>();

        public static FMain Start(bool withServer = true)
        {
            Dialogs.Clear();
            // A WinForms timer also ticks inside a dialog's modal loop, so this one closes message
            // boxes that FMain opens during a click and lets that click return.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            closer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { Dialogs.Add(dialog.Text); dialog.Close(); }
            };
            FMain form = new FMain();
            form.Show();
            // Skipped when the saved server list, possibly left by an earlier test, already holds
            // an entry.
            if (withServer && form.Get<ComboBox>("cboServer").Items.Count == 0)
            {
                form.Press("btnSettings");
                form.Write("txtAddServer", "localhost:8732");
                form.Press("cmdAddServer");
            }
            return form;
        }

        /// <summary>
        /// A misspelled field name gives a null FieldInfo and so a NullReferenceException.
        /// </summary>
        public static T Get<T>(this FMain form, string name) { return (T)typeof(FMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        public static string Read(this FMain form, string control) { return form.Get<Control>(control).Text; }

        public static void Write(this FMain form, string control, string text) { form.Get<Control>(control).Text = text; }

        public static void Press(this FMain form, string button) { form.Get<Button>(button).PerformClick(); }

        /// <summary>
        /// Calling the protected OnTick raises Tick at once, without waiting for the interval. A
        /// disabled timer fails the test first.
        /// </summary>
        public static void Tick(this FMain form, string name)
        {
            System.Windows.Forms.Timer timer = form.Get<System.Windows.Forms.Timer>(name);
            Assert.True(timer.Enabled);
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });
        }

        public static void Exit(this FMain form)
        {
            form.Get<ToolStripMenuItem>("mnuExit").PerformClick();
            Application.DoEvents(); // takes the quit message that Application.Exit posts
        }

        public static string[] Apps(this FMain form) { return form.Get<ListView>("lvwWorkspace").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(); }

        /// <summary>
        /// Counts the listed apps straight after the click, without waiting.
        /// </summary>
        public static int LogIn(this FMain form, string user, string password)
        {
            form.Press("btnLogon");
            form.Write("txtUser", user);
            form.Write("txtPassword", password);
            form.Press("cmdLogin");
            return form.Apps().Length;
        }

        public static string Pin(string user)
        {
            Until(() => (StandIn.Printed("SMS to ") ?? "").Contains("(" + user + ")"));
            return StandIn.Printed("SMS to ").Split(' ').Last();
        }

        public static void Until(Func<bool> done)
        {
            // Polls for about ten seconds, pumping messages each round, then asserts once more so
            // a condition met after the last poll still passes.
            for (int i = 0; i < 100 && !done(); i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(done());
        }
    }
}
