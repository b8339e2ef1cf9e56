/*
 * Runs the main form in worldwide mode against a local ApiServer that answers from a temporary
 * accounts XML file. WebRequest.DefaultWebProxy is pointed at the server, so every web request
 * goes there. Each test gets a fresh server, port and accounts file, and Dispose puts the previous
 * proxy back. SaveWorldwide fills the settings page and presses Save, which runs a rule check at
 * once. The tests then read the result label, the error link, the tray icon and the rules graph,
 * or rewrite the account to change what the next check sees.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using GalviLioApi;
using Xunit;

namespace DorbeDex.Tests
{
    /// <summary>
    /// Worldwide monitoring through the GalviLio API stand-in, reached as the proxy.
    /// </summary>
    public class WorldwideJobTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the path and the port already
        /// exist when the server is built.
        /// </summary>
        private string _strAccountsPath = Path.GetTempFileName();
        /// <summary>
        /// This keeps the process-wide default proxy so that Dispose can restore it for other
        /// tests.
        /// </summary>
        private IWebProxy _proxy = WebRequest.DefaultWebProxy;
        private ApiServer _api;
        private int _iPort = Host.FreePort();

        public WorldwideJobTests()
        {
            WriteAccount(2);
            _api = new ApiServer(_iPort, _strAccountsPath);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _iPort);
            // Deleting the settings file gives each test a first start.
            File.Delete(Host.SettingsPath);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _proxy;
            _api.Dispose();
            File.Delete(_strAccountsPath);
        }

        private void WriteAccount(int iShopErrors)
        {
            // Home always reports no errors and Shop reports the given count, so passing 0 makes
            // every rule clean.
            File.WriteAllText(_strAccountsPath, string.Format("<accounts><account email=\"me@example.com\" password=\"secret\">" +
                "<rule name=\"Home\" errors=\"0\" /><rule name=\"Shop\" errors=\"{0}\" /></account></accounts>", iShopErrors));
        }

        private static void SaveWorldwide(MainForm form, string strPassword, string strDisplayRules)
        {
            form.tabControl.SelectedTab = form.tabPageSettings;
            form.radioButtonWorldwide.Checked = true;
            form.textBoxEmail.Text = "me@example.com";
            form.textBoxPassword.Text = strPassword;
            form.comboBoxDisplayRules.Text = strDisplayRules;
            form.comboBoxWarnOnError.SelectedIndex = 0;
            // Save runs the check at once, so its result can be read straight after.
            form.buttonSave.PerformClick();
        }

        [Fact]
        public void RuleCheckShowsTheErrorsAndTheirLinkAndAWrongPasswordFailsLogon()
        {
            using (MainForm form = Host.Start())
            {
                SaveWorldwide(form, "secret", "All rules");
                // With the account from the constructor, Shop has errors, so the label shows an
                // error count, the link points to Shop's status page and the tray shows the error
                // icon.
                Assert.Equal("1 errors", form.labelResult.Text);
                Assert.True(form.linkLabelError.Visible);
                Assert.StartsWith("http://www.galvilio.com/status.php?vrule=Shop&", WorldwideMonitoring.Instance.LastResult.WMErrorUrl);
                Assert.Same(SystemIcons.Error, form.notifyIcon.Icon);

                // A wrong password shows the logon failure text and hides the error link.
                SaveWorldwide(form, "wrong", "All rules");
                Assert.Equal(TextResources.GetString("LogonFailure"), form.labelResult.Text);
                Assert.False(form.linkLabelError.Visible);

                // A reply that lacks its code fails that check alone, not the checks after it
                using (Site site = new Site())
                {
                    site.Body = "<response><result>1</result></response>";
                    // Routing requests to this site returns a reply with no code, so that save
                    // throws. Pointing the proxy back at the server then shows the next check
                    // succeeds.
                    WebRequest.DefaultWebProxy = new WebProxy(site.Url);
                    Assert.Throws<NullReferenceException>(() => SaveWorldwide(form, "secret", "All rules"));
                }
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _iPort);
                SaveWorldwide(form, "secret", "All rules");
                Assert.Equal("1 errors", form.labelResult.Text);
            }
        }

        [Fact]
        public void RulesButtonFillsTheChoiceAndOneChosenRuleIsReadAlone()
        {
            using (MainForm form = Host.Start())
            {
                form.textBoxEmail.Text = "me@example.com";
                form.textBoxPassword.Text = "secret";
                // The button asks the server for the account's rules and fills the choice with
                // "All rules" followed by each rule name in order.
                form.buttonGetRules.PerformClick();
                Assert.Equal(new[] { "All rules", "Home", "Shop" }, form.comboBoxDisplayRules.Items.Cast<string>());

                // Choosing Home alone reads only that rule, whose count is 0, so the result is
                // Okay even though Shop has errors.
                SaveWorldwide(form, "secret", "Home");
                Assert.Equal("Okay", form.labelResult.Text);
            }
        }

        [Fact]
        public void StatusPageShowsTheGraphOfTheChosenRulesForThePeriod()
        {
            using (MainForm form = Host.Start())
            {
                // Index 1 of the period list appears on the status page as "Last 7 days" after
                // saving.
                form.comboBoxPeriod.SelectedIndex = 1;
                SaveWorldwide(form, "secret", "Shop");
                Assert.Equal("Last 7 days", form.labelPeriod.Text);
                // The graph image shown is 223 by 148 pixels.
                Bitmap graph = (Bitmap)form.pictureBoxRules.Image;
                Assert.Equal(new Size(223, 148), graph.Size);
                // The stand-in draws one bar a rule asked for: red for Shop's errors
                Assert.Equal(Color.Red.ToArgb(), graph.GetPixel(200, 100).ToArgb());
            }
        }

        [Fact]
        public void ErrorsClearedByTheNextTimedCheckLeaveOnlyAWarning()
        {
            using (MainForm form = Host.Start())
            {
                SaveWorldwide(form, "secret", "All rules");
                // Rewriting the account with no errors makes the next check clean.
                WriteAccount(0);
                // What the five-minute timer does
                typeof(WorldwideMonitoring).GetMethod("_timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(WorldwideMonitoring.Instance, new object[] { null, null });
                // The timer handler is called directly with a null sender and null arguments. The
                // clean result shows Okay, but the errors seen earlier leave the warning icon.
                Assert.Equal("Okay", form.labelResult.Text);
                Assert.Same(SystemIcons.Warning, form.notifyIcon.Icon);
            }
        }
    }
}
