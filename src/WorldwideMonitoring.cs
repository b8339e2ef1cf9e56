/*
 * Checks the user's rules through a remote web API on a five-minute timer and turns each XML
 * answer into a MonitorResult that listeners pick up through ResultUpdate. Every request needs a
 * PIN. The PIN is fetched lazily from the stored email and password and cleared whenever the user
 * settings change, so the next request logs in again. WMAPIWrapper does all HTTP: it buffers each
 * body in memory and returns null on any failure, which callers turn into an empty result. Rule
 * counts also feed GlobalState.ConsecutiveErrors, which in turn decides whether a result carries
 * an error link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Resources;
using System.Xml;

namespace DorbeDex
{
    /// <summary>
    /// Singleton class controlling interaction with GalviLio.com worldwide probes. Also fires the ResultUpdate event.
    /// </summary>
    public class WorldwideMonitoring : IDisposable, ITimedMonitor
    {
        public event EventHandler ResultUpdate;

        private static WorldwideMonitoring _instance;
        /// <summary>
        /// Empty means not logged in; the PIN property fills it on demand.
        /// </summary>
        private string _strPIN = string.Empty;

        private bool _bStarted;
        /// <summary>
        /// Set for the duration of CheckURL, so a timer tick that arrives during a check is skipped
        /// rather than overlapping it.
        /// </summary>
        private bool _bChecking;
        private System.Timers.Timer _timer;

        private MonitorResult _lastResult;

        /// <summary>
        /// Gets the single class instance.
        /// </summary>
        public static WorldwideMonitoring Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WorldwideMonitoring();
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
                    // Setting the mode resets GlobalState's error counters before the first check.
                    // The check runs at once on the caller's thread instead of waiting up to five
                    // minutes for the timer.
                    GlobalState.Instance.State = ProbeState.WorldWide;
                    _timer_Elapsed(this, null);
                }
            }
        }

        /// <summary>
        /// Gets whether the user has logged into his/her userid and password.
        /// </summary>
        public bool LoggedIn
        {
            get { return _strPIN != string.Empty; }
        }

        private string PIN
        {
            get
            {
                // Logs in only when no PIN is held and a network is up. A failed login leaves the
                // PIN empty, so the next access tries again.
                if (!LoggedIn && InternetConnection.Connected)
                {
                    _strPIN = RetrievePIN(UserSettings.Instance.Email, UserSettings.Instance.Password);
                }

                return _strPIN;
            }
        }

        private WorldwideMonitoring()
        {
            _timer = new System.Timers.Timer();
            // 300000 ms is five minutes. The timer runs from construction, and its ticks do
            // nothing until Started is set.
            _timer.Interval = 300000;
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);

            _bStarted = false;
            _bChecking = false;

            // Clears the PIN on any settings change so that new credentials take effect.
            UserSettings.Instance.SettingsChange += new EventHandler(UserSettings_Changed);
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_bChecking)
            {
                // A result is only published after a real check; skipped ticks fire no
                // ResultUpdate.
                if (_bStarted && InternetConnection.Connected)
                {
                    try
                    {
                        _lastResult = CheckURL(UserSettings.Instance.Url);
                    }
                    finally
                    {
                        // Clears the guard even if CheckURL throws, so one failed check cannot
                        // block all later ticks.
                        _bChecking = false;
                    }
                    OnResultUpdate();
                }
            }
        }

        private MonitorResult CheckURL(string strURL)
        {
            _bChecking = true;

            MonitorResult lastResult = new MonitorResult();
            lastResult.RuleErrors = 0;

            // Reading PIN may make a login request first.
            string strPIN = PIN;
            if (strPIN == string.Empty)
            {
                lastResult.ResultString = TextResources.GetString("LogonFailure");
                _bChecking = false;
                return lastResult;
            }

            // Check to see whether we're checking ALL rules or not.
            string strURLToCheck = string.Empty;
            // The all-rules choice is stored as the localized AllRules text, so it is matched by
            // that text. Any other value is sent as a single rule name.
            if (UserSettings.Instance.DisplayRules == TextResources.GetString("AllRules"))
            {
                strURLToCheck = string.Format("http://api.galvilio.com/1.3/rule_get.php?user={0}&pin={1}", Uri.EscapeDataString(UserSettings.Instance.Email), strPIN);
            }
            else
            {
                strURLToCheck = string.Format("http://api.galvilio.com/1.3/rule_get.php?user={0}&pin={1}&name={2}", Uri.EscapeDataString(UserSettings.Instance.Email), strPIN, Uri.EscapeDataString(UserSettings.Instance.DisplayRules));
            }

            XmlDocument ruleXmlDoc = WMAPIWrapper.GetWMResponseXml(strURLToCheck);
            // A failed request or unreadable XML returns a result with Success false and an empty
            // ResultString; ResultUpdate still fires.
            if (ruleXmlDoc == null)
            {
                _bChecking = false;
                return lastResult;
            }
            
            // Only a code of 0 is read as rule data. For any other code the answer's error text
            // becomes the result string.
            if (ruleXmlDoc.DocumentElement["code"].InnerText == "0")
            {
                int iRuleErrors = 0;
                // An answer with maxrules is read as a list of item elements, each with its own
                // errors count. Example: items with errors 0, 3 and 1 give RuleErrors 2 and
                // ConsecutiveErrors 3.
                if (ruleXmlDoc.DocumentElement["result"]["maxrules"] != null)
                {
                    int iConsecutiveErrors = 0;
                    XmlNodeList ruleNodes = ruleXmlDoc.DocumentElement.GetElementsByTagName("item");
                    foreach (XmlNode ruleNode in ruleNodes)
                    {
                        int iErrors = 0;

                        if (ruleNode["errors"] != null)
                        {

                            try
                            {
                                iErrors = int.Parse(ruleNode["errors"].InnerText);
                            }
                            catch
                            {
                                // An unreadable count is logged and treated as 0 errors.
                                Console.WriteLine("Warning! Error during intParse in CheckURL Worldwide monitoring. (Tried to parse {0})", ruleNode["errors"].InnerText);
                            }

                            if (iErrors != 0)
                            {
                                lastResult.RuleErrors++;

                                // Only the first failing rule gets a link, and only when the
                                // previous check left ConsecutiveErrors at 0. So the link comes
                                // with the first failure after a clean run or a reset.
                                if (lastResult.WMErrorUrl == string.Empty && GlobalState.Instance.ConsecutiveErrors == 0)
                                {
                                    lastResult.WMErrorUrl = string.Format("http://www.galvilio.com/status.php?vrule={0}&{1}", Uri.EscapeDataString(ruleNode["name"].InnerText), UserSettings.WMUrlExtension);
                                }
                            }
                            // The largest per-rule count, not the sum, becomes the
                            // consecutive-error figure.
                            iConsecutiveErrors = Math.Max(iConsecutiveErrors, iErrors);
                        }

                        iRuleErrors += iErrors;
                    }
                    GlobalState.Instance.ConsecutiveErrors = iConsecutiveErrors;
                }
                else if (ruleXmlDoc.DocumentElement["result"]["errors"] != null)
                {
                    // Otherwise a single errors value covers the whole answer. Any nonzero count
                    // is reported as one failing rule, and the count itself becomes
                    // ConsecutiveErrors. An unreadable count stays 0.
                    lastResult.RuleErrors = 0;

                    try
                    {
                        iRuleErrors = int.Parse(ruleXmlDoc.DocumentElement["result"]["errors"].InnerText);
                    }
                    catch
                    {
                    }

                    if (iRuleErrors != 0)
                    {
                        lastResult.RuleErrors = 1;

                        if (GlobalState.Instance.ConsecutiveErrors == 0)
                        {
                            // Using UserSettings.WMUrlExtension ensures that usage is recorded on GalviLio's end.
                            lastResult.WMErrorUrl = string.Format("http://www.galvilio.com/status.php?vrule={0}&{1}", Uri.EscapeDataString(UserSettings.Instance.DisplayRules), UserSettings.WMUrlExtension);
                        }
                    }

                    GlobalState.Instance.ConsecutiveErrors = iRuleErrors;
                }

                // With RuleErrors 2 the text is the number 2, a space and the localized Errors
                // word.
                lastResult.ResultString = lastResult.RuleErrors == 0 ? TextResources.GetString("Okay") : string.Format("{0} {1}", lastResult.RuleErrors, TextResources.GetString("Errors"));
            }
            else
            {
                lastResult.ResultString = ruleXmlDoc.DocumentElement["error"].InnerText;
            }

            // Success follows from the text alone: it is true only when the Okay text was set.
            lastResult.Success = lastResult.ResultString == TextResources.GetString("Okay");

            _bChecking = false;
            return lastResult;
        }

        private void OnResultUpdate()
        {
            if (ResultUpdate != null)
            {
                ResultUpdate(this, new EventArgs());
            }
        }

        private string RetrievePIN(string strEmailAddress, string strPassword)
        {
            // Email and password are escaped into the query string. The answer's result element
            // holds the PIN. Any failure yields an empty string, which callers read as not logged
            // in.
            string strUrlToCheck = string.Format("http://galvilio.com/api/1.3/acct_pin.php?user={0}&password={1}", Uri.EscapeDataString(strEmailAddress), Uri.EscapeDataString(strPassword));

            XmlDocument xmlDoc = WMAPIWrapper.GetWMResponseXml(strUrlToCheck);
            if (xmlDoc == null)
            {
                return string.Empty;
            }

            XmlElement node = xmlDoc.DocumentElement["result"];
            if (node != null)
            {
                return node.InnerText;
            }

            return string.Empty;
        }

        private void UserSettings_Changed(object sender, EventArgs e)
        {
            // If the user setings are changed, consider us no longer logged in
            _strPIN = string.Empty;
        }

        /// <summary>
        /// Get images of the rules visualised in graph form for the reporting period defined in <see cref="UserSettings"/>
        /// </summary>
        /// <param name="strRuleName">The name of the rule to check.</param>
        /// <returns>An image showing the results for the past week.</returns>
        public Image GetRuleImage(string strRuleName)
        {
            // Reading PIN comes first; with no PIN the method returns null without asking for a
            // graph.
            string strPIN = PIN;

            string strRuleString = string.Empty;

            if (strPIN == string.Empty)
            {
                return null;
            }

            // An empty name or the AllRules text leaves out the name filter, so the request
            // carries no name parameter.
            if (strRuleName != string.Empty &&
                strRuleName != TextResources.GetString("AllRules"))
            {
                strRuleString = string.Format("&name={0}", Uri.EscapeDataString(strRuleName));
            }

            // Start and end dates come as yyyy-MM-dd strings for the reporting period chosen in
            // the settings.
            List<string> strStartEnd = UserSettings.Instance.PeriodStartEnd;

            // The dummy value is Environment.TickCount, which changes between calls, so successive
            // requests use different URLs.
            string strURLToCheck = string.Format("http://api.galvilio.com/1.3/rule_graph.php?user={0}&pin={1}&type=avail{2}&start_date={3}&end_date={4}&height=148&width=223&bgcolor=ffffff&dummy={5}", Uri.EscapeDataString(UserSettings.Instance.Email), strPIN, strRuleString, strStartEnd[0], strStartEnd[1], Environment.TickCount);

            Stream stream = WMAPIWrapper.GetWMResponseStream(strURLToCheck);

            Image image = null;

            try
            {
                // If the request failed, the stream is null. Image.FromStream then throws, as it
                // does for data that is not an image, and null is returned.
                image = Image.FromStream(stream);
            }
            catch
            {
               // Catch bad images
            }

            return image;
        }        

        /// <summary>
        /// Gets a list of all rules associated with the userid/password in <see cref="UserSettings"/>.
        /// </summary>
        /// <returns>A list of rule names.</returns>
        public List<string> GetAllRules()
        {
            List<string> strRules = new List<string>();

            string strPIN = PIN;

            if (strPIN == string.Empty)
            {
                return strRules;
            }

            string strURLToCheck = string.Format("http://api.galvilio.com/1.3/rule_get.php?user={0}&pin={1}", Uri.EscapeDataString(UserSettings.Instance.Email), strPIN);

            // Run the check
            XmlDocument ruleXmlDoc = WMAPIWrapper.GetWMResponseXml(strURLToCheck);
            if (ruleXmlDoc == null)
            {
                return strRules;
            }

            // Collects the text of every name element anywhere in the answer, in document order.
            XmlNodeList ruleNodes = ruleXmlDoc.DocumentElement.GetElementsByTagName("name");
            for (int i=0; i<ruleNodes.Count; i++)
            {
                strRules.Add(ruleNodes[i].InnerText);
            }

            return strRules;
        }

        /// <summary>
        /// Stops and releases the worldwide checking timer.
        /// </summary>
        public void Dispose()
        {
            // Guarded so that a second call does nothing. Detaching the handler and disabling the
            // timer stop further ticks before it is released.
            if (_timer != null)
            {
                _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                _timer.Enabled = false;
                _timer.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>
    /// The result of one site check, by either monitor.
    /// </summary>
    public class MonitorResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Strings default to empty, which CheckURL relies on when it tests WMErrorUrl against
        /// string.Empty.
        /// </summary>
        public string ResultString { get; set; } = string.Empty;
        public int RuleErrors { get; set; }
        public string WMErrorUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// A monitor that checks the site on a timer and reports each result (used by <see cref="MainForm"/>).
    /// </summary>
    public interface ITimedMonitor
    {
        event EventHandler ResultUpdate;
        MonitorResult LastResult { get; }
        bool Started { get; set; }
    }

    /// <summary>
    /// Tells whether this computer is connected to a network.
    /// </summary>
    public static class InternetConnection
    {
        public static bool Connected
        {
            // Reports whether any network interface is up, not whether the API can be reached.
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }

    /// <summary>
    /// Reads the answers of the GalviLio web API.
    /// </summary>
    public static class WMAPIWrapper
    {
        /// <summary>
        /// Gets the body of an HTTP GET, or null when the request fails.
        /// </summary>
        public static Stream GetWMResponseStream(string strUrl)
        {
            try
            {
                // The body is copied into memory and rewound, so the caller can read it after the
                // response is disposed here.
                using (WebResponse response = WebRequest.Create(strUrl).GetResponse())
                {
                    MemoryStream stream = new MemoryStream();
                    response.GetResponseStream().CopyTo(stream);
                    stream.Position = 0;
                    return stream;
                }
            }
            catch (Exception exc)
            {
                // Every error is logged and turned into null, including HTTP answers that
                // GetResponse throws on.
                Console.WriteLine("Error requesting {0}: {1}", strUrl, exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets the body of an HTTP GET as XML, or null when the request or the XML fails.
        /// </summary>
        public static XmlDocument GetWMResponseXml(string strUrl)
        {
            Stream stream = GetWMResponseStream(strUrl);
            if (stream == null)
            {
                return null;
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, DTDs and other external resources referenced by the answer are
                // not fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(stream);
                return xmlDoc;
            }
            catch (XmlException exc)
            {
                // Only XML parse errors are caught here; request errors were already handled by
                // GetWMResponseStream.
                Console.WriteLine("Error reading {0}: {1}", strUrl, exc.Message);
                return null;
            }
        }
    }
}
