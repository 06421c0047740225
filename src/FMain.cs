/*
 * Runs the main window's behaviour: choosing a remote desktop server, hiding to and restoring from
 * the tray, switching between the logon, settings, OS info and password panels, and logging out
 * with an optional disconnect of open workspaces. Choosing a server sets _server and _domain, and
 * the password reset and unlock handlers later read those two fields. A password reset runs in
 * order: cmdResetPwd_Click asks for an SMS PIN, cmdResetConfirm_Click confirms it, and
 * tmrResetPwd_Tick polls until a temporary password arrives, with toggleResetControls swapping the
 * visible controls at each step. Timer ticks drive the idle logout countdown, the hourly OS info
 * upload on a BackgroundWorker and the status checks. A ClickOnce update check can replace and
 * restart the running client.
 */
using CredentialManagement;
using DorlaDex.Code;
using DorlaDex.Models;
using MSTSCLib;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Deployment.Application;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace DorlaDex
{
    public partial class FMain : Form
    {
        /// <summary>
        /// Has two branches that cannot both run, because they test _inSetupSequence in opposite
        /// ways. At normal run time it resolves the server, tries stored credentials and reloads
        /// the background page. During setup it only resolves the server and reloads the
        /// background, and only once an item is actually selected.
        /// </summary>
        private void cboServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_inSetupSequence) // Only do it if the program is running
            {
                String rdServer = cboServer.Text.ToLower();
                // One legacy host name is rewritten to its current name before the lookup, so the
                // server list must hold the current name or First finds no match.
                if (rdServer.Equals("rd.legacy.example")) rdServer = "rd.current.example";
                // Both sides are lower-cased, so the match ignores case; First throws
                // InvalidOperationException when no configured server has this host name.
                _server = _servers.First(r => r.HostName.ToLower() == rdServer);
                _domain = _server.Domain;
                // When handleCredentials reports true, the stored credentials are used to log in;
                // otherwise both text boxes are emptied, so the previous server's user name and
                // password are not offered for the new one.
                if (handleCredentials())
                    logInWithStoredCredentials();
                else
                {
                    txtUser.Text = String.Empty;
                    txtPassword.Text = String.Empty;
                }

                // A fresh SOAP client is built on every selection change and not kept.
                RDClientService.RDClientServiceSoapClient WS = new RDClientService.RDClientServiceSoapClient();
                string imgURL = String.Empty;

                try
                {
                    // Only communication and timeout failures are caught here; any other exception
                    // leaves the event handler.
                    imgURL = WS.getDomainProfileImage(_server.HostName);
                }
                catch (Exception exWSFailed) when (exWSFailed is CommunicationException || exWSFailed is TimeoutException)
                {
                    BACKGROUND_URL = "about:blank";
                }
                // An empty reply keeps the earlier BACKGROUND_URL, while a failed call has already
                // set it to about:blank, so the browser always gets a URL to navigate to.
                if (!String.IsNullOrEmpty(imgURL))
                    BACKGROUND_URL = imgURL;
                webBrowser.Navigate(BACKGROUND_URL);
            }

            // Same server resolution as above, but without credential handling, because this runs
            // while the form is still being set up.
            if (_inSetupSequence && cboServer.SelectedIndex != -1)
            {
                String rdServer = cboServer.Text.ToLower();
                if (rdServer.Equals("rd.legacy.example")) rdServer = "rd.current.example";
                _server = _servers.First(r => r.HostName.ToLower() == rdServer);
                _domain = _server.Domain;

                RDClientService.RDClientServiceSoapClient WS = new RDClientService.RDClientServiceSoapClient();
                string imgURL = String.Empty;

                try
                {
                    imgURL = WS.getDomainProfileImage(_server.HostName);
                }
                catch (Exception exWSFailed) when (exWSFailed is CommunicationException || exWSFailed is TimeoutException)
                {
                    BACKGROUND_URL = "about:blank";
                }
                if (!String.IsNullOrEmpty(imgURL))
                    BACKGROUND_URL = imgURL;
                webBrowser.Navigate(BACKGROUND_URL);
            }
        }
        /// <summary>
        /// Sets a property by name from any thread. Off the UI thread it re-enters itself through
        /// Control.Invoke, which blocks until the UI thread has run it; on the UI thread it sets
        /// the property through reflection. The name must match a public property of the control's
        /// runtime type exactly, or InvokeMember throws.
        /// </summary>
        public void SetControlPropertyThreadSafe(Control control, string propertyName, object propertyValue)
        {
            if (control.InvokeRequired)
                control.Invoke(new SetControlPropertyThreadSafeDelegate(SetControlPropertyThreadSafe), new object[] { control, propertyName, propertyValue });
            else
                control.GetType().InvokeMember(propertyName, System.Reflection.BindingFlags.SetProperty, null, control, new object[] { propertyValue });

        }
        /// <summary>
        /// Closing with the window's close button is cancelled and turned into a minimise to the
        /// tray. Any other close reason, such as Application.Exit from the tray menu, stops both
        /// ping workers and calls restoreSleep before the form goes away.
        /// </summary>
        private void FMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                WindowState = FormWindowState.Minimized;
                _hidden = true;
                e.Cancel = true;
                SysTrayIcon.BalloonTipText = "Quanelor RDC is still running...";
                SysTrayIcon.ShowBalloonTip(3000);
            }
            else
            {
                // Each worker is asked to stop before its thread is joined, and each Join waits at
                // most one second, so shutdown waits about two seconds at most even if a thread
                // does not end.
                _pingGateWay.RequestStop();
                _gatewayPingThread.Join(1000);
                _pingRemote.RequestStop();
                _remotePingThread.Join(1000);
                restoreSleep();
            }

        }

        private void FMain_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// A right click opens the tray menu; any other button brings the window back.
        /// </summary>
        private void SysTrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                ctxTrayMenu.Show();
            }
            else
            {
                Show();
                // A minimised window comes back maximised here, whereas the tray menu's Open item
                // restores it to normal size.
                if (FormWindowState.Minimized == WindowState)
                    WindowState = FormWindowState.Maximized;
                // Switching TopMost on and straight off again raises the window above the others
                // without leaving it pinned on top.
                TopMost = true;
                TopMost = false;
            }
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            FAbout frmAbout = new FAbout();
            frmAbout.ShowDialog();
        }

        private void mnuOpen_Click(object sender, EventArgs e)
        {
            // Acts only while the window is flagged as hidden, and clears that flag after
            // restoring it.
            if (_hidden)
            {
                WindowState = FormWindowState.Normal;
                Show();
                TopMost = true;
                TopMost = false;
                _hidden = false;
            }
        }
        private void FMain_StyleChanged(object sender, EventArgs e)
        {
        }

        private void FMain_Resize(object sender, EventArgs e)
        {
            // Any minimise, whether by the user or by the intercepted close, marks the window
            // hidden so the tray menu's Open item will restore it.
            if (FormWindowState.Minimized == WindowState)
            { _hidden = true; SysTrayIcon.BalloonTipText = "Quanelor RDC is still running..."; SysTrayIcon.ShowBalloonTip(3000); }
        }

        /// <summary>
        /// The workspace list is emptied first; open workspaces are then disconnected only if the
        /// user answers Yes. The UI is always reset to the logged-out state afterwards.
        /// </summary>
        private void cmdLogOut_Click(object sender, EventArgs e)
        {
            lvwWorkspace.Clear();
            if (_currentWorkspaces.Count > 0)
            {
                // Builds the question with one line for each tracked workspace value.
                string workspaceList = "Do you want to disconnect the following connections: \n";
                foreach (string lvwKey in _currentWorkspaces.Keys)
                    workspaceList += _currentWorkspaces[lvwKey] + "\n";

                if (MessageBox.Show(workspaceList, "Disconnect?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // GetTypeFromProgID returns null when this COM class is not registered; in
                    // that case nothing is disconnected and _currentWorkspaces keeps its entries.
                    Type axType = Type.GetTypeFromProgID("MsRdpWebAccess.MsRdpClientShell");
                    if (axType != null)
                    {
                        object axObject = Activator.CreateInstance(axType);
                        dynamic ws = ((dynamic)axObject).MsRdpWorkspace2;
                        // Any error while disconnecting is swallowed, and the finally block still
                        // empties _currentWorkspaces, so a workspace that failed to disconnect is
                        // no longer tracked.
                        try
                        {
                            foreach (string lvwKey in _currentWorkspaces.Keys)
                                //MsRdpWorkspace2 SDK doesnt contain disconnect workspace, so late binding dynamic type
                                ws.DisconnectWorkspace(_currentWorkspaces[lvwKey]);
                        }
                        catch (Exception)
                        {
                        }
                        finally { _currentWorkspaces.Clear(); };
                    }
                }
            }
            lblLoggedIntoHeader.Text = "Not logged in";
            toggleLogonButtons(false);
            // Reuses the logon button's handler to show the logon panel again.
            btnLogon_Click(sender, e);
        }

        /// <summary>
        /// Each of the four panel buttons shows its own panel and hides the other three, so exactly
        /// one panel is visible afterwards.
        /// </summary>
        private void btnLogon_Click(object sender, EventArgs e)
        {
            pnlLogon.Visible = true;
            pnlSettings.Visible = false;
            pnlOSInfo.Visible = false;
            pnlChangePassword.Visible = false;

            SetCueText(txtUser, "Enter Login Name...");
            SetCueText(txtPassword, "Enter Password...");
            // Re-enables the change password button each time the logon panel is shown.
            btnChangePwd.Enabled = true;
        }

        private void btnOSInfo_Click(object sender, EventArgs e)
        {
            // The OS info labels are refreshed before the panel becomes visible, so it never shows
            // stale values.
            refreshOSInfo();

            pnlLogon.Visible = false;
            pnlSettings.Visible = false;
            pnlOSInfo.Visible = true;
            pnlChangePassword.Visible = false;
        }

        private void btnChangePwd_Click(object sender, EventArgs e)
        {
            pnlLogon.Visible = false;
            pnlSettings.Visible = false;
            pnlOSInfo.Visible = false;
            pnlChangePassword.Visible = true;
            // Cue texts for both the reset wizard and the unlock wizard are set here, because both
            // live on this panel.
            SetCueText(txtResetUser, "Enter username...");
            SetCueText(txtResetPin, "Enter PIN from SMS...");
            SetCueText(txtNewPwd2, "New password...");
            SetCueText(txtConfirmPwd2, "Repeat new password...");
            SetCueText(txtUnlockUser, "Enter username...");
            SetCueText(txtUnlockPin, "Enter PIN from SMS...");
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            pnlLogon.Visible = false;
            pnlSettings.Visible = true;
            pnlOSInfo.Visible = false;
            pnlChangePassword.Visible = false;

            // Besides the cue texts, this attaches the help tooltips to each setting's info
            // picture whenever the settings panel opens.
            SetCueText(txtAddServer, "Enter server URL (ie. 'rd.domain.no')");
            ttpServers.SetToolTip(picServers, "Enter the hostname you used to log into on the web, and click the add button.");
            ttpCloseDesktop.SetToolTip(picCloseDesktop, "This will log you out locally in the RDC-Client, to hide your icons.\nNote that this does *not* close you sessions, or log you out of any active terminal servers!");
            ttpMultiMon.SetToolTip(picMultiMon, "Selecting this will make your next Terminal Server session to use all your screens.");
            ttpSkype.SetToolTip(picSkype, "Selecting this, wil close *all* your open Skype conversations forcefully, \nand transfer Audio and video to Skype on the Terminal Server.");
            ttpSleepTimeOut.SetToolTip(picSleepTimeOut, "When a laptop is set up to sleep after a certain amount of time, \nany open Terminal Server session will be terminated, and not restored on resume.\n\nSelect this option if you want us to turn off sleep mode while RDC is running.");  //10.8.2018 looking at XP-13 and XP-123
            ttpRememberMe.SetToolTip(picRememberMe, "Selecting this, will store your credentials in Windows Credential Store, \nso you are automatically logged in every time you start RDC.\nClearing this option will delete any previously stored credentials in the credentialstore."); // 15.11.2018 Looking at XP-168 - RDC 3
            ttpExternalRDP.SetToolTip(picExternalRDP, "Enter a valid URL to an external RDP Source provider.\nClearing this Textbox will stop looking up external RDP providers."); // 21.11.2018 Looking at XP-60, RDC3

            SetCueText(txtExternalRDP, "Enter URL of external RDP source");
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box presses the login button; suppressing the key press stops
            // the key from also reaching the text box.
            if (e.KeyCode == Keys.Return)
            {
                cmdLogin.PerformClick();
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
        }

        private void webBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Hides scroll bars and page margins on every loaded page, and hides the spinner that
            // btnServiceStatus_Click shows.
            webBrowser.Document.Body.Style = "overflow:hidden; margin:0; padding:0;";
            picSpinner.Visible = false;
        }

        #region "ResetPassword Region"
        /// <summary>
        /// First step of the reset wizard. The user name and current domain go to the password
        /// service, which replies with an array: index 0 is a status code and index 1 a value kept
        /// in _tmpPin. A blank user name skips the call and only restores the cursor and button.
        /// _server must already be set by a server selection.
        /// </summary>
        private void cmdResetPwd_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // DoEvents lets the wait cursor paint before the blocking SOAP call.
            Application.DoEvents();
            cmdResetPwd.Enabled = false;
            txtResetPin.Text = String.Empty;
            _tmpPin = String.Empty;
            PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
            if (!String.IsNullOrEmpty(txtResetUser.Text.Trim()))
            {
                _domain = _server.Domain;
                string[] wsResult = WS.resetPassWord(txtResetUser.Text, _domain).ToArray();

                if (!String.IsNullOrEmpty(wsResult[0]))
                {
                    _tmpPin = wsResult[1];
                    // SENT moves on to the PIN step. UNKNOWN and NOPHONE are reported back to the
                    // service as failures together with the stored value. ERROR and any other code
                    // only show the support message.
                    switch (wsResult[0]) //loop over response[0]
                    {
                        case "SENT":
                            toggleResetControls(PwdWizardStep.PinCode);

                            lblResetResult.Text = "We have now sent a confirmation code to your mobile phone." + Environment.NewLine +
                                                   "Enter it in the textbox above, and click 'Confirm'" + Environment.NewLine + Environment.NewLine +
                                                   "Remember that by confirming the pincode, your old password will be irrecoverably lost, and you Must create a new one!";
                            // The result text is set after toggleResetControls, because that
                            // method clears the label.
                            cmdResetConfirm.Focus();
                            break;

                        case "UNKNOWN":
                            lblResetResult.Text = "Could not find user." + Environment.NewLine + "Make sure you have spelled it correctly.";
                            txtResetUser.Focus();
                            WS.setStatusAndResult(txtResetUser.Text, _tmpPin, "UNKNOWN", "FAILURE");
                            break;

                        case "NOPHONE":
                            lblResetResult.Text = "We do not have a mobilephone registered on this user." + Environment.NewLine + "Please contact Quanelor Support.";
                            txtResetUser.Focus();
                            WS.setStatusAndResult(txtResetUser.Text, _tmpPin, "NOPHONE", "FAILURE");
                            break;

                        case "ERROR":
                            lblResetResult.Text = "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                            txtResetUser.Focus();
                            break;

                        default:
                            lblResetResult.Text = "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                            txtResetUser.Focus();
                            break;
                    }
                }
            }
            // Runs on every path, including a blank user name or an empty status, so the button
            // never stays disabled.
            this.Cursor = Cursors.Default;
            Application.DoEvents();
            cmdResetPwd.Enabled = true;

        }

        /// <summary>
        /// Puts the controls of all three steps in the same spot, with the PIN box over the user
        /// box, the confirm button over the reset button and the confirm password box 30 pixels
        /// below the new one. It then hides and disables every control and clears the result label
        /// before showing only the requested step. Callers therefore set lblResetResult after
        /// calling it.
        /// </summary>
        void toggleResetControls(PwdWizardStep step)
        {
            //samme posisjon på controlla
            txtResetPin.Top = txtResetUser.Top;
            txtResetPin.Left = txtResetUser.Left;

            cmdResetConfirm.Top = cmdResetPwd.Top;
            cmdResetConfirm.Left = cmdResetPwd.Left;

            txtNewPwd2.Top = txtResetUser.Top;
            txtNewPwd2.Left = txtResetUser.Left;
            txtConfirmPwd2.Top = txtNewPwd2.Top + 30;
            txtConfirmPwd2.Left = txtNewPwd2.Left;

            cmdChangePwd2.Top = cmdResetPwd.Top;
            cmdChangePwd2.Left = cmdResetPwd.Left;


            //nullstill alle controller
            txtResetUser.Visible = false;
            cmdResetPwd.Visible = false;

            txtResetPin.Visible = false;
            cmdResetConfirm.Visible = false;

            txtNewPwd2.Visible = false;
            txtConfirmPwd2.Visible = false;
            cmdChangePwd2.Visible = false;

            // The cancel button's caption goes back to the default on every step; only the NewPwd
            // step switches it to the restart caption.
            cmdCancelReset.Text = CMD_CANCEL_CAPTION;
            cmdCancelReset.Visible = false;

            //Slå av enable
            cmdResetPwd.Enabled = false;
            cmdResetConfirm.Enabled = false;
            cmdCancelReset.Enabled = false;
            cmdChangePwd2.Enabled = false;
            cmdCancelReset.Enabled = false;

            //Reset resultattext
            lblResetResult.Text = String.Empty;


            // A step value not listed here leaves every wizard control hidden.
            switch (step)
            {
                case PwdWizardStep.UserName:
                    txtResetUser.Text = String.Empty;
                    txtResetUser.Visible = true;
                    cmdResetPwd.Visible = true;
                    cmdResetPwd.Enabled = true;
                    break;

                case PwdWizardStep.PinCode:
                    txtResetPin.Text = String.Empty;
                    txtResetPin.Visible = true;
                    cmdResetConfirm.Enabled = true;
                    cmdCancelReset.Enabled = true;
                    cmdResetConfirm.Visible = true;
                    cmdCancelReset.Visible = true;
                    break;

                case PwdWizardStep.NewPwd:
                    txtNewPwd2.Text = String.Empty;
                    txtConfirmPwd2.Text = String.Empty;
                    txtNewPwd2.Visible = true;
                    txtConfirmPwd2.Visible = true;
                    cmdChangePwd2.Enabled = true;
                    cmdChangePwd2.Visible = true;
                    cmdCancelReset.Text = CMD_RESTART_CAPTION;
                    cmdCancelReset.Enabled = true;
                    cmdCancelReset.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Unlock counterpart of the reset wizard's first step. It calls unlockAccount instead of
        /// resetPassWord and expects UNLOCK-SENT as its success code; index 1 of the reply is kept
        /// in _tmpPin the same way.
        /// </summary>
        private void cmdUnlock_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            cmdUnlock.Enabled = false;
            txtUnlockPin.Text = string.Empty;
            _tmpPin = String.Empty;
            PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
            if (!String.IsNullOrEmpty(txtUnlockUser.Text.Trim()))
            {
                _domain = _server.Domain;
                string[] wsResult = WS.unlockAccount(txtUnlockUser.Text, _domain).ToArray();
                
                if (!String.IsNullOrEmpty(wsResult[0]))
                {
                    _tmpPin = wsResult[1];
                    switch (wsResult[0])
                    {
                        case "UNLOCK-SENT":
                            toggleUnlockControls(UnlockWizardStep.PinCode);

                            lblUnlockResult.Text = "We have now sent a confirmation code to your mobile phone." + Environment.NewLine +
                                                    "Enter it in the textbox above, and click 'Confirm Pin'.";
                            cmdConfirmUnlock.Focus();
                            break;

                        case "UNKNOWN":
                            lblUnlockResult.Text = "Could not find user." + Environment.NewLine + "Make sure you have spelled it correctly.";
                            txtUnlockUser.Focus();
                            WS.setStatusAndResult(txtUnlockUser.Text, _tmpPin, "UNKNOWN", "FAILURE");
                            break;

                        case "NOPHONE":
                            lblUnlockResult.Text = "We do not have a mobilephone registered on this user." + Environment.NewLine + "Please contact Quanelor Support.";
                            txtUnlockUser.Focus();
                            WS.setStatusAndResult(txtUnlockUser.Text, _tmpPin, "NOPHONE", "FAILURE");
                            break;

                        case "ERROR":
                            lblUnlockResult.Text = "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                            txtUnlockUser.Focus();
                            break;

                        default:
                            lblUnlockResult.Text = "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                            txtUnlockUser.Focus();
                            break;
                    }
                }
                this.Cursor = Cursors.Default;
                Application.DoEvents();
                cmdUnlock.Enabled = true;
            }
            this.Cursor = Cursors.Default;
            Application.DoEvents();
            cmdUnlock.Enabled = true;
        }

        /// <summary>
        /// Same stacking and hide-then-show approach as toggleResetControls, but with only two
        /// steps and no cancel button.
        /// </summary>
        void toggleUnlockControls(UnlockWizardStep step)
        {
            //samme posisjon på controlla
            txtUnlockPin.Top = txtUnlockUser.Top;
            txtUnlockPin.Left = txtUnlockUser.Left;
            cmdConfirmUnlock.Top = cmdUnlock.Top;
            cmdConfirmUnlock.Left = cmdUnlock.Left;

            cmdUnlock.Enabled = false;
            cmdConfirmUnlock.Enabled = false;

            //nullstill alle controller
            txtUnlockUser.Visible = false;
            cmdUnlock.Visible = false;

            txtUnlockPin.Visible = false;
            cmdConfirmUnlock.Visible = false;

            //Reset resultattext
            lblUnlockResult.Text = String.Empty;

            switch (step)
            {
                case UnlockWizardStep.UserName:
                    txtUnlockUser.Text = String.Empty;
                    txtUnlockUser.Visible = true;
                    cmdUnlock.Enabled = true;
                    cmdUnlock.Visible = true;
                    break;

                case UnlockWizardStep.PinCode:
                    txtUnlockPin.Text = String.Empty;
                    txtUnlockPin.Visible = true;
                    cmdConfirmUnlock.Enabled = true;
                    cmdConfirmUnlock.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Sends the user name and the typed PIN for confirmation. INVALIDPIN empties the PIN box
        /// for another try; CONFIRMED starts tmrResetPwd to poll for the temporary password; any
        /// other non-empty reply shows the support message. A blank PIN sends nothing.
        /// </summary>
        private void cmdResetConfirm_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            cmdResetConfirm.Enabled = false;
            PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
            if (!String.IsNullOrEmpty(txtResetPin.Text.Trim()))
            {
                string wsResult = WS.confirmPinCode(txtResetUser.Text, txtResetPin.Text);
                if (!String.IsNullOrEmpty(wsResult))
                {
                    if (wsResult.Equals("INVALIDPIN"))
                    {
                        lblResetResult.Text = "The pin you entered does NOT match the one we sent you in the SMS." + Environment.NewLine + "Please try again.";
                        txtResetPin.Text = String.Empty;
                    }
                    else if (wsResult.Equals("CONFIRMED"))
                    {
                        lblResetResult.Text = "Thank you!" + Environment.NewLine + "We will now generate a temporary password." + Environment.NewLine + "You can create a new password shortly...";
                        tmrResetPwd.Enabled = true;
                    }
                    else
                    {
                        lblResetResult.Text = "Something went wrong!" + Environment.NewLine + "Please contact Quanelor Support.";
                    }
                }
            }
            // While the poll timer runs, the wait cursor and the disabled confirm button stay in
            // place, and tmrResetPwd_Tick restores them when polling ends.
            if (!tmrResetPwd.Enabled)
            {
                this.Cursor = Cursors.Default;
                Application.DoEvents();
                cmdResetConfirm.Enabled = true;
            }
        }

        /// <summary>
        /// Works as a one-shot poll: the timer is switched off at once, so a slow SOAP call cannot
        /// overlap the next tick, and it is switched back on only for an empty reply. _resetPolls
        /// is increased before the check, so at most 499 polls are made; the 500th tick goes to the
        /// give-up branch.
        /// </summary>
        private void tmrResetPwd_Tick(object sender, EventArgs e)
        {
            tmrResetPwd.Enabled = false;
            _resetPolls++;
            if (_resetPolls < 500) //500 * 250ms = 2 minutter
            {
                PwdService.PwdServiceSoapClient WS = new PwdService.PwdServiceSoapClient();
                string wsResult = WS.getPassword(txtResetUser.Text, txtResetPin.Text);
                WS.Close();
                switch (wsResult)
                {
                    // The service reports that the PIN came too late; the wizard goes back to the
                    // user name step and the poll counter is reset for the next attempt.
                    case "TIMEOUT":
                        toggleResetControls(PwdWizardStep.UserName);
                        lblResetResult.Text = "It took more that 2 minutes from you requested a passwordreset, until we received your pin." + Environment.NewLine + "Please try again.";
                        _resetPolls = 0;
                        this.Cursor = Cursors.Default;
                        Application.DoEvents();
                        cmdResetConfirm.Enabled = true;

                        return;

                    // An empty reply means the password is not ready yet, so the timer is armed
                    // again for another poll.
                    case "":
                        tmrResetPwd.Enabled = true;
                        break;

                    // Any other reply is taken as the temporary password and kept in _tempPwd. The
                    // wizard moves to the new password step, and tmrStartOver starts with its
                    // counter at zero.
                    default:
                        toggleResetControls(PwdWizardStep.NewPwd);
                        _tempPwd = wsResult;
                        txtNewPwd2.Focus();
                        lblResetResult.Text = "Your temporary password is now created. Please create a new password.";
                        _resetPolls = 0;
                        this.Cursor = Cursors.Default;
                        Application.DoEvents();
                        cmdResetConfirm.Enabled = true;
                        _startOverCounter = 0;
                        tmrStartOver.Enabled = true;
                        break;
                }
            }
            else
            {
                // The poll limit has been reached without an answer, so the wizard goes back to
                // its first step and the counter is reset.
                toggleResetControls(PwdWizardStep.UserName);
                lblResetResult.Text = "We have waited more than 2 minutesfor a new password without response..." + Environment.NewLine + "Please contact Northwind Support.";
                _resetPolls = 0;
                this.Cursor = Cursors.Default;
                Application.DoEvents();
                cmdResetConfirm.Enabled = true;
            }
        }
        #endregion

        /// <summary>
        /// Toggles the browser between the status page and the background page, comparing the
        /// current URL without regard to case; the spinner stays on until DocumentCompleted fires.
        /// </summary>
        private void btnServiceStatus_Click(object sender, EventArgs e)
        {
            picSpinner.Visible = true;
            if (webBrowser.Url != null && webBrowser.Url.OriginalString.ToLower().Equals(STATUS_URL.ToLower()))
                webBrowser.Navigate(BACKGROUND_URL);
            else
                webBrowser.Navigate(STATUS_URL);
        }

        private void cmdRemove_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and then nothing is removed or saved.
            if (lbServers.SelectedIndex >= 0)
            {
                lbServers.Items.RemoveAt(lbServers.SelectedIndex);
                // The list is saved and read back, so the box shows what was actually stored.
                putUserServers();
                getUserServers();
            }
        }

        private void cmdAddServer_Click(object sender, EventArgs e)
        {
            // The trimmed entry is added to the list only when getNewServer returns true.
            if (getNewServer(txtAddServer.Text.Trim()))
            {
                lbServers.Items.Add(txtAddServer.Text.Trim());
                putUserServers();
                getUserServers();
                txtAddServer.Text = string.Empty;
            }
        }

        private void txtAddServer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                cmdAddServer.PerformClick();
                e.SuppressKeyPress = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// When checked and at least one workspace is listed, it starts the automatic logout
        /// countdown with a target of numHours × 60 ticks of tmrLogout; for example, 8 gives 480
        /// ticks. Checked with an empty list starts nothing. Unchecking stops the countdown and
        /// unlocks numHours. The settings are saved in every case.
        /// </summary>
        private void chkKeepSignedIn_CheckedChanged(object sender, EventArgs e)
        {
            if (chkKeepSignedIn.Checked)
            {
                if (lvwWorkspace.Items.Count > 0)
                {
                    numHours.Enabled = false;
                    _logoutCounter = 0;
                    _logoutTarget = (int)numHours.Value * 60;
                    tmrLogout.Enabled = true;
                }
            }
            else
            {
                numHours.Enabled = true;
                tmrLogout.Enabled = false;
            }
            putUserSettings();
        }

        /// <summary>
        /// Counts ticks up to _logoutTarget, then stops and resets the UI to the logged-out state.
        /// Unlike cmdLogOut_Click, it does not offer to disconnect workspaces and leaves
        /// _currentWorkspaces as it is.
        /// </summary>
        private void tmrLogout_Tick(object sender, EventArgs e)
        {
            _logoutCounter++;
            if (_logoutCounter >= _logoutTarget)
            {
                tmrLogout.Enabled = false;
                lvwWorkspace.Clear();
                lblLoggedIntoHeader.Text = "Not logged in";
                toggleLogonButtons(false);
                btnLogon_Click(sender, e);
            }
        }

        private void lblHours_Click(object sender, EventArgs e)
        {

        }

        private void numHours_ValueChanged(object sender, EventArgs e)
        {
            // Each settings control saves all user settings as soon as its value changes.
            putUserSettings();
        }

        private void chkMultiMon_CheckedChanged(object sender, EventArgs e)
        {
            putUserSettings();
        }

        private void chkPrepareForLfB_CheckedChanged(object sender, EventArgs e)
        {
            putUserSettings();
        }

        private void pnlLogon_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the BackgroundWorker's thread. It gathers the OS info label texts, joins the
        /// screen resolution lines with a ¤ separator instead of line breaks, and sends host and
        /// client uptimes as TimeSpan ticks. _logOSInfoTime is updated only after a successful
        /// call, so a failure is swallowed and the next timer tick tries again.
        /// </summary>
        private void bgwOSInfoLog_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                RDClientService.RDClientServiceSoapClient WS = new RDClientService.RDClientServiceSoapClient();
                string RDCVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string ScreenRes = lblScreenRes.Text.Replace(Environment.NewLine, "¤");
                // GetTickCount64 gives milliseconds since the system started, turned into a
                // TimeSpan here.
                TimeSpan hostUpTime = TimeSpan.FromMilliseconds(GetTickCount64());
                TimeSpan RDCUpTime = DateTime.Now.Subtract(_clientStarted);

                WS.logOSInfo(lblOSName.Text, lblRDCVersion.Text, ScreenRes, lblOfficeVersion.Text, lblLyncVdiPlugin.Text, lblNetworkType.Text, lblLocalIp.Text, lblGateway.Text, lblHostName.Text, lblExternalIp.Text, RDCVersion, hostUpTime.Ticks, RDCUpTime.Ticks, getCurrentPrinter());
                _logOSInfoTime = DateTime.Now;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uploads when at least 60 minutes have passed since the last successful upload. For
        /// example, after a success at time T, ticks before T+60 min skip the upload. The timer is
        /// paused during the refresh, and each tick also starts the server status worker if it is
        /// idle.
        /// </summary>
        private void tmrLogOSInfo_Tick(object sender, EventArgs e)
        {
            if (DateTime.Compare(DateTime.Now, _logOSInfoTime.AddMinutes(60)) >= 0)
            {
                tmrLogOSInfo.Enabled = false;
                refreshOSInfo();
                if (!bgwOSInfoLog.IsBusy)
                    bgwOSInfoLog.RunWorkerAsync();
                tmrLogOSInfo.Enabled = true;
            }

            if (!bgwServerStatus.IsBusy)
                bgwServerStatus.RunWorkerAsync();
        }

        /// <summary>
        /// The %d, %h and %m formats give the day count and the hour (0–23) and minute (0–59)
        /// parts. For example, 90,061,000 ms is 1 day, 1 hour and 1 minute, with the remaining
        /// second dropped.
        /// </summary>
        public string getUpTime()
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(GetTickCount64());
            return String.Format("{0} days, {1} hours and {2} minutes", ts.ToString("%d"), ts.ToString(@"%h"), ts.ToString(@"%m"));
        }

        public string getClientUptime()
        {
            TimeSpan ts = DateTime.Now.Subtract(_clientStarted);
            return String.Format("{0} days, {1} hours and {2} minutes", ts.ToString("%d"), ts.ToString(@"%h"), ts.ToString(@"%m"));
        }

        /// <summary>
        /// A new PrintDocument is set to the default printer. The installed printers are searched
        /// for its name, and that name is returned only if it is confirmed as the default;
        /// otherwise the result is an empty string.
        /// </summary>
        private string getCurrentPrinter()
        {
            string currentPrinter = "";
            PrintDocument oPD = new PrintDocument();

            foreach (string s in PrinterSettings.InstalledPrinters)
            {
                if (oPD.PrinterSettings.PrinterName.Equals(s))
                {
                    if (oPD.PrinterSettings.IsDefaultPrinter)
                    { currentPrinter = s; break; }
                }
            }
            return currentPrinter;
        }

        private void setWSStatus(bool isOnline)
        {
            // Index 0 of the image list is the online icon and index 1 the offline one.
            int statusIcon = 1;
            if (isOnline) statusIcon = 0;
            picWebService.Image = imlStatus.Images[statusIcon];
        }

        private void setRDWebStatus(bool isOnline)
        {
            int statusIcon = 1;
            if (isOnline) statusIcon = 0;
            picRDWeb.Image = imlStatus.Images[statusIcon];
        }

        /// <summary>
        /// Sends a plain HTTP request to the selected server's host name with a two-second timeout.
        /// Only a final 200 answer counts as alive; error status codes, timeouts and name failures
        /// all throw, which is caught and reported as down.
        /// </summary>
        private bool isRDWebAlive()
        {
            bool isAlive = false;
            try
            {
                HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create("http://" + _server.HostName);
                myReq.Timeout = 2000;
                using (HttpWebResponse httpWR = (HttpWebResponse)myReq.GetResponse())
                {
                    if (httpWR.StatusCode == HttpStatusCode.OK)
                        isAlive = true;
                }
            }
            catch (Exception)
            { isAlive = false; }
            return isAlive;
        }

        private bool isWSAlive()
        {
            bool isAlive = false;
            try
            {
                RDClientService.RDClientServiceSoapClient WS = new RDClientService.RDClientServiceSoapClient();
                string ConnReply = WS.HelloSvc();
                // The service counts as alive only if its greeting matches exactly after trimming
                // and upper-casing.
                if (ConnReply.ToUpper().Trim().Equals("HELLO CLIENT!")) isAlive = true;
            }
            catch (Exception)
            {
                isAlive = false;
            }
            return isAlive;
        }

        /// <summary>
        /// Uses ClickOnce deployment. CurrentDeployment throws when the application was not
        /// installed through ClickOnce, and the empty catch means that case simply skips the check.
        /// The detailed check supplies the available version shown in the prompt, and a Yes answer
        /// updates the application and restarts it into the new version.
        /// </summary>
        private void checkClientVersion()
        {
            try
            {
                RDClientService.RDClientServiceSoapClient WS = new RDClientService.RDClientServiceSoapClient(); //Init WS Client
                UpdateCheckInfo info = ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate(); //Do a deep scan, indentify mandatory updates, etc.

                if (ApplicationDeployment.CurrentDeployment.CheckForUpdate()) //Runs first check to see if there is an update
                {
                    // The window is shown and brought forward first, so the update prompt is not
                    // hidden behind other windows.
                    Show();
                    TopMost = true;
                    TopMost = false;
                    DialogResult DR = MessageBox.Show(null, "There is a new version of this application available on the server." +
                        "\nCurrent version is " + info.AvailableVersion + ", your version is " + ApplicationDeployment.CurrentDeployment.CurrentVersion + ".\n\nClick Yes to update!",
                        "Quanelor Remote Desktop Client.", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                    if (DR == DialogResult.Yes)
                    {
                        ApplicationDeployment.CurrentDeployment.Update(); //Updates to latest version
                        Application.Restart(); //Restarts application to initiate new version
                    }
                }
            }
            catch (Exception)
            { }
        }
    }   //Class FMain
}
