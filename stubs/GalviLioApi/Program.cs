// A stand-in for the GalviLio web API, not the real service: it answers acct_pin.php, rule_get.php and
// rule_graph.php from an accounts file, so that DorbeDex's worldwide monitoring runs on this machine.
// DorbeDex reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace GalviLioApi
{
    /// <summary>
    /// Answers the three API calls from the accounts file, which it reads again at every request.
    /// </summary>
    public class ApiServer : IDisposable
    {
        private HttpListener _listener = new HttpListener();
        private string _strAccountsPath;
        private Dictionary<string, string> _pins = new Dictionary<string, string>(); // PIN -> e-mail

        public ApiServer(int iPort, string strAccountsPath)
        {
            _strAccountsPath = strAccountsPath;
            // Requests arrive through the proxy setting for the API's host names, and Mono's HttpListener
            // matches those only with a wildcard prefix, which it binds to every address of this machine:
            // DorbeDex and the tests reach it at 127.0.0.1.
            _listener.Prefixes.Add(string.Format("http://*:{0}/", iPort));
            _listener.Start();
            _listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Answer, null);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            string strPath = context.Request.Url.AbsolutePath;
            string strUser = context.Request.QueryString["user"] ?? string.Empty;
            byte[] body;
            if (strPath.EndsWith("/acct_pin.php"))
            {
                body = Encoding.UTF8.GetBytes(AccountPin(strUser, context.Request.QueryString["password"]));
            }
            else
            {
                XmlElement account = FindAccount(strUser);
                string strPin;
                lock (_pins)
                {
                    _pins.TryGetValue(context.Request.QueryString["pin"] ?? string.Empty, out strPin);
                }
                bool bLoggedOn = account != null && strPin == strUser;
                string strName = context.Request.QueryString["name"];
                List<XmlElement> rules = new List<XmlElement>();
                if (bLoggedOn)
                {
                    foreach (XmlElement rule in account.GetElementsByTagName("rule"))
                    {
                        if (strName == null || rule.GetAttribute("name") == strName)
                        {
                            rules.Add(rule);
                        }
                    }
                }

                if (!bLoggedOn)
                {
                    body = Encoding.UTF8.GetBytes(Error(2, "Invalid PIN"));
                }
                else if (rules.Count == 0)
                {
                    body = Encoding.UTF8.GetBytes(Error(3, "Unknown rule"));
                }
                else if (strPath.EndsWith("/rule_graph.php"))
                {
                    body = Graph(rules, int.Parse(context.Request.QueryString["width"]), int.Parse(context.Request.QueryString["height"]));
                }
                else
                {
                    body = Encoding.UTF8.GetBytes(RuleGet(rules, strName != null, account.GetElementsByTagName("rule").Count));
                }
            }

            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private XmlElement FindAccount(string strEmail)
        {
            XmlDocument accounts = new XmlDocument();
            accounts.XmlResolver = null;
            accounts.Load(_strAccountsPath);
            foreach (XmlElement account in accounts.DocumentElement.GetElementsByTagName("account"))
            {
                if (account.GetAttribute("email") == strEmail)
                {
                    return account;
                }
            }
            return null;
        }

        private string AccountPin(string strEmail, string strPassword)
        {
            XmlElement account = FindAccount(strEmail);
            if (account == null || account.GetAttribute("password") != strPassword)
            {
                return Error(1, "Wrong e-mail address or password");
            }

            string strPin = Guid.NewGuid().ToString("N").Substring(0, 12);
            lock (_pins)
            {
                _pins[strPin] = strEmail;
            }
            return string.Format("<response><code>0</code><result>{0}</result></response>", strPin);
        }

        private static string RuleGet(List<XmlElement> rules, bool bOneRule, int iMaxRules)
        {
            StringBuilder result = new StringBuilder();
            foreach (XmlElement rule in rules)
            {
                result.AppendFormat(bOneRule ? "{0}" : "<item>{0}</item>", string.Format("<name>{0}</name><errors>{1}</errors>",
                    SecurityElement.Escape(rule.GetAttribute("name")), SecurityElement.Escape(rule.GetAttribute("errors"))));
            }
            return string.Format("<response><code>0</code><result>{0}{1}</result></response>",
                bOneRule ? string.Empty : string.Format("<maxrules>{0}</maxrules>", iMaxRules), result);
        }

        private static string Error(int iCode, string strError)
        {
            return string.Format("<response><code>{0}</code><error>{1}</error></response>", iCode, strError);
        }

        // One bar a rule, named: green without errors, red with them
        private static byte[] Graph(List<XmlElement> rules, int iWidth, int iHeight)
        {
            using (Bitmap bitmap = new Bitmap(iWidth, iHeight))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                int iBarHeight = iHeight / rules.Count;
                for (int i = 0; i < rules.Count; i++)
                {
                    bool bErrors = rules[i].GetAttribute("errors") != "0";
                    graphics.FillRectangle(bErrors ? Brushes.Red : Brushes.Green, 0, i * iBarHeight, iWidth, iBarHeight - 2);
                    graphics.DrawString(rules[i].GetAttribute("name"), font, Brushes.White, 2, i * iBarHeight);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    static class Program
    {
        /// <summary>
        /// GalviLioApi PORT ACCOUNTS.xml: answers on PORT until it is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            using (new ApiServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("GalviLio API stand-in on port {0}, accounts in {1}", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
