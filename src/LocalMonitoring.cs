using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.IO;
using System.Net;
using System.Resources;
using System.Security.Cryptography;
using System.Xml;

namespace DorbeDex
{
    /// <summary>
    /// Singleton class representing a log (maintains 72hrs) of the site's previous availability. Used for LocalMonitoring graphs.
    /// </summary>
    public class LocalLog : IDisposable
    {
        private static LocalLog _instance;

        /// <summary>
        /// Gets the single class instance.
        /// </summary>
        public static LocalLog Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalLog();
                }
                return _instance;
            }
        }

        private LocalLog()
        {
            LoadLog(UserSettings.LogfilePath);
        }

        private List<LogEntry> _entries = new List<LogEntry>();
        private int _logLimit = 72; // Hours

        /// <summary>
        /// Gets uptime for the past 72 hours
        /// </summary>
        /// <returns>A list of integers representing uptime over the past 72 hours</returns>
        public List<float> UptimeLast72Hours(string strUrl)
        {
            List<float> fUptime = new List<float>();
            List<LogEntry> entriesToDelete = new List<LogEntry>();

            // Go through the entries and massage the data a tiny bit.

            // Get rid of any entries which are too old
            Console.Write("Log entry housekeeping ... ");
            foreach (LogEntry entry in _entries)
            {
                TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - entry.Time.Ticks);
                if ((Math.Floor(diff.TotalHours)) > _logLimit)
                {
                    Console.WriteLine("Adding entry to delete list: {0}, {1}, {2} > {3}", entry.Time.ToString(), entry.Url, Math.Floor(diff.TotalHours), _logLimit);
                    entriesToDelete.Add(entry);
                }
            }

            foreach (LogEntry entry in entriesToDelete)
            {
                Console.WriteLine("Deleting entry: {0}, {1}", entry.Time.ToString(), entry.Url);
                _entries.Remove(entry);
            }
            Console.WriteLine("Done");
            entriesToDelete.Clear();

            // Loop through our log from hour 1 to hour 72, looking for log entries for that hour to build
            // up a list of uptimes

            for (int iHour = 0; iHour < _logLimit; iHour++)
            {
                int iCurrentHourCount = 0;
                int iCurrentHourDownCount = 0;
                foreach (LogEntry entry in _entries)
                {
                    if (entry.Url != strUrl) continue;

                    TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - entry.Time.Ticks);
                    if ((Math.Floor(diff.TotalHours) == iHour))
                    {
                        iCurrentHourCount++;

                        if (!entry.Success)
                        {
                            iCurrentHourDownCount++;
                        }
                    }
                }

                if (iCurrentHourCount > 0)
                    fUptime.Add(1 - (((float) (iCurrentHourDownCount)) / iCurrentHourCount));
                else
                    fUptime.Add(0);
            }

            
            return fUptime;
        }

        /// <summary>
        /// Adds a log entry.
        /// </summary>
        /// <param name="strUrl">The URL that was being monitored.</param>
        /// <param name="bSuccess">Whether the rule check was successful.</param>
        /// <param name="strLogString">The text output of the check.</param>
        public void AddEntry(string strUrl, bool bSuccess, string strLogString)
        {
            // We ignore the case where the URl is a zero length string
            if (strUrl == string.Empty)
            {
                return;
            }

            LogEntry entry = new LogEntry(strUrl, bSuccess, strLogString);
            _entries.Add(entry);
        }

        /// <summary>
        /// Loads the log from the 'preferences' directory.
        /// </summary>
        /// <param name="strPath">The file path of the log file.</param>
        public void LoadLog(string strPath)
        {
            int iLogEntryCount = 0;

            try
            {
                XmlDocument xmlLog = new XmlDocument();
                xmlLog.XmlResolver = null;
                xmlLog.Load(strPath);

                iLogEntryCount = int.Parse(xmlLog.DocumentElement.Attributes["Count"].InnerText);

                for (int i = 0; i < iLogEntryCount; i++)
                {
                    string strEntryNodeName = string.Format("Entry{0}", i);

                    XmlElement xmlElem = xmlLog.DocumentElement[strEntryNodeName];

                    // Test the entry element
                    if (xmlElem != null)
                    {
                        DateTime time = DateTime.FromBinary(long.Parse(xmlElem["Time"].InnerText));
                        string strUrl = xmlElem["Url"].InnerText;
                        bool bSuccess = bool.Parse(xmlElem["Success"].InnerText);
                        string strLogString = xmlElem["String"].InnerText;

                        LogEntry entry = new LogEntry(time, strUrl, bSuccess, strLogString);

                        _entries.Add(entry);
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error loading log: {0}", exc.Message);
            }
        }

        /// <summary>
        /// Saves the log to a file in the preferences directory.
        /// </summary>
        /// <param name="strPath">The filepath to save to.</param>
        public void SaveLog(string strPath)
        {
            XmlTextWriter writer = new XmlTextWriter(strPath, null);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("LogEntries");
            writer.WriteStartAttribute("Count");
            writer.WriteString(_entries.Count.ToString());
            writer.WriteEndAttribute();

            int iCount = 0;
            foreach (LogEntry entry in _entries)
            {
                writer.WriteStartElement(string.Format("Entry{0}", iCount));

                writer.WriteStartElement("Time");
                writer.WriteString(entry.Time.ToBinary().ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("Url");
                writer.WriteString(entry.Url);
                writer.WriteEndElement();

                writer.WriteStartElement("Success");
                writer.WriteString(entry.Success.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("String");
                writer.WriteString(entry.LogString);
                writer.WriteEndElement();

                writer.WriteEndElement();

                iCount++;
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Saves the log.
        /// </summary>
        public void Dispose()
        {
            SaveLog(UserSettings.LogfilePath);
        }
    }

    /// <summary>
    /// Singleton class representing 'persistent' user settings stored in preferences directory as an XML file.
    /// </summary>
    public class UserSettings : IDisposable
    {
        /// <summary>
        /// Triggers as SettingsChange event handler.
        /// </summary>
        public event EventHandler SettingsChange;
        private static UserSettings _instance;

        private static string _strWMID = "GalviLio Site Monitor";
        private static string _strWMVersion = System.Windows.Forms.Application.ProductVersion;
        private static string _strWMUrlExtension = string.Format("m=PARTNER_ID&c=winapp&v={0}", _strWMVersion); 
        private static string _strWMRegkeyName = "GalviLio Site Monitor";
        private static string _strRootPath = string.Format(@"{0}\{1}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _strWMRegkeyName);
        private static string _strPreferencesPath = string.Format(@"{0}\WMSettings.xml", _strRootPath);
        private static string _strLogPath = string.Format(@"{0}\WMLog.xml", _strRootPath);

        private DateTime _lastVersionCheck;
        private string _strMonitorMethod;
        private string _strUrl;
        private string _strEmail;
        private string _strPassword;
        private int _iPeriod;
        private int _iCheckFrequency;
        private string _strDisplayRules;
        private int _iWarnOnError;
        private bool _bJoinWMGrid;
        private bool _bRunOnStartup;

        /// <summary>
        /// Gets a list of reporting periods.
        /// </summary>
        public static List<string> PeriodOptions
        {
            get
            {
                List<string> result = new List<string>();
                result.Add(TextResources.GetString("PeriodOption1"));
                result.Add(TextResources.GetString("PeriodOption2"));
                result.Add(TextResources.GetString("PeriodOption3"));
                result.Add(TextResources.GetString("PeriodOption4"));
                result.Add(TextResources.GetString("PeriodOption5"));
                return result;
            }
        }

        /// <summary>
        /// Gets a list of warning program available to warn the user on an error.
        /// </summary>
        public static List<string> WarnOnErrorOptions
        {
            get
            {
                List<string> result = new List<string>();
                result.Add(TextResources.GetString("WarnOnErrorOption1"));
                result.Add(TextResources.GetString("WarnOnErrorOption2"));
                result.Add(TextResources.GetString("WarnOnErrorOption3"));
                result.Add(TextResources.GetString("WarnOnErrorOption4"));
                result.Add(TextResources.GetString("WarnOnErrorOption5"));
                return result;
            }
        }

        /// <summary>
        /// Gets a list of possible check frequencies.
        /// </summary>
        public static List<string> CheckFrequencyOptions
        {
            get
            {
                List<string> result = new List<string>();
                result.Add(TextResources.GetString("CheckFrequencyOption1"));
                result.Add(TextResources.GetString("CheckFrequencyOption2"));
                result.Add(TextResources.GetString("CheckFrequencyOption3"));
                result.Add(TextResources.GetString("CheckFrequencyOption4"));
                result.Add(TextResources.GetString("CheckFrequencyOption5"));
                return result;
            }
        }

        /// <summary>
        /// Gets the version of this application, and is seen on the Galvilio stats.
        /// </summary>
        public static string MonitorVersion
        {
            get { return _strWMVersion; }
        }

        /// <summary>
        /// Gets the string used in URL to identify this application.
        /// </summary>
        public static string WMUrlExtension
        {
            get { return _strWMUrlExtension; }
        }

        /// <summary>
        /// Gets this application's registry key name.
        /// </summary>
        public static string WMRegkeyName
        {
            get { return _strWMRegkeyName; }
        }

        /// <summary>
        /// Gets whether the config file exists on disk.
        /// </summary>
        public static bool ConfigFileExists
        {
            get { return File.Exists(_strPreferencesPath); }
        }

        /// <summary>
        /// Gets the root path of the application directory in the user's preserved settings.
        /// </summary>
        public static string RootPath
        {
            get { return _strRootPath; }
        }

        /// <summary>
        /// Gets the full path of the logfile.
        /// </summary>
        public static string LogfilePath
        {
            get { return _strLogPath; }
        }


        /// <summary>
        /// Gets or sets the last version check.
        /// </summary>
        public DateTime LastVersionCheck
        {
            get { return _lastVersionCheck; }
            set { _lastVersionCheck = value; }
        }

        /// <summary>
        /// Gets or sets the monitoring method.
        /// </summary>
        public string MonitorMethod
        {
            get { return _strMonitorMethod; }
            set
            {
                _strMonitorMethod = value;
                OnSettingsChange();
            }
        }
        /// <summary>
        /// Gets or sets the URL to monitor.
        /// </summary>
        public string Url
        {
            get { return _strUrl; }
            set
            {
                _strUrl = value;
                OnSettingsChange();
            }
        }
        /// <summary>
        /// Gets or sets the check frequency.
        /// </summary>
        public int CheckFrequency
        {
            get { return _iCheckFrequency; }
            set
            {
                _iCheckFrequency = value;
                OnSettingsChange();
            }
        }
        /// <summary>
        /// Gets or sets the email address of the account to use.
        /// </summary>
        public string Email
        {
            get { return _strEmail; }
            set
            {
                _strEmail = value;
                OnSettingsChange();
            }
        }
        /// <summary>
        /// Gets or sets the password of the account to use.
        /// </summary>
        public string Password
        {
            get { return _strPassword; }
            set
            {
                _strPassword = value;
                OnSettingsChange();
            }
        }

        /// <summary>
        /// Gets or sets the reporting period.
        /// </summary>
        public int Period
        {
            get { return _iPeriod; }
            set
            {
                _iPeriod = value;
                OnSettingsChange();
            }
        }

        /// <summary>
        /// Gets the current reporting period as a verbose string.
        /// </summary>
        public string PeriodString
        {
            get { return PeriodOptions[_iPeriod]; }
        }

        /// <summary>
        /// Gets the start and end date of the current rule reporting period.
        /// </summary>
        public List<string> PeriodStartEnd
        {
            get
            {
                DateTime start = DateTime.Now, end = DateTime.Now;

                switch (_iPeriod)
                {
                    // Last 7 days
                    case 1:
                        start = new DateTime(DateTime.Now.Ticks - (7 * TimeSpan.TicksPerDay));
                        break;

                    // Last 30 days
                    case 2:
                        start = new DateTime(DateTime.Now.Ticks - (30 * TimeSpan.TicksPerDay));
                        break;

                    // This month
                    case 3:
                        start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                        break;

                    case 4:
                        // Last month
                        DateTime lastMonth = DateTime.Now.AddMonths(-1);
                        int iDaysInMonth = DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month);

                        start = new DateTime(lastMonth.Year, lastMonth.Month, 1);
                        end = new DateTime(lastMonth.Year, lastMonth.Month, iDaysInMonth);
                        break;
                }

                List<string> result = new List<string>();
                result.Add(string.Format("{0:yyyy-MM-dd}", start));
                result.Add(string.Format("{0:yyyy-MM-dd}", end));

                return result;
            }
        }

        /// <summary>
        /// Gets or sets the rules to display.
        /// </summary>
        public string DisplayRules
        {
            set 
            {
                _strDisplayRules = value;
                OnSettingsChange();
            }
            get { return _strDisplayRules; }
        }

        /// <summary>
        /// Gets or sets the warning mode.
        /// </summary>
        public int WarnOnError
        {
            get { return _iWarnOnError; }
            set 
            {
                _iWarnOnError = value;
                OnSettingsChange();
            }
        }

        /// <summary>
        /// Gets or sets whether the user joins the WM Grid.
        /// </summary>
        public bool JoinWMGrid
        {
            get { return _bJoinWMGrid; }
            set
            {
                _bJoinWMGrid = value;
                OnSettingsChange();
            }
        }

        /// <summary>
        /// Gets or sets whether we run on startup.
        /// </summary>
        public bool RunOnStartup
        {
            get { return _bRunOnStartup; }
            set
            {
                _bRunOnStartup = value;
                OnSettingsChange();
            }
        }

        /// <summary>
        /// Gets the single class instance.
        /// </summary>
        public static UserSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UserSettings();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Edit the registry to ensure the application runs on windows start.
        /// </summary>
        public void UpdateRunOnStartupKey()
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (RunOnStartup)
                key.SetValue(WMRegkeyName, string.Format("\"{0}\"", System.Reflection.Assembly.GetExecutingAssembly().Location));
            else if (key.GetValue(WMRegkeyName) != null)
                key.DeleteValue(WMRegkeyName);

            key.Close();
        }

        /// <summary>
        /// Saves the settings to file (on exit).
        /// </summary>
        public void SaveSettings()
        {
            SaveSettings(_strPreferencesPath);
        }

        private UserSettings()
        {
            LoadSettings(_strPreferencesPath);
        }

        // The only 'event wiring' concerned with the UserSettings is the registry key, which in not welcome in this class.
        private void OnSettingsChange()
        {
            if (SettingsChange != null)
            {
                SettingsChange(this, new EventArgs());
            }
        }

        private void LoadSettings(string strPath)
        {
            // Default values:
            _strMonitorMethod = "0";       // 0 = local, 1 = WM
            _strUrl  = string.Empty;       // default to blank
            _iCheckFrequency = 1;          // 1 minute
            _strEmail = string.Empty;
            _strPassword = string.Empty;
            _iPeriod = 0;                  // Today
            _strDisplayRules = TextResources.GetString("AllRules");
            _iWarnOnError = 1;             // Show balloon tip on error.
            _bJoinWMGrid = true;
            _bRunOnStartup = true;

            // Override the defaults if the user's settings are found:

            try
            {
                XmlElement xmlElem = null;

                XmlDocument xmlSettings = new XmlDocument();
                xmlSettings.XmlResolver = null;
                xmlSettings.Load(strPath);

                xmlElem = xmlSettings.DocumentElement["MonitorMethod"];
                if (xmlElem != null) _strMonitorMethod = xmlElem.InnerText;

                xmlElem = xmlSettings.DocumentElement["Url"];
                if (xmlElem != null) _strUrl = xmlElem.InnerText;

                xmlElem = xmlSettings.DocumentElement["CheckFrequency"];
                if (xmlElem != null) _iCheckFrequency = int.Parse(xmlElem.InnerText);

                xmlElem = xmlSettings.DocumentElement["Email"];
                if (xmlElem != null) _strEmail = xmlElem.InnerText;

                xmlElem = xmlSettings.DocumentElement["Password"];
                if (xmlElem != null)
                {
                    try
                    {
                        _strPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(xmlElem.InnerText), null, DataProtectionScope.CurrentUser));
                    }
                    catch
                    {
                        // Settings saved before the password was protected hold it as plain text
                        _strPassword = xmlElem.InnerText;
                    }
                }

                xmlElem = xmlSettings.DocumentElement["Period"];
                if (xmlElem != null) _iPeriod = int.Parse(xmlElem.InnerText);

                xmlElem = xmlSettings.DocumentElement["DisplayRules"];
                if (xmlElem != null) _strDisplayRules = xmlElem.InnerText;

                xmlElem = xmlSettings.DocumentElement["WarnOnError"];
                if (xmlElem != null) _iWarnOnError = int.Parse(xmlElem.InnerText);

                xmlElem = xmlSettings.DocumentElement["JoinWMGrid"];
                if (xmlElem != null) _bJoinWMGrid = bool.Parse(xmlElem.InnerText);

                xmlElem = xmlSettings.DocumentElement["RunOnStartup"];
                if (xmlElem != null) _bRunOnStartup = bool.Parse(xmlElem.InnerText);
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine("Error loading settings: {0}", ex.Message);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error loading settings: {0}", exc.Message);
            }
        }

        private void SaveSettings(string strPath)
        {
            XmlTextWriter writer = new XmlTextWriter(strPath, null);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            
            writer.WriteStartElement("Settings");

            writer.WriteStartElement("MonitorMethod");
            writer.WriteString(_strMonitorMethod);
            writer.WriteEndElement();

            writer.WriteStartElement("Url");
            writer.WriteString(_strUrl);
            writer.WriteEndElement();

            writer.WriteStartElement("CheckFrequency");
            writer.WriteString(_iCheckFrequency.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("Email");
            writer.WriteString(_strEmail);
            writer.WriteEndElement();

            writer.WriteStartElement("Password");
            writer.WriteString(Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_strPassword), null, DataProtectionScope.CurrentUser)));
            writer.WriteEndElement();

            writer.WriteStartElement("Period");
            writer.WriteString(_iPeriod.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("DisplayRules");
            writer.WriteString(_strDisplayRules);
            writer.WriteEndElement();

            writer.WriteStartElement("WarnOnError");
            writer.WriteString(_iWarnOnError.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("JoinWMGrid");
            writer.WriteString(_bJoinWMGrid.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("RunOnStartup");
            writer.WriteString(_bRunOnStartup.ToString());
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }


        public void Dispose()
        {
            SaveSettings(_strPreferencesPath);
        }
    }

    /// <summary>
    /// Singleton class checking the site from this computer. Also fires the ResultUpdate event.
    /// </summary>
    public class LocalMonitoring : IDisposable, ITimedMonitor
    {
        public event EventHandler ResultUpdate;

        private static LocalMonitoring _instance;
        private static int[] _checkFrequencySeconds = { 30, 60, 300, 900, 3600 };

        private bool _bStarted;
        private System.Timers.Timer _timer;

        private MonitorResult _lastResult;

        /// <summary>
        /// Gets the single class instance.
        /// </summary>
        public static LocalMonitoring Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalMonitoring();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The result of the most recent site check.
        /// </summary>
        public MonitorResult LastResult
        {
            get { return _lastResult; }
        }

        /// <summary>
        /// Gets or sets whether the application is monitoring a site.
        /// </summary>
        public bool Started
        {
            get { return _bStarted; }
            set
            {
                _bStarted = value;

                // If we've started, then perform a check
                if (_bStarted)
                {
                    GlobalState.Instance.State = ProbeState.Local;
                    _timer_Elapsed(this, null);
                }
            }
        }

        private LocalMonitoring()
        {
            _timer = new System.Timers.Timer();
            UserSettings_Changed(this, null);
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);

            UserSettings.Instance.SettingsChange += new EventHandler(UserSettings_Changed);
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_bStarted)
            {
                _lastResult = CheckURL(UserSettings.Instance.Url);
                LocalLog.Instance.AddEntry(UserSettings.Instance.Url, _lastResult.Success, _lastResult.ResultString);
                OnResultUpdate();
            }
        }

        private MonitorResult CheckURL(string strURL)
        {
            MonitorResult lastResult = new MonitorResult();

            try
            {
                // Answers other than 2xx (after redirects) throw a WebException
                WebRequest.Create(strURL).GetResponse().Close();
                lastResult.Success = true;
                lastResult.ResultString = TextResources.GetString("Okay");
                GlobalState.Instance.ConsecutiveErrors = 0;
            }
            catch (Exception exc)
            {
                lastResult.ResultString = exc.Message;
                GlobalState.Instance.ConsecutiveErrors++;
            }

            return lastResult;
        }

        private void OnResultUpdate()
        {
            if (ResultUpdate != null)
            {
                ResultUpdate(this, new EventArgs());
            }
        }

        private void UserSettings_Changed(object sender, EventArgs e)
        {
            // The check frequency is an index into UserSettings.CheckFrequencyOptions
            _timer.Interval = _checkFrequencySeconds[UserSettings.Instance.CheckFrequency] * 1000;
        }

        /// <summary>
        /// Stops and releases the local checking timer.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                UserSettings.Instance.SettingsChange -= new EventHandler(UserSettings_Changed);
                _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                _timer.Enabled = false;
                _timer.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>
    /// A single check of the site, as kept in the <see cref="LocalLog"/>.
    /// </summary>
    public class LogEntry
    {
        public LogEntry(string strUrl, bool bSuccess, string strLogString)
            : this(DateTime.Now, strUrl, bSuccess, strLogString)
        {
        }

        public LogEntry(DateTime time, string strUrl, bool bSuccess, string strLogString)
        {
            Time = time;
            Url = strUrl;
            Success = bSuccess;
            LogString = strLogString;
        }

        public DateTime Time { get; private set; }
        public string Url { get; private set; }
        public bool Success { get; private set; }
        public string LogString { get; private set; }
    }

    /// <summary>
    /// Gives the application's texts from TextResources.resx.
    /// </summary>
    public static class TextResources
    {
        private static ResourceManager _resources = new ResourceManager("DorbeDex.TextResources", typeof(TextResources).Assembly);

        public static string GetString(string strName)
        {
            return _resources.GetString(strName);
        }
    }
}
