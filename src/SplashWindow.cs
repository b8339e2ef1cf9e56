/*
 * Holds the splash form, the monitoring modes, the shared runtime state and the local uptime
 * graph. GlobalState is a lazily created singleton. Its State decides which monitor Paused
 * restarts and whether GraphDrawer paints. Any change of State or of the user settings resets its
 * error counters. GraphDrawer reads 72 hourly values from the local log each time it paints.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Resources;

#pragma warning disable 1591

namespace DorbeDex
{
    public class SplashWindow : Form
    {
        private IContainer components;
        private Label labelVersion;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SplashWindow));
            this.labelVersion = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.BackColor = System.Drawing.Color.FromArgb(238, 238, 238);
            this.labelVersion.Location = new System.Drawing.Point(71, 31);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(40, 13);
            this.labelVersion.TabIndex = 0;
            this.labelVersion.Text = "1.0.0.0";
            // 
            // SplashWindow
            // 
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(198, 250);
            this.Controls.Add(this.labelVersion);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SplashWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public SplashWindow()
        {
            this.InitializeComponent();

            // Replaces the designer placeholder with the running application's product version, as
            // read by UserSettings.
            this.labelVersion.Text = UserSettings.MonitorVersion;
        }
    }

    /// <summary>
    /// The monitoring modes: checking the site from this computer, or through GalviLio's worldwide probes.
    /// </summary>
    public enum ProbeState
    {
        Local,
        WorldWide
    }

    /// <summary>
    /// Maintains the state of the applcation during runtime.
    /// </summary>
    public class GlobalState
    {
        private static GlobalState _instance;

        private int _iConsecutiveErrors = 0;
        private bool _bPaused = false;
        private bool _bExit = false;
        private ProbeState _state;
        private bool _bNoErrors = true;

        /// <summary>
        /// Creating the state also creates UserSettings if needed, which loads the settings file.
        /// From then on every settings change clears both error fields, so counts do not carry over
        /// from the previous settings.
        /// </summary>
        private GlobalState()
        {
            UserSettings.Instance.SettingsChange += new EventHandler(Instance_SettingsChange);
        }

        private void Instance_SettingsChange(object sender, EventArgs e)
        {
            this.ConsecutiveErrors = 0;
            _bNoErrors = true;
        }

        /// <summary>
        /// Gets the single class instance.
        /// </summary>
        public static GlobalState Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GlobalState();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Gets or sets whether site monitoring is paused.
        /// </summary>
        public bool Paused
        {
            get { return _bPaused; }
            set
            {
                _bPaused = value;

                // Pausing stops both monitors, whichever is active. Setting Started to false only
                // clears the flag: each timer keeps ticking but skips its check. Touching Instance
                // creates a monitor that does not exist yet.
                if (_bPaused)
                {
                    LocalMonitoring.Instance.Started = false;
                    WorldwideMonitoring.Instance.Started = false;
                }
                else
                {
                    // Resuming restarts only the monitor for the current mode. Its Started setter
                    // sets State again, which resets the counters, and runs one check at once.
                    switch (_state)
                    {
                        case ProbeState.Local:
                            LocalMonitoring.Instance.Started = true;
                            break;
                        case ProbeState.WorldWide:
                            WorldwideMonitoring.Instance.Started = true;
                            break;
                        default:
                            break;
                    }
                }                
            }
        }

        /// <summary>
        /// Gets or sets the current monitoring mode.
        /// </summary>
        public ProbeState State
        {
            get { return _state; }
            set 
            {
                _state = value;
                // A mode switch starts error counting afresh, so counts from the other monitor
                // never carry over.
                this.ConsecutiveErrors = 0;
                this._bNoErrors = true;
            }
        }

        /// <summary>
        /// Gets or sets the number of consecutive rule errors (for tooltip icons).
        /// </summary>
        public int ConsecutiveErrors
        {
            get { return _iConsecutiveErrors; }
            set { _iConsecutiveErrors = value; }
        }

        /// <summary>
        /// Gets or sets whether there are any rule errors.
        /// </summary>
        public bool NoErrors
        {
            get { return _bNoErrors; }
            set { _bNoErrors = value; }
        }

        /// <summary>
        /// Gets or sets whether the application needs to exit.
        /// </summary>
        public bool Exit
        {
            get { return _bExit; }
            set { _bExit = value; }
        }
    }

    /// <summary>
    /// Custom panel which displays the site uptime graph. Used by MainForm for local monitoring.
    /// </summary>
    public class GraphDrawer : Panel
    {
        public GraphDrawer() : base()
        {
            // User painting with optimized double buffering, done entirely in WM_PAINT, keeps the
            // graph from flickering on repaint.
            this.SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }

        /// <summary>
        /// Updates the graph - this delegate also used by <see cref="MainForm"/>.
        /// </summary>
        /// <param name="graphics">The graphics surface on which the graph is to be drawn.</param>
        public delegate void UpdateGraphDelegate(Graphics graphics);

        private void UpdateGraph(Graphics graphics)
        {
            // Painting must run on the UI thread. A call from another thread is re-issued there
            // through Invoke, and this call then returns.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateGraphDelegate(UpdateGraph), graphics);
                return;
            }
            
            this.BackgroundImage = null;
            this.BackColor = Color.White;

            Font font = new Font("Arial", 6);

            // DRAW PREAMBLE
            for (int i = 0; i < 5; i++)
            {
                // Five grid lines from 0% to 100%, 25 px apart, measured up from a baseline 15 px
                // above the bottom. For a height of 150 they fall at y = 135, 110, 85, 60 and 35,
                // and each label sits 6 px above its line.
                int y = this.Size.Height - (i * 25) - 15;
                graphics.DrawString(string.Format("{0}%", i * 25), font, Brushes.Black, 10, y - 6);
                graphics.DrawLine(Pens.LightGray, 30, y, 172, y);
            }
            font.Dispose();

            int graphHeight = 100;
            List<float> fUptime = LocalLog.Instance.UptimeLast72Hours(UserSettings.Instance.Url);
            for (int i = 0; i < 72; i++)
            {
                // Index 0 is the current hour. Hour i ago is drawn at column 71 - i, so the newest
                // bar is at x = 172, the oldest at x = 30, two pixels apart.
                int x = (71 - i);

                float fHeight = fUptime[i];

                // Uptime is a fraction from 0 to 1 scaled to 100 px, which matches the 100% grid
                // line, so 0.75 gives a 75 px bar. Hours without entries count as 0.
                int y = (int) (fHeight * graphHeight);

                graphics.DrawLine(Pens.Orange, 30+(x*2), this.Size.Height - 15 - y, 30+(x*2), this.Size.Height - 15);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The graph is drawn only in local mode; otherwise only the base painting runs.
            if (GlobalState.Instance.State == ProbeState.Local)
                UpdateGraph(e.Graphics);
            base.OnPaint(e);
        }
    }
}
