using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The program's singletons are shared by every test
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeDex.Tests
{
    /// <summary>
    /// Starts the program in this process as a new start would: fresh singletons over the files on disk.
    /// </summary>
    static class Host
    {
        public static readonly string SettingsPath = UserSettings.RootPath + @"\WMSettings.xml";
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static MainForm Start()
        {
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            foreach (Type type in new[] { typeof(LocalMonitoring), typeof(WorldwideMonitoring), typeof(LocalLog), typeof(GlobalState), typeof(UserSettings) })
            {
                FieldInfo instance = type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
                if (instance.GetValue(null) is ITimedMonitor)
                {
                    ((IDisposable)instance.GetValue(null)).Dispose();
                }
                instance.SetValue(null, null);
            }

            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Chooses local monitoring of the URL on the settings page and saves.
        /// </summary>
        public static void SaveLocal(MainForm form, string strUrl, int iCheckFrequency, int iWarnOnError)
        {
            form.tabControl.SelectedTab = form.tabPageSettings;
            form.radioButtonLocal.Checked = true;
            form.textBoxUrl.Text = strUrl;
            form.comboBoxCheckFrequency.SelectedIndex = iCheckFrequency;
            form.comboBoxWarnOnError.SelectedIndex = iWarnOnError;
            form.buttonSave.PerformClick();
        }

        /// <summary>
        /// Lets the window take what the monitors' timers hand it until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int iSeconds)
        {
            DateTime end = DateTime.Now.AddSeconds(iSeconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }
    }

    /// <summary>
    /// A web site on this machine that answers every request with Status.
    /// </summary>
    class Site : IDisposable
    {
        private HttpListener _listener = new HttpListener();
        public readonly string Url = string.Format("http://127.0.0.1:{0}/", Host.FreePort());
        public int Status = 200;
        public string Body = string.Empty;
        public int Requests;

        public Site()
        {
            // A wildcard also takes the requests sent to it as a proxy
            _listener.Prefixes.Add(Url.Replace("127.0.0.1", "*"));
            _listener.Start();
            _listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = _listener.EndGetContext(result);
                Interlocked.Increment(ref Requests);
                context.Response.StatusCode = Status;
                byte[] body = Encoding.UTF8.GetBytes(Body);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                _listener.BeginGetContext(Answer, null);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
