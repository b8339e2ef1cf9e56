/*
 * Runs the program's window: it builds the status and settings pages in code, loads UserSettings
 * into the settings controls, and starts one of the two monitors. Each monitor raises ResultUpdate
 * on its own thread. Monitor_ResultUpdate moves the event onto the window's thread, where
 * ShowResult updates the status page and the tray icon and warns as WarnOnError asks. Save writes
 * the settings back and restarts the monitoring from them. Closing the window only hides it,
 * unless Exit was chosen, which also disposes the monitors and the log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;

#pragma warning disable 1591

namespace DorbeDex
{
    /// <summary>
    /// The main window: the status and settings pages, and the tray icon.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Owns the tray menu and the NotifyIcon, so Dispose(true) releases both.
        /// </summary>
        private IContainer components;
        internal TabControl tabControl;
        internal TabPage tabPageStatus;
        internal TabPage tabPageSettings;
        internal Label labelResult;
        internal GraphDrawer graphDrawer;
        internal Label labelPeriod;
        internal PictureBox pictureBoxRules;
        internal LinkLabel linkLabelError;
        internal Button buttonPause;
        internal RadioButton radioButtonLocal;
        internal RadioButton radioButtonWorldwide;
        internal TextBox textBoxUrl;
        internal ComboBox comboBoxCheckFrequency;
        internal TextBox textBoxEmail;
        internal TextBox textBoxPassword;
        internal ComboBox comboBoxPeriod;
        internal ComboBox comboBoxDisplayRules;
        internal Button buttonGetRules;
        internal ComboBox comboBoxWarnOnError;
        internal CheckBox checkBoxJoinWMGrid;
        internal CheckBox checkBoxRunOnStartup;
        internal Button buttonSave;
        internal NotifyIcon notifyIcon;
        internal ContextMenuStrip contextMenuTray;
        internal ToolStripMenuItem menuItemOpen;
        internal ToolStripMenuItem menuItemPause;
        internal ToolStripMenuItem menuItemExit;

        // Indexed by UserSettings.MonitorMethod: 0 = local, 1 = WM
        private ITimedMonitor[] _monitors;
        /// <summary>
        /// Set by every ShowResult from the last result, and read by the error link and by a click
        /// on the balloon tip, which share OpenErrorUrl; an empty string means there is no error
        /// page.
        /// </summary>
        private string _strErrorUrl = string.Empty;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The setting labels have no fields: label i sits at y = 11 + i * 27, beside the control
        /// at 8 + i * 27 (for example, "Check every:" at 38 beside the frequency list at 35). The
        /// graph and the period label share (8, 44), and ShowResult makes only one of them visible.
        /// The tray menu's Pause item and the tray icon's double-click reuse the button handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageStatus = new System.Windows.Forms.TabPage();
            this.tabPageSettings = new System.Windows.Forms.TabPage();
            this.labelResult = new System.Windows.Forms.Label();
            this.graphDrawer = new DorbeDex.GraphDrawer();
            this.labelPeriod = new System.Windows.Forms.Label();
            this.pictureBoxRules = new System.Windows.Forms.PictureBox();
            this.linkLabelError = new System.Windows.Forms.LinkLabel();
            this.buttonPause = new System.Windows.Forms.Button();
            this.radioButtonLocal = new System.Windows.Forms.RadioButton();
            this.radioButtonWorldwide = new System.Windows.Forms.RadioButton();
            this.textBoxUrl = new System.Windows.Forms.TextBox();
            this.comboBoxCheckFrequency = new System.Windows.Forms.ComboBox();
            this.textBoxEmail = new System.Windows.Forms.TextBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.comboBoxPeriod = new System.Windows.Forms.ComboBox();
            this.comboBoxDisplayRules = new System.Windows.Forms.ComboBox();
            this.buttonGetRules = new System.Windows.Forms.Button();
            this.comboBoxWarnOnError = new System.Windows.Forms.ComboBox();
            this.checkBoxJoinWMGrid = new System.Windows.Forms.CheckBox();
            this.checkBoxRunOnStartup = new System.Windows.Forms.CheckBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.contextMenuTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemPause = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageStatus);
            this.tabControl.Controls.Add(this.tabPageSettings);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Name = "tabControl";
            // 
            // tabPageStatus
            // 
            this.tabPageStatus.Controls.Add(this.labelResult);
            this.tabPageStatus.Controls.Add(this.graphDrawer);
            this.tabPageStatus.Controls.Add(this.labelPeriod);
            this.tabPageStatus.Controls.Add(this.pictureBoxRules);
            this.tabPageStatus.Controls.Add(this.linkLabelError);
            this.tabPageStatus.Controls.Add(this.buttonPause);
            this.tabPageStatus.Name = "tabPageStatus";
            this.tabPageStatus.Text = "Status";
            // 
            // labelResult
            // 
            this.labelResult.Location = new System.Drawing.Point(8, 8);
            this.labelResult.Name = "labelResult";
            this.labelResult.Size = new System.Drawing.Size(270, 30);
            // 
            // graphDrawer
            // 
            this.graphDrawer.Location = new System.Drawing.Point(8, 44);
            this.graphDrawer.Name = "graphDrawer";
            this.graphDrawer.Size = new System.Drawing.Size(200, 130);
            // 
            // labelPeriod
            // 
            this.labelPeriod.AutoSize = true;
            this.labelPeriod.Location = new System.Drawing.Point(8, 44);
            this.labelPeriod.Name = "labelPeriod";
            this.labelPeriod.Visible = false;
            // 
            // pictureBoxRules
            // 
            this.pictureBoxRules.Location = new System.Drawing.Point(8, 62);
            this.pictureBoxRules.Name = "pictureBoxRules";
            this.pictureBoxRules.Size = new System.Drawing.Size(223, 148);
            this.pictureBoxRules.Visible = false;
            // 
            // linkLabelError
            // 
            this.linkLabelError.AutoSize = true;
            this.linkLabelError.Location = new System.Drawing.Point(8, 218);
            this.linkLabelError.Name = "linkLabelError";
            this.linkLabelError.Text = "Show the error";
            this.linkLabelError.Visible = false;
            this.linkLabelError.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OpenErrorUrl);
            // 
            // buttonPause
            // 
            this.buttonPause.Location = new System.Drawing.Point(8, 240);
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.Size = new System.Drawing.Size(75, 23);
            this.buttonPause.Click += new System.EventHandler(this.buttonPause_Click);
            // 
            // tabPageSettings
            // 
            string[] settingLabels = { "Monitor:", "URL:", "Check every:", "E-mail:", "Password:", "Period:", "Display rules:", "Warn on error:" };
            for (int i = 0; i < settingLabels.Length; i++)
            {
                Label label = new System.Windows.Forms.Label();
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(8, 11 + (i * 27));
                label.Text = settingLabels[i];
                this.tabPageSettings.Controls.Add(label);
            }
            this.tabPageSettings.Controls.Add(this.radioButtonLocal);
            this.tabPageSettings.Controls.Add(this.radioButtonWorldwide);
            this.tabPageSettings.Controls.Add(this.textBoxUrl);
            this.tabPageSettings.Controls.Add(this.comboBoxCheckFrequency);
            this.tabPageSettings.Controls.Add(this.textBoxEmail);
            this.tabPageSettings.Controls.Add(this.textBoxPassword);
            this.tabPageSettings.Controls.Add(this.comboBoxPeriod);
            this.tabPageSettings.Controls.Add(this.comboBoxDisplayRules);
            this.tabPageSettings.Controls.Add(this.buttonGetRules);
            this.tabPageSettings.Controls.Add(this.comboBoxWarnOnError);
            this.tabPageSettings.Controls.Add(this.checkBoxJoinWMGrid);
            this.tabPageSettings.Controls.Add(this.checkBoxRunOnStartup);
            this.tabPageSettings.Controls.Add(this.buttonSave);
            this.tabPageSettings.Name = "tabPageSettings";
            this.tabPageSettings.Text = "Settings";
            // 
            // radioButtonLocal
            // 
            this.radioButtonLocal.Location = new System.Drawing.Point(100, 8);
            this.radioButtonLocal.Name = "radioButtonLocal";
            this.radioButtonLocal.Size = new System.Drawing.Size(70, 21);
            this.radioButtonLocal.Text = "Local";
            // 
            // radioButtonWorldwide
            // 
            this.radioButtonWorldwide.Location = new System.Drawing.Point(175, 8);
            this.radioButtonWorldwide.Name = "radioButtonWorldwide";
            this.radioButtonWorldwide.Size = new System.Drawing.Size(100, 21);
            this.radioButtonWorldwide.Text = "Worldwide";
            // 
            // textBoxUrl
            // 
            this.textBoxUrl.Location = new System.Drawing.Point(100, 35);
            this.textBoxUrl.Name = "textBoxUrl";
            this.textBoxUrl.Size = new System.Drawing.Size(180, 21);
            // 
            // comboBoxCheckFrequency
            // 
            this.comboBoxCheckFrequency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCheckFrequency.Location = new System.Drawing.Point(100, 62);
            this.comboBoxCheckFrequency.Name = "comboBoxCheckFrequency";
            this.comboBoxCheckFrequency.Size = new System.Drawing.Size(180, 21);
            // 
            // textBoxEmail
            // 
            this.textBoxEmail.Location = new System.Drawing.Point(100, 89);
            this.textBoxEmail.Name = "textBoxEmail";
            this.textBoxEmail.Size = new System.Drawing.Size(180, 21);
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(100, 116);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(180, 21);
            // 
            // comboBoxPeriod
            // 
            this.comboBoxPeriod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPeriod.Location = new System.Drawing.Point(100, 143);
            this.comboBoxPeriod.Name = "comboBoxPeriod";
            this.comboBoxPeriod.Size = new System.Drawing.Size(180, 21);
            // 
            // comboBoxDisplayRules
            // 
            this.comboBoxDisplayRules.Location = new System.Drawing.Point(100, 170);
            this.comboBoxDisplayRules.Name = "comboBoxDisplayRules";
            this.comboBoxDisplayRules.Size = new System.Drawing.Size(120, 21);
            // 
            // buttonGetRules
            // 
            this.buttonGetRules.Location = new System.Drawing.Point(225, 169);
            this.buttonGetRules.Name = "buttonGetRules";
            this.buttonGetRules.Size = new System.Drawing.Size(55, 23);
            this.buttonGetRules.Text = "Rules";
            this.buttonGetRules.Click += new System.EventHandler(this.buttonGetRules_Click);
            // 
            // comboBoxWarnOnError
            // 
            this.comboBoxWarnOnError.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxWarnOnError.Location = new System.Drawing.Point(100, 197);
            this.comboBoxWarnOnError.Name = "comboBoxWarnOnError";
            this.comboBoxWarnOnError.Size = new System.Drawing.Size(180, 21);
            // 
            // checkBoxJoinWMGrid
            // 
            this.checkBoxJoinWMGrid.Location = new System.Drawing.Point(8, 224);
            this.checkBoxJoinWMGrid.Name = "checkBoxJoinWMGrid";
            this.checkBoxJoinWMGrid.Size = new System.Drawing.Size(270, 21);
            this.checkBoxJoinWMGrid.Text = "Join the GalviLio grid";
            // 
            // checkBoxRunOnStartup
            // 
            this.checkBoxRunOnStartup.Location = new System.Drawing.Point(8, 251);
            this.checkBoxRunOnStartup.Name = "checkBoxRunOnStartup";
            this.checkBoxRunOnStartup.Size = new System.Drawing.Size(270, 21);
            this.checkBoxRunOnStartup.Text = "Run on startup";
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(205, 278);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // contextMenuTray
            // 
            this.contextMenuTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuItemOpen, this.menuItemPause, this.menuItemExit });
            this.contextMenuTray.Name = "contextMenuTray";
            this.menuItemOpen.Text = "Open";
            this.menuItemOpen.Click += new System.EventHandler(this.menuItemOpen_Click);
            this.menuItemPause.Click += new System.EventHandler(this.buttonPause_Click);
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuTray;
            this.notifyIcon.Icon = System.Drawing.SystemIcons.Information;
            this.notifyIcon.Text = "GalviLio Site Monitor";
            this.notifyIcon.Visible = true;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.menuItemOpen_Click);
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.OpenErrorUrl);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(300, 340);
            this.Controls.Add(this.tabControl);
            this.Icon = System.Drawing.SystemIcons.Information;
            this.Name = "MainForm";
            this.Text = "GalviLio Site Monitor";
            this.ResumeLayout(false);
        }

        public MainForm()
        {
            // The message loop is not running yet, so Refresh paints the splash at once, and it
            // stays up until the end of this constructor.
            SplashWindow splash = new SplashWindow();
            splash.Show();
            splash.Refresh();

            this.InitializeComponent();
            Directory.CreateDirectory(UserSettings.RootPath);

            // Results arrive on timer threads: Monitor_ResultUpdate hands them to the window's thread
            _monitors = new ITimedMonitor[] { LocalMonitoring.Instance, WorldwideMonitoring.Instance };
            foreach (ITimedMonitor monitor in _monitors)
            {
                monitor.ResultUpdate += new EventHandler(Monitor_ResultUpdate);
            }

            UserSettings settings = UserSettings.Instance;
            // The lists are filled before their SelectedIndex is set below, because an index past
            // the items would throw ArgumentOutOfRangeException.
            this.comboBoxCheckFrequency.Items.AddRange(UserSettings.CheckFrequencyOptions.ToArray());
            this.comboBoxPeriod.Items.AddRange(UserSettings.PeriodOptions.ToArray());
            this.comboBoxWarnOnError.Items.AddRange(UserSettings.WarnOnErrorOptions.ToArray());
            // The rules box is editable, so the saved rule name can be shown as text before
            // buttonGetRules_Click loads the real list.
            this.comboBoxDisplayRules.Items.Add(TextResources.GetString("AllRules"));

            // Any value other than "1", empty included, selects local monitoring.
            this.radioButtonLocal.Checked = settings.MonitorMethod != "1";
            this.radioButtonWorldwide.Checked = settings.MonitorMethod == "1";
            this.textBoxUrl.Text = settings.Url;
            this.comboBoxCheckFrequency.SelectedIndex = settings.CheckFrequency;
            this.textBoxEmail.Text = settings.Email;
            this.textBoxPassword.Text = settings.Password;
            this.comboBoxPeriod.SelectedIndex = settings.Period;
            this.comboBoxDisplayRules.Text = settings.DisplayRules;
            this.comboBoxWarnOnError.SelectedIndex = settings.WarnOnError;
            this.checkBoxJoinWMGrid.Checked = settings.JoinWMGrid;
            this.checkBoxRunOnStartup.Checked = settings.RunOnStartup;
            UpdatePauseControls();

            // A first start has nothing to monitor yet
            if (UserSettings.ConfigFileExists)
            {
                StartMonitor();
            }
            else
            {
                this.tabControl.SelectedTab = this.tabPageSettings;
            }

            splash.Close();
        }

        /// <summary>
        /// MonitorMethod must parse to 0 or 1: "1" stops _monitors[0] (local) and starts
        /// _monitors[1] (worldwide), and "0" does the reverse. The other monitor is stopped first,
        /// so only the chosen one is left running.
        /// </summary>
        private void StartMonitor()
        {
            int iMethod = int.Parse(UserSettings.Instance.MonitorMethod);
            _monitors[1 - iMethod].Started = false;
            _monitors[iMethod].Started = true;
        }

        private void Monitor_ResultUpdate(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the same handler on the window's thread without blocking the
                // timer. On that second call InvokeRequired is false and the result is shown.
                this.BeginInvoke(new EventHandler(Monitor_ResultUpdate), sender, e);
                return;
            }

            ShowResult(((ITimedMonitor)sender).LastResult);
        }

        /// <summary>
        /// GlobalState.State chooses the view: in the local state the graph is shown, otherwise the
        /// period and the rule image. NoErrors is only cleared here, never set back.
        /// </summary>
        private void ShowResult(MonitorResult result)
        {
            GlobalState state = GlobalState.Instance;
            bool bLocal = state.State == ProbeState.Local;

            if (!result.Success)
            {
                state.NoErrors = false;
            }

            this.labelResult.Text = result.ResultString;
            this.graphDrawer.Visible = bLocal;
            this.labelPeriod.Visible = !bLocal;
            this.pictureBoxRules.Visible = !bLocal;
            if (bLocal)
            {
                this.graphDrawer.Invalidate();
            }
            else
            {
                this.labelPeriod.Text = UserSettings.Instance.PeriodString;
                this.pictureBoxRules.Image = WorldwideMonitoring.Instance.GetRuleImage(UserSettings.Instance.DisplayRules);
            }

            _strErrorUrl = result.WMErrorUrl;
            this.linkLabelError.Visible = _strErrorUrl != string.Empty;

            // Error while ConsecutiveErrors is above 0. Otherwise Info if no failure has been
            // seen, else Warning: for example, a success after an earlier failure shows the
            // warning icon.
            ToolTipIcon icon = state.ConsecutiveErrors > 0 ? ToolTipIcon.Error : (state.NoErrors ? ToolTipIcon.Info : ToolTipIcon.Warning);
            this.notifyIcon.Icon = icon == ToolTipIcon.Error ? SystemIcons.Error : (icon == ToolTipIcon.Warning ? SystemIcons.Warning : SystemIcons.Information);
            // A tray icon's text holds at most 63 characters
            this.notifyIcon.Text = result.ResultString.Length < 64 ? result.ResultString : result.ResultString.Substring(0, 63);

            if (!result.Success)
            {
                // Index N of UserSettings.WarnOnErrorOptions
                int iWarnOnError = UserSettings.Instance.WarnOnError;
                // WarnOnError 1 shows a balloon, 2 plays a sound, 3 does both, 4 opens the window;
                // 0 and other values warn in no way.
                if (iWarnOnError == 1 || iWarnOnError == 3)
                {
                    // The balloon asks for 10000 ms; clicking it goes to OpenErrorUrl.
                    this.notifyIcon.ShowBalloonTip(10000, this.Text, result.ResultString, icon);
                }
                if (iWarnOnError == 2 || iWarnOnError == 3)
                {
                    SystemSounds.Exclamation.Play();
                }
                if (iWarnOnError == 4)
                {
                    menuItemOpen_Click(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The tray item copies the button's text, so the two always read the same.
        /// </summary>
        private void UpdatePauseControls()
        {
            bool bPaused = GlobalState.Instance.Paused;
            this.buttonPause.Text = TextResources.GetString(bPaused ? "Resume" : "Pause");
            this.menuItemPause.Text = this.buttonPause.Text;
            if (bPaused)
            {
                // On resume the label keeps "Paused" until the next result replaces it.
                this.labelResult.Text = TextResources.GetString("Paused");
            }
        }

        private void buttonPause_Click(object sender, EventArgs e)
        {
            GlobalState.Instance.Paused = !GlobalState.Instance.Paused;
            UpdatePauseControls();
        }

        /// <summary>
        /// The typed e-mail and password go into UserSettings before the rule list is fetched,
        /// without being saved to disk.
        /// </summary>
        private void buttonGetRules_Click(object sender, EventArgs e)
        {
            UserSettings.Instance.Email = this.textBoxEmail.Text;
            UserSettings.Instance.Password = this.textBoxPassword.Text;

            // Items.Clear can reset the box's text, so the chosen rule name is kept and put back
            // after the list is rebuilt.
            string strDisplayRules = this.comboBoxDisplayRules.Text;
            this.comboBoxDisplayRules.Items.Clear();
            this.comboBoxDisplayRules.Items.Add(TextResources.GetString("AllRules"));
            this.comboBoxDisplayRules.Items.AddRange(WorldwideMonitoring.Instance.GetAllRules().ToArray());
            this.comboBoxDisplayRules.Text = strDisplayRules;
        }

        /// <summary>
        /// StartMonitor reads MonitorMethod, so it must come after the settings are stored. A list
        /// with nothing selected stores -1.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            UserSettings settings = UserSettings.Instance;
            settings.MonitorMethod = this.radioButtonWorldwide.Checked ? "1" : "0";
            settings.Url = this.textBoxUrl.Text;
            settings.CheckFrequency = this.comboBoxCheckFrequency.SelectedIndex;
            settings.Email = this.textBoxEmail.Text;
            settings.Password = this.textBoxPassword.Text;
            settings.Period = this.comboBoxPeriod.SelectedIndex;
            settings.DisplayRules = this.comboBoxDisplayRules.Text;
            settings.WarnOnError = this.comboBoxWarnOnError.SelectedIndex;
            settings.JoinWMGrid = this.checkBoxJoinWMGrid.Checked;
            settings.RunOnStartup = this.checkBoxRunOnStartup.Checked;
            settings.SaveSettings();
            settings.UpdateRunOnStartupKey();

            StartMonitor();
            this.tabControl.SelectedTab = this.tabPageStatus;
        }

        private void OpenErrorUrl(object sender, EventArgs e)
        {
            if (_strErrorUrl != string.Empty)
            {
                // Process.Start hands the URL to the shell, which opens it with the default
                // handler.
                Process.Start(_strErrorUrl);
            }
        }

        private void menuItemOpen_Click(object sender, EventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            // Exit must be set before Close, or OnFormClosing would cancel the close and only hide
            // the window.
            GlobalState.Instance.Exit = true;
            this.Close();
        }

        /// <summary>
        /// base.OnFormClosing runs after Cancel is set, so FormClosing subscribers already see the
        /// cancelled close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window only hides it to the tray
            if (!GlobalState.Instance.Exit)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The icon is hidden first so it does not stay in the tray after the process ends. The
            // settings are saved last, after the monitors and the log are disposed.
            this.notifyIcon.Visible = false;
            LocalMonitoring.Instance.Dispose();
            WorldwideMonitoring.Instance.Dispose();
            LocalLog.Instance.Dispose();
            UserSettings.Instance.SaveSettings();
            base.OnFormClosed(e);
        }
    }
}
