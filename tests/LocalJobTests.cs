/*
 * Drives the monitor's main form end to end against a local test site. Each test starts the form
 * through Host, saves settings, and then reads back labels, the tray icon, the registry run value,
 * the settings file and the XML log. The tests share files on disk and the LocalMonitoring,
 * WorldwideMonitoring, LocalLog and UserSettings instances. Several of them delete the settings
 * file first to get a first-start state. A check runs as soon as local settings are saved, and
 * later checks follow the chosen frequency.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace DorbeDex.Tests
{
    public class LocalJobTests
    {
        [Fact]
        public void FirstStartShowsTheSplashVersionThenTheSettingsPage()
        {
            // With no settings file the start counts as a first start, which sends the form to the
            // settings page with neither monitor started.
            File.Delete(Host.SettingsPath);
            Assert.Null(SingleInstanceApp.RunningInstance());
            using (SplashWindow splash = new SplashWindow())
            {
                Assert.Equal(UserSettings.MonitorVersion, splash.Controls["labelVersion"].Text);
            }

            using (MainForm form = Host.Start())
            {
                // The splash window must be closed by the time Host.Start returns.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), open => open is SplashWindow);
                Assert.Same(form.tabPageSettings, form.tabControl.SelectedTab);
                Assert.False(LocalMonitoring.Instance.Started || WorldwideMonitoring.Instance.Started);
            }
        }

        [Fact]
        public void SettingsAreSavedWithTheRunKeyAndShownAtTheNextStart()
        {
            File.Delete(Host.SettingsPath);
            using (Site site = new Site())
            {
                using (MainForm form = Host.Start())
                {
                    form.textBoxEmail.Text = "me@example.com";
                    form.textBoxPassword.Text = "secret";
                    // Index 3 of the period list reads back as "This month" at the next start.
                    form.comboBoxPeriod.SelectedIndex = 3;
                    form.comboBoxDisplayRules.Text = "Shop";
                    form.checkBoxJoinWMGrid.Checked = false;
                    form.checkBoxRunOnStartup.Checked = true;
                    // Passing 2 and 0 here reads back as "5 minutes" and "Do nothing" at the next
                    // start, because the last save below uses the same values.
                    Host.SaveLocal(form, site.Url, 2, 0);
                    // The password must not appear as plain text in the settings file, yet the
                    // next start shows it again, so it is kept in another form.
                    Assert.DoesNotContain("secret", File.ReadAllText(Host.SettingsPath));
                    // Checking the run-on-startup box adds this value under the current user's run
                    // key when saving, and clearing it and saving again removes the value.
                    Assert.NotNull(Registry.CurrentUser.OpenSubKey(Host.RunKey).GetValue("GalviLio Site Monitor"));
                    Assert.Same(form.tabPageStatus, form.tabControl.SelectedTab);

                    form.checkBoxRunOnStartup.Checked = false;
                    Host.SaveLocal(form, site.Url, 2, 0);
                    Assert.Null(Registry.CurrentUser.OpenSubKey(Host.RunKey).GetValue("GalviLio Site Monitor"));
                }

                // A second start reads the saved file, so the local radio button, the URL and
                // every choice come back, and local monitoring starts without a save.
                using (MainForm form = Host.Start())
                {
                    Assert.True(form.radioButtonLocal.Checked);
                    Assert.Equal(site.Url, form.textBoxUrl.Text);
                    Assert.Equal("5 minutes", form.comboBoxCheckFrequency.Text);
                    Assert.Equal("me@example.com", form.textBoxEmail.Text);
                    Assert.Equal("secret", form.textBoxPassword.Text);
                    Assert.Equal("This month", form.comboBoxPeriod.Text);
                    Assert.Equal("Shop", form.comboBoxDisplayRules.Text);
                    Assert.Equal("Do nothing", form.comboBoxWarnOnError.Text);
                    Assert.False(form.checkBoxJoinWMGrid.Checked);
                    Assert.False(form.checkBoxRunOnStartup.Checked);
                    Assert.True(LocalMonitoring.Instance.Started);
                }
            }
        }

        [Fact]
        public void LocalCheckRunsAtOnceThenEveryPeriodAndLogsEachResult()
        {
            using (Site site = new Site())
            using (MainForm form = Host.Start())
            {
                site.Status = 500;
                // The first check runs at once on save, so the 500 shows without any waiting.
                Host.SaveLocal(form, site.Url, 0, 0);
                Assert.Contains("500", form.labelResult.Text);

                site.Status = 200;
                // The next timed check sees 200. Two requests, one failed and one okay, give an
                // uptime of 1 / 2 = 0.5 as the first value for the last 72 hours.
                Host.WaitFor(() => form.labelResult.Text == "Okay", 40);
                Assert.Equal(2, site.Requests);
                Assert.Equal(0.5f, LocalLog.Instance.UptimeLast72Hours(site.Url)[0]);
                // Errors since the start leave a warning
                Assert.Same(SystemIcons.Warning, form.notifyIcon.Icon);
            }
        }

        [Fact]
        public void GraphDrawsTheLast72HoursOfTheLogKeptAcrossStarts()
        {
            string strUrl = "http://example.com/";
            File.Delete(Host.SettingsPath);
            // Entry times are DateTime.ToBinary values. The first entry is 2 hours old, and the
            // second is 100 hours old, which is outside the 72-hour window.
            File.WriteAllText(UserSettings.LogfilePath, string.Format(
                "<LogEntries Count=\"2\"><Entry0><Time>{0}</Time><Url>{2}</Url><Success>True</Success><String>Okay</String></Entry0>" +
                "<Entry1><Time>{1}</Time><Url>{2}</Url><Success>True</Success><String>Okay</String></Entry1></LogEntries>",
                DateTime.Now.AddHours(-2).ToBinary(), DateTime.Now.AddHours(-100).ToBinary(), strUrl));

            using (MainForm form = Host.Start())
            using (Bitmap bitmap = new Bitmap(200, 130))
            {
                // The graph draws the log entries for the URL held in UserSettings, so the URL is
                // set directly instead of being saved.
                UserSettings.Instance.Url = strUrl;
                form.graphDrawer.DrawToBitmap(bitmap, new Rectangle(0, 0, 200, 130));
                // Hour N is the bar at x = 30 + (71 - N) * 2, 100 pixels high at full uptime
                Assert.Equal(Color.Orange.ToArgb(), bitmap.GetPixel(168, 20).ToArgb());
                // For the entry 2 hours old, x = 30 + (71 - 2) * 2 = 168 is orange, while x = 166
                // belongs to hour 3, which has no entry.
                Assert.NotEqual(Color.Orange.ToArgb(), bitmap.GetPixel(166, 20).ToArgb());

                // Exit writes the log, and a count of 1 shows that the entry 100 hours old is
                // dropped when saving.
                form.menuItemExit.PerformClick();
            }

            XmlDocument log = new XmlDocument();
            log.Load(UserSettings.LogfilePath);
            Assert.Equal("1", log.DocumentElement.GetAttribute("Count"));
        }

        [Fact]
        public void PauseStopsAndResumeRestartsTheMonitor()
        {
            using (Site site = new Site())
            using (MainForm form = Host.Start())
            {
                Host.SaveLocal(form, site.Url, 1, 0);
                // Pause stops the local monitor, shows the paused text and renames the tray menu
                // item to Resume.
                form.buttonPause.PerformClick();
                Assert.False(LocalMonitoring.Instance.Started);
                Assert.Equal("Monitoring is paused", form.labelResult.Text);
                Assert.Equal("Resume", form.menuItemPause.Text);

                // Resuming runs a check at once, so the site has seen two requests: the check on
                // save and this one.
                form.buttonPause.PerformClick();
                Assert.True(LocalMonitoring.Instance.Started);
                Assert.Equal(2, site.Requests);
                Assert.Equal("Okay", form.labelResult.Text);
            }
        }

        [Fact]
        public void FailedChecksSetTheTrayIconAndWarnAsChosen()
        {
            using (Site site = new Site())
            using (MainForm form = Host.Start())
            {
                site.Status = 500;
                // With a 500 and the warn choice given as 4, the tray icon becomes the error icon
                // and its text names the status.
                Host.SaveLocal(form, site.Url, 1, 4);
                Assert.Same(SystemIcons.Error, form.notifyIcon.Icon);
                Assert.Contains("500", form.notifyIcon.Text);

                // "Open the main window"
                form.Hide();
                // With that warn choice, setting Started to true while the form is hidden brings
                // the form back into view.
                LocalMonitoring.Instance.Started = true;
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void CloseHidesToTheTrayAndExitSavesSettingsAndLog()
        {
            File.Delete(Host.SettingsPath);
            File.Delete(UserSettings.LogfilePath);
            using (Site site = new Site())
            using (MainForm form = Host.Start())
            {
                Host.SaveLocal(form, site.Url, 1, 0);
                // Close only hides the form to the tray and leaves it undisposed.
                form.Close();
                Assert.False(form.Visible || form.IsDisposed);

                // Deleting the settings file here shows that exit writes it again. The log written
                // at exit holds the check made on save.
                File.Delete(Host.SettingsPath);
                form.menuItemExit.PerformClick();
                Assert.True(form.IsDisposed);
                Assert.True(File.Exists(Host.SettingsPath));

                XmlDocument log = new XmlDocument();
                log.Load(UserSettings.LogfilePath);
                Assert.Equal(site.Url, log.DocumentElement["Entry0"]["Url"].InnerText);
            }
        }
    }
}
