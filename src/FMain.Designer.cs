using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DorlaDex
{
    partial class FMain
    {
        private IContainer components;
        private Button btnLogon, btnOSInfo, btnChangePwd, btnSettings, btnServiceStatus;
        private WebBrowser webBrowser;
        private PictureBox picSpinner, picServers, picCloseDesktop, picMultiMon, picSkype, picSleepTimeOut, picRememberMe, picExternalRDP, picWebService, picRDWeb;
        private Panel pnlLogon, pnlChangePassword, pnlSettings, pnlOSInfo;
        private ComboBox cboServer;
        private TextBox txtUser, txtPassword, txtResetUser, txtResetPin, txtNewPwd2, txtConfirmPwd2, txtUnlockUser, txtUnlockPin, txtAddServer, txtExternalRDP;
        private Button cmdLogin, cmdLogOut, cmdResetPwd, cmdResetConfirm, cmdChangePwd2, cmdCancelReset, cmdUnlock, cmdConfirmUnlock, cmdAddServer, cmdRemove;
        private ListView lvwWorkspace;
        private Label lblLoggedIntoHeader, lblResetResult, lblUnlockResult, lblHours;
        private Label lblOSName, lblRDCVersion, lblScreenRes, lblOfficeVersion, lblLyncVdiPlugin, lblNetworkType, lblLocalIp, lblGateway, lblHostName, lblExternalIp, lblUpTime, lblClientUpTime, lblPingGateway, lblPingRemote;
        private ListBox lbServers;
        private CheckBox chkKeepSignedIn, chkMultiMon, chkPrepareForLfB, chkSleepTimeOut, chkRememberMe;
        private NumericUpDown numHours;
        private ToolTip ttpServers, ttpCloseDesktop, ttpMultiMon, ttpSkype, ttpSleepTimeOut, ttpRememberMe, ttpExternalRDP;
        private NotifyIcon SysTrayIcon;
        private ContextMenuStrip ctxTrayMenu;
        private ToolStripMenuItem mnuOpen, mnuAbout, mnuExit;
        private ImageList imlStatus;
        private Timer tmrResetPwd, tmrStartOver, tmrLogout, tmrLogOSInfo;
        private BackgroundWorker bgwOSInfoLog, bgwServerStatus;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private static T place<T>(Control parent, T control, int x, int y, int width, int height, string text = null) where T : Control
        {
            control.SetBounds(x, y, width, height);
            if (text != null) control.Text = text;
            parent.Controls.Add(control);
            return control;
        }

        private static PictureBox info(Control parent, int y)
        {
            return place(parent, new PictureBox { Image = SystemIcons.Information.ToBitmap(), SizeMode = PictureBoxSizeMode.StretchImage }, 8, y + 2, 16, 16);
        }

        private static Bitmap statusImage(Color color)
        {
            Bitmap image = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(image)) g.FillEllipse(new SolidBrush(color), 1, 1, 14, 14);
            return image;
        }

        private void InitializeComponent()
        {
            components = new Container();
            ClientSize = new Size(820, 480);
            Text = "DorlaDex";
            btnLogon = place(this, new Button(), 8, 8, 130, 32, "Log on");
            btnOSInfo = place(this, new Button(), 8, 48, 130, 32, "PC info");
            btnChangePwd = place(this, new Button(), 8, 88, 130, 32, "Password");
            btnSettings = place(this, new Button(), 8, 128, 130, 32, "Settings");
            btnServiceStatus = place(this, new Button(), 8, 168, 130, 32, "Service status");
            picSpinner = place(this, new PictureBox { Image = SystemIcons.Information.ToBitmap(), Visible = false }, 8, 430, 32, 32);
            pnlLogon = place(this, new Panel(), 148, 8, 330, 464);
            pnlChangePassword = place(this, new Panel(), 148, 8, 330, 464);
            pnlSettings = place(this, new Panel(), 148, 8, 330, 464);
            pnlOSInfo = place(this, new Panel(), 148, 8, 330, 464);
            webBrowser = place(this, new WebBrowser { ScriptErrorsSuppressed = true, ScrollBarsEnabled = false }, 488, 8, 324, 464);

            lblLoggedIntoHeader = place(pnlLogon, new Label(), 8, 8, 314, 20, "Not logged in");
            cboServer = place(pnlLogon, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 8, 36, 314, 24);
            txtUser = place(pnlLogon, new TextBox(), 8, 68, 314, 24);
            txtPassword = place(pnlLogon, new TextBox { PasswordChar = '*' }, 8, 98, 314, 24);
            cmdLogin = place(pnlLogon, new Button(), 8, 128, 150, 28, "Log in");
            cmdLogOut = place(pnlLogon, new Button { Enabled = false }, 172, 128, 150, 28, "Log out");
            lvwWorkspace = place(pnlLogon, new ListView { View = View.List }, 8, 166, 314, 290);

            place(pnlChangePassword, new Label(), 8, 8, 314, 20, "Forgotten password");
            txtResetUser = place(pnlChangePassword, new TextBox(), 8, 32, 200, 24);
            txtResetPin = place(pnlChangePassword, new TextBox(), 8, 32, 200, 24);
            txtNewPwd2 = place(pnlChangePassword, new TextBox { PasswordChar = '*' }, 8, 32, 200, 24);
            txtConfirmPwd2 = place(pnlChangePassword, new TextBox { PasswordChar = '*' }, 8, 62, 200, 24);
            cmdResetPwd = place(pnlChangePassword, new Button(), 216, 30, 106, 28, "Reset");
            cmdResetConfirm = place(pnlChangePassword, new Button(), 216, 30, 106, 28, "Confirm");
            cmdChangePwd2 = place(pnlChangePassword, new Button(), 216, 30, 106, 28, "Change");
            cmdCancelReset = place(pnlChangePassword, new Button(), 216, 62, 106, 28, CMD_CANCEL_CAPTION);
            lblResetResult = place(pnlChangePassword, new Label(), 8, 96, 314, 120);
            place(pnlChangePassword, new Label(), 8, 232, 314, 20, "Locked account");
            txtUnlockUser = place(pnlChangePassword, new TextBox(), 8, 256, 200, 24);
            txtUnlockPin = place(pnlChangePassword, new TextBox(), 8, 256, 200, 24);
            cmdUnlock = place(pnlChangePassword, new Button(), 216, 254, 106, 28, "Unlock");
            cmdConfirmUnlock = place(pnlChangePassword, new Button(), 216, 254, 106, 28, "Confirm Pin");
            lblUnlockResult = place(pnlChangePassword, new Label(), 8, 290, 314, 120);

            picServers = info(pnlSettings, 8);
            txtAddServer = place(pnlSettings, new TextBox(), 30, 8, 200, 24);
            cmdAddServer = place(pnlSettings, new Button(), 238, 6, 84, 28, "Add");
            lbServers = place(pnlSettings, new ListBox(), 30, 40, 200, 90);
            cmdRemove = place(pnlSettings, new Button(), 238, 40, 84, 28, "Remove");
            picCloseDesktop = info(pnlSettings, 140);
            chkKeepSignedIn = place(pnlSettings, new CheckBox(), 30, 140, 160, 24, "Log me out after");
            numHours = place(pnlSettings, new NumericUpDown { Minimum = 1, Maximum = 72, Value = 8 }, 194, 140, 50, 24);
            lblHours = place(pnlSettings, new Label(), 250, 144, 72, 20, "hours");
            picMultiMon = info(pnlSettings, 170);
            chkMultiMon = place(pnlSettings, new CheckBox(), 30, 170, 292, 24, "Use all my screens");
            picSkype = info(pnlSettings, 200);
            chkPrepareForLfB = place(pnlSettings, new CheckBox(), 30, 200, 292, 24, "Move Skype to the Terminal Server");
            picSleepTimeOut = info(pnlSettings, 230);
            chkSleepTimeOut = place(pnlSettings, new CheckBox(), 30, 230, 292, 24, "Keep the PC from sleeping");
            picRememberMe = info(pnlSettings, 260);
            chkRememberMe = place(pnlSettings, new CheckBox(), 30, 260, 292, 24, "Remember me");
            picExternalRDP = info(pnlSettings, 290);
            txtExternalRDP = place(pnlSettings, new TextBox(), 30, 290, 292, 24);

            Label[] values = {
                lblOSName = new Label(), lblRDCVersion = new Label(), lblScreenRes = new Label(), lblOfficeVersion = new Label(),
                lblLyncVdiPlugin = new Label(), lblNetworkType = new Label(), lblLocalIp = new Label(), lblGateway = new Label(),
                lblHostName = new Label(), lblExternalIp = new Label(), lblUpTime = new Label(), lblClientUpTime = new Label(),
                lblPingGateway = new Label(), lblPingRemote = new Label() };
            string[] captions = { "OS", "RD client", "Screens", "Office", "Lync VDI plug-in", "Network", "Local IP", "Gateway",
                "Host name", "External IP", "PC uptime", "Client uptime", "Ping gateway", "Ping server" };
            for (int i = 0, y = 8; i < values.Length; y += values[i++].Height + 4)
            {
                place(pnlOSInfo, new Label(), 8, y, 100, 20, captions[i]);
                place(pnlOSInfo, values[i], 110, y, 212, values[i] == lblScreenRes ? 48 : 20);
            }
            place(pnlOSInfo, new Label(), 30, 420, 100, 20, "Web service");
            picWebService = place(pnlOSInfo, new PictureBox(), 8, 420, 16, 16);
            place(pnlOSInfo, new Label(), 190, 420, 100, 20, "RD Web");
            picRDWeb = place(pnlOSInfo, new PictureBox(), 168, 420, 16, 16);

            ttpServers = new ToolTip(components);
            ttpCloseDesktop = new ToolTip(components);
            ttpMultiMon = new ToolTip(components);
            ttpSkype = new ToolTip(components);
            ttpSleepTimeOut = new ToolTip(components);
            ttpRememberMe = new ToolTip(components);
            ttpExternalRDP = new ToolTip(components);
            imlStatus = new ImageList(components);
            imlStatus.Images.Add(statusImage(Color.LimeGreen));
            imlStatus.Images.Add(statusImage(Color.Red));
            ctxTrayMenu = new ContextMenuStrip(components);
            ctxTrayMenu.Items.AddRange(new ToolStripItem[] { mnuOpen = new ToolStripMenuItem("Open"), mnuAbout = new ToolStripMenuItem("About"), mnuExit = new ToolStripMenuItem("Exit") });
            SysTrayIcon = new NotifyIcon(components) { Icon = SystemIcons.Application, Text = "DorlaDex", Visible = true };
            tmrResetPwd = new Timer(components) { Interval = 250 };
            tmrStartOver = new Timer(components) { Interval = 1000 };
            tmrLogout = new Timer(components) { Interval = 60000 };
            tmrLogOSInfo = new Timer(components) { Interval = 10000 };
            bgwOSInfoLog = new BackgroundWorker();
            bgwServerStatus = new BackgroundWorker();

            // Each handler is named control_Event: wire it to that event of that control (FMain_ for the form itself).
            foreach (MethodInfo handler in typeof(FMain).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name.Contains("_") && !m.Name.Contains("<")))
            {
                string[] name = handler.Name.Split('_');
                object control = name[0] == "FMain" ? this : typeof(FMain).GetField(name[0], BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                EventInfo controlEvent = control.GetType().GetEvent(name[1]);
                controlEvent.AddEventHandler(control, Delegate.CreateDelegate(controlEvent.EventHandlerType, this, handler));
            }
        }
    }
}
