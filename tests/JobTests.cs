using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DorlaDex.Tests
{
    [Collection("stand-in")]
    public class JobTests
    {
        [Fact]
        public void StartsOnTheLogonPanelHidesToTheTrayAndExits()
        {
            FMain form = Drive.Start();
            Assert.True(form.Get<Panel>("pnlLogon").Visible);
            form.Press("btnOSInfo");
            Assert.False(form.Get<Panel>("pnlLogon").Visible);
            // After Close the form is expected to be only hidden: the tray menu items below still
            // act on it, and only Exit disposes it.
            form.Close();
            Assert.True(form.Get<bool>("_hidden"));
            form.Get<ToolStripMenuItem>("mnuOpen").PerformClick();
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            form.Get<ToolStripMenuItem>("mnuAbout").PerformClick();
            // The About box is modal, so this click returns only after the closer timer has shut
            // it, leaving its title as the only dialog since Start.
            Assert.Equal(new[] { "About DorlaDex" }, Drive.Dialogs);
            form.Exit();
            Assert.True(form.IsDisposed);
            Assert.False(form.Get<Thread>("_gatewayPingThread").IsAlive);
        }

        [Fact]
        public void AddsRefusesAndRemovesServersAndKeepsThemAndEverySetting()
        {
            string[] boxes = { "chkKeepSignedIn", "chkMultiMon", "chkPrepareForLfB", "chkSleepTimeOut" };
            FMain form = Drive.Start();
            form.Press("btnSettings");
            // localhost:8732 is already in the list, so the entries tried here are a duplicate, an
            // empty name and an unknown host. The count of three means one dialog each and none
            // from Start's own add.
            foreach (string host in new[] { "localhost:8732", "", "unknown.example" })
            {
                form.Write("txtAddServer", host);
                form.Press("cmdAddServer");
            }
            Assert.Equal(3, Drive.Dialogs.Count);
            // After the only server is removed, a restart without Start's automatic add must find
            // the combo empty, which shows the removal was saved.
            form.Get<ListBox>("lbServers").SelectedIndex = 0;
            form.Press("cmdRemove");
            form.Exit();
            form = Drive.Start(false);
            Assert.Equal(0, form.Get<ComboBox>("cboServer").Items.Count);
            form.Press("btnSettings");
            form.Write("txtAddServer", "localhost:8732");
            form.Press("cmdAddServer");
            foreach (string box in boxes) form.Get<CheckBox>(box).Checked = true;
            form.Get<NumericUpDown>("numHours").Value = 3;
            form.Write("txtExternalRDP", "http://localhost:8732/external");
            form.Exit();
            form = Drive.Start(false);
            Assert.Equal("localhost:8732", form.Get<ListBox>("lbServers").Items.Cast<string>().Single());
            // These are checked after a restart, so the domain and the profile image URL must come
            // back with the saved server.
            Assert.Equal("NORTHWIND", form.Get<string>("_domain"));
            Assert.Equal("http://localhost:8732/profile", form.Get<string>("BACKGROUND_URL"));
            Assert.All(boxes, box => Assert.True(form.Get<CheckBox>(box).Checked));
            Assert.Equal(3, form.Get<NumericUpDown>("numHours").Value);
            Assert.Equal("http://localhost:8732/external", form.Read("txtExternalRDP"));
            // Cleared so later tests don't inherit it. The spinner is checked before any message
            // is pumped, so it has to show within the click itself.
            form.Write("txtExternalRDP", "");
            form.Press("btnServiceStatus");
            Assert.True(form.Get<PictureBox>("picSpinner").Visible);
            form.Exit();
        }

        [Fact]
        public void LogsInWithTheExternalFeedAndLogsOut()
        {
            FMain form = Drive.Start();
            form.Write("txtExternalRDP", "http://localhost:8732/RDWeb/Feed/webfeed.aspx");
            Assert.Equal(6, form.LogIn("anna", "Summer-2026"));
            Assert.Equal(new[] { "Calculator", "Notepad", "Paint" }, form.Apps().Take(3));
            Assert.Equal("Logged in as NORTHWIND\\anna on localhost:8732", form.Read("lblLoggedIntoHeader"));
            form.Press("cmdLogOut");
            Assert.Empty(form.Apps());
            Assert.Equal("Not logged in", form.Read("lblLoggedIntoHeader"));
            form.Write("txtExternalRDP", "");
            form.Exit();
        }

        [Fact]
        public void RefusesAWrongPasswordAnEmptyFieldAndALockedUser()
        {
            FMain form = Drive.Start();
            // The wrong password, the empty password and the login of erik each list no app and
            // each raise one dialog.
            Assert.Equal(0, form.LogIn("anna", "wrong") + form.LogIn("anna", "") + form.LogIn("erik", "Easter-2026"));
            Assert.Equal(3, Drive.Dialogs.Count);
            Assert.Equal("Not logged in", form.Read("lblLoggedIntoHeader"));
            form.Exit();
        }

        [Fact]
        public void RemembersTheLoginAcrossStartsAndLogsOutAfterTheHours()
        {
            FMain form = Drive.Start();
            form.Get<CheckBox>("chkRememberMe").Checked = true;
            form.Get<NumericUpDown>("numHours").Value = 1;
            form.Get<CheckBox>("chkKeepSignedIn").Checked = true;
            form.LogIn("anna", "Summer-2026");
            form.Exit();
            form = Drive.Start();
            Assert.Equal(3, form.Apps().Length);
            // Sixty forced ticks are expected to pass the one-hour limit set above.
            for (int minute = 0; minute < 60; minute++) form.Tick("tmrLogout");
            Assert.Empty(form.Apps());
            form.Get<CheckBox>("chkRememberMe").Checked = false;
            // Unchecking Remember me must drop the stored login, so a Credentials for the server
            // then gives an empty user name.
            Assert.Equal("", new Code.Credentials("localhost:8732").UserName);
            form.Exit();
        }

        [Fact]
        public void ResetsAForgottenPasswordBySmsPin()
        {
            FMain form = Drive.Start();
            form.Press("btnChangePwd");
            form.Write("txtResetUser", "dora");
            form.Press("cmdResetPwd");
            form.Write("txtResetPin", Drive.Pin("dora"));
            form.Press("cmdResetConfirm");
            form.Tick("tmrResetPwd");
            form.Write("txtNewPwd2", "Dora-2027");
            form.Press("cmdChangePwd2");
            Assert.StartsWith("The two passwords are empty or not the same", form.Read("lblResetResult"));
            form.Write("txtConfirmPwd2", "Dora-2027");
            form.Press("cmdChangePwd2");
            Assert.StartsWith("Your password is changed", form.Read("lblResetResult"));
            Assert.Equal(0, form.LogIn("dora", "Autumn-2026"));
            Assert.Equal(1, form.LogIn("dora", "Dora-2027"));
            form.Exit();
        }

        [Fact]
        public void UnlocksALockedAccountBySmsPin()
        {
            FMain form = Drive.Start();
            Assert.Equal(0, form.LogIn("bjorn", "Winter-2026"));
            form.Press("btnChangePwd");
            form.Write("txtUnlockUser", "bjorn");
            form.Press("cmdUnlock");
            form.Write("txtUnlockPin", Drive.Pin("bjorn"));
            form.Press("cmdConfirmUnlock");
            Assert.StartsWith("Your account is unlocked", form.Read("lblUnlockResult"));
            Assert.Equal(1, form.LogIn("bjorn", "Winter-2026"));
            form.Exit();
        }

        [Fact]
        public void RefusesUnknownUsersUsersWithoutPhoneWrongPinsAndCancels()
        {
            FMain form = Drive.Start();
            form.Press("btnChangePwd");
            foreach (var (user, answer) in new[] { ("nobody", "Could not find user"), ("carl", "We do not have a mobilephone"), ("anna", "We have now sent") })
            {
                form.Write("txtResetUser", user);
                form.Press("cmdResetPwd");
                Assert.StartsWith(answer, form.Read("lblResetResult"));
            }
            form.Press("cmdResetConfirm");
            Assert.True(form.Get<Button>("cmdResetConfirm").Enabled);
            form.Write("txtResetPin", "wrong");
            form.Press("cmdResetConfirm");
            Assert.StartsWith("The pin you entered does NOT match", form.Read("lblResetResult"));
            form.Press("cmdCancelReset");
            Assert.True(form.Get<TextBox>("txtResetUser").Visible);
            form.Write("txtUnlockUser", "carl");
            form.Press("cmdUnlock");
            Assert.StartsWith("We do not have a mobilephone", form.Read("lblUnlockResult"));
            // anna has a phone, so the unlock pin is sent and only the wrong pin is refused.
            form.Write("txtUnlockUser", "anna");
            form.Press("cmdUnlock");
            form.Write("txtUnlockPin", "wrong");
            form.Press("cmdConfirmUnlock");
            Assert.StartsWith("The pin you entered does NOT match", form.Read("lblUnlockResult"));
            form.Exit();
        }

        [Fact]
        public void ShowsThisPcPingsTheServerAndLogsToTheWebService()
        {
            FMain form = Drive.Start();
            form.Get<Code.PingWorker>("_pingGateWay").RequestStop(); // only the server (localhost) is pinged from here
            form.Press("btnOSInfo");
            Assert.Equal(Dns.GetHostName(), form.Read("lblHostName"));
            Assert.StartsWith(Screen.PrimaryScreen.Bounds.Width + " x " + Screen.PrimaryScreen.Bounds.Height, form.Read("lblScreenRes"));
            Assert.Equal("127.0.0.1", form.Read("lblExternalIp"));
            form.Tick("tmrLogOSInfo");
            form.Tick("tmrLogOSInfo");
            Drive.Until(() => StandIn.Printed("logOSInfo: " + form.Read("lblOSName")) != null);
            // Both status pictures must end up holding a bitmap whose pixel at (8, 8) has a green
            // channel above 150.
            Drive.Until(() => new[] { "picWebService", "picRDWeb" }.All(p => form.Get<PictureBox>(p).Image is Bitmap b && b.GetPixel(8, 8).G > 150));
            Drive.Until(() => form.Read("lblPingRemote").StartsWith("localhost: "));
            form.Exit();
        }
    }
}
