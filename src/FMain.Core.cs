/*
 * Holds the main form's logic: start-up, logon to RD Web feeds, saved settings and servers, PC
 * information, and the forgotten-password and unlock wizards. The constructor restores settings
 * and servers from JSON files in the user's roaming application-data folder while _inSetupSequence
 * keeps them from being written back. It then starts two background ping loops and only afterwards
 * tries an automatic logon with credentials from the Windows Credential Store. A logon reads each
 * feed with the typed user, the password and _domain, lists the feed's apps and registers the
 * workspace in the Windows remote-desktop shell.
 */
using DorlaDex.Code;
using DorlaDex.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace DorlaDex
{
    public partial class FMain
    {
        public delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);
        /// <summary>
        /// toggleResetControls(PwdWizardStep.UserName) is what returns this wizard to its first
        /// step after success, cancel or time-out.
        /// </summary>
        enum PwdWizardStep { UserName, PinCode, NewPwd }
        enum UnlockWizardStep { UserName, PinCode }

        /// <summary>
        /// Shape of settings.json as Json.NET reads and writes it; the field initialisers are the
        /// defaults for a missing file, and for members missing from a file, because Json.NET only
        /// overwrites members found in the JSON.
        /// </summary>
        private class UserSettings
        {
            public bool KeepSignedIn, MultiMon, PrepareForLfB, SleepTimeOut, RememberMe;
            /// <summary>
            /// Must stay within numHours' range of 1 to 72, because getUserSettings assigns it
            /// straight to numHours.Value, which throws on values outside that range.
            /// </summary>
            public decimal Hours = 8;
            public string ExternalRDP = "";
        }

        private const string CMD_CANCEL_CAPTION = "Cancel";
        private const string CMD_RESTART_CAPTION = "Start over";
        private const string NOT_INSTALLED = "Not installed";
        /// <summary>
        /// Flags for SetThreadExecutionState: ES_CONTINUOUS alone clears an earlier request, and
        /// together with ES_SYSTEM_REQUIRED it keeps the system from sleeping until that request is
        /// cleared.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;
        /// <summary>
        /// Edit-control message that sets the grey cue text shown in an empty TextBox.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Guards the kernel32 calls, so they are made only when the platform is Win32NT.
        /// </summary>
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// Per-user roaming folder for settings.json and servers.json; dataFile creates it when
        /// needed.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorlaDex");
        /// <summary>
        /// AppSettings returns null for a key missing from the configuration file.
        /// </summary>
        private string BACKGROUND_URL = ConfigurationManager.AppSettings["BACKGROUND_URL"];
        private readonly string STATUS_URL = ConfigurationManager.AppSettings["STATUS_URL"];

        /// <summary>
        /// _inSetupSequence is set while the constructor restores controls, so the change handlers
        /// that fire during that restore do not write settings.json back with half-restored values.
        /// </summary>
        private bool _inSetupSequence, _hidden;
        private Server _server;
        private List<Server> _servers = new List<Server>();
        private string _domain, _tmpPin, _tempPwd;
        /// <summary>
        /// Maps each feed URL to the workspace id registered for it by addWorkspace; a feed added
        /// again overwrites its entry.
        /// </summary>
        private readonly Dictionary<string, string> _currentWorkspaces = new Dictionary<string, string>();
        private int _resetPolls, _startOverCounter, _logoutCounter, _logoutTarget;
        private DateTime _clientStarted, _logOSInfoTime;
        private PingWorker _pingGateWay, _pingRemote;
        private Thread _gatewayPingThread, _remotePingThread;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// Imported under another name so the managed GetTickCount64 below can choose between it
        /// and a fallback.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount64")]
        private static extern ulong kernelTickCount64();

        public FMain()
        {
            // Set before InitializeComponent, which wires every change handler by reflection, so
            // that handlers fired by the restore are already blocked.
            _inSetupSequence = true;
            InitializeComponent();
            _clientStarted = DateTime.Now;
            getUserSettings();
            getUserServers();
            toggleResetControls(PwdWizardStep.UserName);
            toggleUnlockControls(UnlockWizardStep.UserName);
            btnLogon_Click(this, EventArgs.Empty);
            refreshOSInfo();
            _pingGateWay = new PingWorker(this, lblPingGateway, () => gatewayOf(activeInterface()));
            _pingRemote = new PingWorker(this, lblPingRemote, () => _server == null ? null : new Uri("http://" + _server.HostName).Host);
            // Background threads do not keep the process alive, so it can exit without RequestStop
            // being called.
            _gatewayPingThread = new Thread(_pingGateWay.DoWork) { IsBackground = true };
            _remotePingThread = new Thread(_pingRemote.DoWork) { IsBackground = true };
            _gatewayPingThread.Start();
            _remotePingThread.Start();
            tmrLogOSInfo.Enabled = true;
            checkClientVersion();
            _inSetupSequence = false;
            // Runs only after _inSetupSequence is cleared. handleCredentials returns the Remember
            // me state and, when it is off, first deletes the stored credential of every listed
            // server, so a stored login is tried only while Remember me is on.
            if (_server != null && handleCredentials()) logInWithStoredCredentials();
        }

        private void SetCueText(TextBox textBox, string cueText)
        {
            // The handle is created on first access if needed; the cue text shows only while the
            // box is empty.
            SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, cueText);
        }

        private static long GetTickCount64()
        {
            // Both branches give milliseconds. On Windows this is the system tick count; otherwise
            // the Stopwatch timestamp is divided by ticks per millisecond, e.g. a frequency of
            // 10,000,000 Hz gives a divisor of 10,000.
            return OnWindows ? (long)kernelTickCount64() : Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        private void restoreSleep()
        {
            // ES_CONTINUOUS alone drops any keep-awake request that this thread made earlier.
            if (OnWindows) SetThreadExecutionState(ES_CONTINUOUS);
        }

        private void chkSleepTimeOut_CheckedChanged(object sender, EventArgs e)
        {
            // While checked, the system is kept from sleeping; unchecking clears the request. The
            // state belongs to the calling thread, here the UI thread.
            if (OnWindows) SetThreadExecutionState(chkSleepTimeOut.Checked ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);
            putUserSettings();
        }

        private void chkRememberMe_CheckedChanged(object sender, EventArgs e)
        {
            // Turning Remember me off deletes the stored credentials of all listed servers at
            // once.
            handleCredentials();
            putUserSettings();
        }

        private void txtExternalRDP_TextChanged(object sender, EventArgs e)
        {
            putUserSettings();
        }

        private bool handleCredentials()
        {
            // Servers with nothing stored are passed over by the Exists check inside
            // Credentials.Delete.
            if (!chkRememberMe.Checked)
                foreach (Server server in _servers) new Code.Credentials(server.HostName).Delete();
            return chkRememberMe.Checked;
        }

        private void toggleLogonButtons(bool loggedIn)
        {
            // While logged in, the logon inputs are locked and only Log out is enabled; when
            // logged out it is the other way round.
            cmdLogin.Enabled = txtUser.Enabled = txtPassword.Enabled = cboServer.Enabled = !loggedIn;
            cmdLogOut.Enabled = loggedIn;
        }

        private void cmdLogin_Click(object sender, EventArgs e)
        {
            // The user name must contain a non-blank character, but the password is checked
            // untrimmed, so one made of spaces passes.
            if (_server == null || String.IsNullOrEmpty(txtUser.Text.Trim()) || String.IsNullOrEmpty(txtPassword.Text))
            {
                MessageBox.Show("Choose a server and enter your login name and password.", "Log in", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Cleared before the server feed is read, so a failed login leaves the list empty.
            lvwWorkspace.Clear();
            try
            {
                // A failure on the server's own feed stops the login, unlike the external feed
                // below, whose error only becomes a list line.
                addWorkspace("http://" + _server.HostName + "/RDWeb/Feed/webfeed.aspx");
            }
            catch (Exception exLogin)
            {
                MessageBox.Show("Could not log you in to " + _server.HostName + ":\n" + exLogin.Message, "Log in", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!String.IsNullOrEmpty(txtExternalRDP.Text.Trim()))
            {
                try { addWorkspace(txtExternalRDP.Text.Trim()); }
                catch (Exception exExternal) { lvwWorkspace.Items.Add(txtExternalRDP.Text.Trim() + ": " + exExternal.Message); }
            }
            lblLoggedIntoHeader.Text = "Logged in as " + _domain + "\\" + txtUser.Text.Trim() + " on " + _server.HostName;
            toggleLogonButtons(true);
            // Credentials are saved only after the main feed has succeeded and only with Remember
            // me on; the password is stored untrimmed, exactly as typed.
            if (handleCredentials())
                new Code.Credentials(_server.HostName) { UserName = txtUser.Text.Trim(), Password = txtPassword.Text }.Save();
            chkKeepSignedIn_CheckedChanged(sender, e);
        }

        // Lists the remote apps of an RD Web feed and registers the workspace in the Windows remote-desktop shell.
        private void addWorkspace(string feedUrl)
        {
            HttpWebRequest feedRequest = (HttpWebRequest)WebRequest.Create(feedUrl);
            // The feed request authenticates with the typed user and password in _domain; the 5000
            // ms timeout bounds the wait for the response.
            feedRequest.Credentials = new NetworkCredential(txtUser.Text.Trim(), txtPassword.Text, _domain);
            feedRequest.Timeout = 5000;
            // Every Resource element at any depth adds its Title attribute as a list line; the
            // whole feed is parsed before any line is added.
            using (WebResponse feed = feedRequest.GetResponse())
                foreach (XElement resource in XDocument.Load(feed.GetResponseStream()).Descendants("Resource"))
                    lvwWorkspace.Items.Add((string)resource.Attribute("Title"));

            // The feed's host serves as both workspace id and display name, so two feeds on the
            // same host share one id.
            string workspaceId = new Uri(feedUrl).Host;
            try
            {
                // Late-bound COM. The ProgID is resolved with throwOnError set, so a missing shell
                // throws into the catch below, and MsRdpWorkspace2 is the object whose
                // StartWorkspace registers the feed.
                dynamic ws = ((dynamic)Activator.CreateInstance(Type.GetTypeFromProgID("MsRdpWebAccess.MsRdpClientShell", true))).MsRdpWorkspace2;
                ws.StartWorkspace(workspaceId, workspaceId, feedUrl, _domain + "\\" + txtUser.Text.Trim(), txtPassword.Text, "", 0, 0);
                // Recorded only after StartWorkspace returns without throwing.
                _currentWorkspaces[feedUrl] = workspaceId;
            }
            catch (Exception) { } // No remote-desktop shell (under Mono GetTypeFromProgID throws NotImplementedException): nothing registered.
        }

        private void logInWithStoredCredentials()
        {
            Code.Credentials rdCredentials = new Code.Credentials(_server.HostName);
            // A login is attempted only when a non-blank user name is stored. The null sender and
            // arguments passed to cmdLogin_Click are handed on to chkKeepSignedIn_CheckedChanged.
            if (!String.IsNullOrEmpty(rdCredentials.UserName.Trim()))
            {
                txtUser.Text = rdCredentials.UserName;
                txtPassword.Text = rdCredentials.Password;
                cmdLogin_Click(null, null);
            }
        }

        private static string dataFile(string name)
        {
            // Called on every access (it does nothing when the folder exists), so reads and writes
            // never meet a missing folder.
            Directory.CreateDirectory(DataFolder);
            return Path.Combine(DataFolder, name);
        }

        private void getUserSettings()
        {
            string file = dataFile("settings.json");
            // With no file, the UserSettings defaults apply. Each assignment below can fire that
            // control's change handler, which putUserSettings ignores while _inSetupSequence is
            // set.
            UserSettings settings = File.Exists(file) ? JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(file)) : new UserSettings();
            numHours.Value = settings.Hours;
            chkKeepSignedIn.Checked = settings.KeepSignedIn;
            chkMultiMon.Checked = settings.MultiMon;
            chkPrepareForLfB.Checked = settings.PrepareForLfB;
            chkSleepTimeOut.Checked = settings.SleepTimeOut;
            chkRememberMe.Checked = settings.RememberMe;
            txtExternalRDP.Text = settings.ExternalRDP;
        }

        private void putUserSettings()
        {
            if (_inSetupSequence) return; // the settings are being restored
            // Writes all settings on every change, so a single checkbox rewrites the whole file.
            File.WriteAllText(dataFile("settings.json"), JsonConvert.SerializeObject(new UserSettings
            {
                Hours = numHours.Value,
                KeepSignedIn = chkKeepSignedIn.Checked,
                MultiMon = chkMultiMon.Checked,
                PrepareForLfB = chkPrepareForLfB.Checked,
                SleepTimeOut = chkSleepTimeOut.Checked,
                RememberMe = chkRememberMe.Checked,
                ExternalRDP = txtExternalRDP.Text
            }));
        }

        private void getUserServers()
        {
            string file = dataFile("servers.json");
            _servers = File.Exists(file) ? JsonConvert.DeserializeObject<List<Server>>(File.ReadAllText(file)) : new List<Server>();
            // The selection is remembered by its text and restored by index after the reload. The
            // handler is detached meanwhile, so clearing and refilling the combo box does not fire
            // it.
            string selected = cboServer.Text;
            cboServer.SelectedIndexChanged -= cboServer_SelectedIndexChanged;
            cboServer.Items.Clear();
            lbServers.Items.Clear();
            foreach (Server server in _servers)
            {
                cboServer.Items.Add(server.HostName);
                lbServers.Items.Add(server.HostName);
            }
            // IndexOf gives -1 when the previous host is gone, which leaves nothing selected.
            cboServer.SelectedIndex = cboServer.Items.IndexOf(selected);
            cboServer.SelectedIndexChanged += cboServer_SelectedIndexChanged;
            // Runs after the handler is reattached, so falling back to the first server fires
            // cboServer_SelectedIndexChanged, while restoring the old selection above does not.
            if (cboServer.SelectedIndex == -1 && cboServer.Items.Count > 0) cboServer.SelectedIndex = 0;
        }

        private void putUserServers()
        {
            // lbServers decides what is kept: servers whose host is no longer in the list box are
            // dropped before saving. The match is by string equality, so it is exact and
            // case-sensitive.
            _servers = _servers.Where(s => lbServers.Items.Contains(s.HostName)).ToList();
            File.WriteAllText(dataFile("servers.json"), JsonConvert.SerializeObject(_servers));
        }

        /// <summary>
        /// Adds a host to _servers (it does not save it) only when the host is non-empty, not yet
        /// listed in any letter case, and the web service returns a non-empty domain for it.
        /// Otherwise it shows the first reason for refusal and returns false.
        /// </summary>
        private bool getNewServer(string hostName)
        {
            string domain = String.Empty, refusal = null;
            if (String.IsNullOrEmpty(hostName))
                refusal = "Enter the host name of the server.";
            else if (_servers.Any(s => s.HostName.Equals(hostName, StringComparison.OrdinalIgnoreCase)))
                refusal = hostName + " is already in your list.";
            else
            {
                // Only a CommunicationException becomes a refusal; other exceptions from the
                // service call reach the caller.
                try { domain = new RDClientService.RDClientServiceSoapClient().getDomain(hostName); }
                catch (CommunicationException) { refusal = "Could not reach the web service. Please try again later."; }
                if (refusal == null && String.IsNullOrEmpty(domain)) refusal = hostName + " is not a known server.";
            }
            if (refusal != null)
            {
                MessageBox.Show(refusal, "Add server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            _servers.Add(new Server { HostName = hostName, Domain = domain });
            return true;
        }

        private static NetworkInterface activeInterface()
        {
            // The first interface that is up and has at least one gateway; when several qualify,
            // the enumeration order decides.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0);
        }

        private static string gatewayOf(NetworkInterface nic)
        {
            // The interface's first IPv4 gateway, or null when nic is null or it has only IPv6
            // gateways.
            return nic?.GetIPProperties().GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }

        private static string registryValue(string keyName, string valueName)
        {
            // Registry.GetValue gives null for a missing key and, with null as the default, for a
            // missing value too; both are shown as Not installed.
            return Registry.GetValue(keyName, valueName, null)?.ToString() ?? NOT_INSTALLED;
        }

        private void refreshOSInfo()
        {
            string mstsc = Path.Combine(Environment.SystemDirectory, "mstsc.exe");
            NetworkInterface nic = activeInterface();
            lblOSName.Text = Environment.OSVersion.VersionString;
            // The file version of mstsc.exe is shown as the remote-desktop client version.
            lblRDCVersion.Text = File.Exists(mstsc) ? FileVersionInfo.GetVersionInfo(mstsc).FileVersion : NOT_INSTALLED;
            // One line per screen, e.g. two monitors give "1920 x 1080" and "1280 x 1024" on
            // separate lines.
            lblScreenRes.Text = String.Join(Environment.NewLine, Screen.AllScreens.Select(s => s.Bounds.Width + " x " + s.Bounds.Height));
            lblOfficeVersion.Text = registryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "VersionToReport");
            lblLyncVdiPlugin.Text = registryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office\15.0\Lync\VdiPlugin", "Version");
            lblNetworkType.Text = nic == null ? "Not connected" : nic.NetworkInterfaceType.ToString();
            // The first IPv4 unicast address of the active interface, or empty when there is none.
            lblLocalIp.Text = nic?.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "";
            lblGateway.Text = gatewayOf(nic) ?? "";
            lblHostName.Text = Dns.GetHostName();
            // Only a CommunicationException is shown as Unknown.
            try { lblExternalIp.Text = new RDClientService.RDClientServiceSoapClient().getClientIP(); }
            catch (CommunicationException) { lblExternalIp.Text = "Unknown"; }
            lblUpTime.Text = getUpTime();
            lblClientUpTime.Text = getClientUptime();
        }

        private void bgwServerStatus_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread; both checks finish before the result goes back as a pair of
            // flags in a fixed order.
            e.Result = new[] { isWSAlive(), isRDWebAlive() };
        }

        private void bgwServerStatus_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Index 0 is the web service and index 1 is RD Web, as built in DoWork. If DoWork
            // threw, reading e.Result rethrows that error wrapped in a TargetInvocationException.
            bool[] alive = (bool[])e.Result;
            setWSStatus(alive[0]);
            setRDWebStatus(alive[1]);
        }

        private void cmdChangePwd2_Click(object sender, EventArgs e)
        {
            // Equals is ordinal, so the two boxes must match exactly, including letter case.
            if (String.IsNullOrEmpty(txtNewPwd2.Text) || !txtNewPwd2.Text.Equals(txtConfirmPwd2.Text))
            {
                lblResetResult.Text = "The two passwords are empty or not the same." + Environment.NewLine + "Please type your new password twice.";
                return;
            }
            // Stops the five-minute countdown before the service call, so it cannot reset the
            // wizard mid-change.
            tmrStartOver.Enabled = false;
            PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
            // The service receives _tempPwd as the current password. Only the exact reply CHANGED
            // counts as success, and the raw reply is reported back together with SUCCESS or
            // FAILURE.
            string wsResult = WS.changePassword(txtResetUser.Text, _tempPwd, txtNewPwd2.Text);
            bool changed = wsResult.Equals("CHANGED");
            WS.setStatusAndResult(txtResetUser.Text, _tmpPin, wsResult, changed ? "SUCCESS" : "FAILURE");
            toggleResetControls(PwdWizardStep.UserName);
            lblResetResult.Text = changed ? "Your password is changed." + Environment.NewLine + "Log in with your new password."
                                          : "Could not change your password." + Environment.NewLine + "Please contact Quanelor Support.";
        }

        private void cmdCancelReset_Click(object sender, EventArgs e)
        {
            // Stops both wizard timers and zeroes the poll count, so a new reset starts from
            // nothing.
            tmrResetPwd.Enabled = false;
            tmrStartOver.Enabled = false;
            _resetPolls = 0;
            toggleResetControls(PwdWizardStep.UserName);
            this.Cursor = Cursors.Default;
        }

        private void tmrStartOver_Tick(object sender, EventArgs e)
        {
            _startOverCounter++;
            if (_startOverCounter >= 300) //300 * 1s = 5 minutter
            {
                // The timer stops before the wizard resets, so the time-out message is set only
                // once.
                tmrStartOver.Enabled = false;
                toggleResetControls(PwdWizardStep.UserName);
                lblResetResult.Text = "You did not create a new password within 5 minutes." + Environment.NewLine + "Please start over.";
            }
        }

        private void cmdConfirmUnlock_Click(object sender, EventArgs e)
        {
            // The wait cursor and the disabled button keep a second confirm from being sent during
            // the synchronous service call.
            this.Cursor = Cursors.WaitCursor;
            cmdConfirmUnlock.Enabled = false;
            PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
            string wsResult = WS.confirmPinCode(txtUnlockUser.Text, txtUnlockPin.Text);
            // Only CONFIRMED unlocks. INVALIDPIN clears the pin box and enables another try, and
            // any other reply shows the general error.
            if (wsResult.Equals("CONFIRMED"))
            {
                // Reports _tmpPin, not the typed pin, together with the result.
                WS.setStatusAndResult(txtUnlockUser.Text, _tmpPin, "UNLOCKED", "SUCCESS");
                toggleUnlockControls(UnlockWizardStep.UserName);
                lblUnlockResult.Text = "Your account is unlocked." + Environment.NewLine + "You can log in again.";
            }
            else
            {
                lblUnlockResult.Text = wsResult.Equals("INVALIDPIN") ? "The pin you entered does NOT match the one we sent you in the SMS." + Environment.NewLine + "Please try again."
                                                                     : "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                txtUnlockPin.Text = String.Empty;
                cmdConfirmUnlock.Enabled = true;
            }
            this.Cursor = Cursors.Default;
        }
    }
}
