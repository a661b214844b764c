using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace TongueIME.Tests
{
    public class ImeFormTests
    {
        public ImeFormTests() { TestEnv.Reset(); }

        static ImeForm Open(bool tray = false)
        {
            // Takes the logged-in name from AuthClient, so callers must log in first.
            ImeForm form = new ImeForm(tray, AuthClient.Username);
            form.Show();
            // The window's own start of the model finishes before the test goes on, so that
            // closing the window stops the stand-in it launched.
            Assert.True(LocalModel.EnsureStarted());
            return form;
        }

        static bool ModelAnswers()
        {
            try
            {
                // Any WebException, including a refused connection, counts as not answering.
                using (WebClient web = new WebClient()) web.DownloadString("http://127.0.0.1:8766/health");
                return true;
            }
            catch (WebException) { return false; }
        }

        [Fact]
        public void Writing_gets_the_local_models_translation_and_counts_it()
        {
            TestEnv.LoggedIn();
            using (ImeForm form = Open())
            {
                form.target.SelectedIndex = 1;
                form.input.Text = "你好";
                // Translation arrives asynchronously after the text changes, so Pump waits up to
                // 90 seconds for output.
                Assert.True(TestEnv.Pump(() => form.output.Text.Length > 0, 90));
                Assert.Equal("[ja] 你好", form.output.Text);
                form.Close();
            }
            // Exactly one translation was counted for this account.
            Assert.Equal(1, UserStore.GetUserBySid(UserStore.CurrentSid).Translations);
            // The stand-in LocalModel launched ends with the window.
            Assert.True(TestEnv.Pump(() => !ModelAnswers(), 10));
        }

        [Fact]
        public void Nothing_is_sent_while_this_pcs_user_is_blocked_or_the_login_is_past_its_grace()
        {
            TestEnv.LoggedIn();
            using (ImeForm form = Open())
            {
                // Override 2 blocks this Windows account in UserStore while the server login stays
                // valid.
                UserStore.SetUserOverride(UserStore.CurrentSid, 2);
                form.input.Text = "你好";
                form.Translate();
                Assert.Contains("已停用", form.message.Text);
                UserStore.SetUserOverride(UserStore.CurrentSid, 0);
                // With the block lifted, a grace end in the past is the only reason left to
                // refuse.
                AuthClient.GraceUntil = DateTime.Now.AddMinutes(-1);
                form.Translate();
                Assert.Contains("没连上授权服务器", form.message.Text);
                Assert.Equal("", form.output.Text);
                form.Close();
            }
            // Neither refused attempt was counted, so the count stays at zero.
            Assert.Equal(0, UserStore.GetUserBySid(UserStore.CurrentSid).Translations);
        }

        [Fact]
        public void A_login_the_server_cut_off_is_locked_in_the_window_with_the_servers_reason()
        {
            string name = TestEnv.LoggedIn();
            using (ImeForm form = Open())
            {
                AuthStore.SetDisabled(name, true);
                // The lock is also shown in a message box, which the user closes.
                Timer answer = new Timer { Interval = 200 };
                answer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) dialog.Close();
                };
                answer.Start();
                // Allows up to 25 seconds for the window to notice the disabled account and show
                // the server's reason.
                Assert.True(TestEnv.Pump(() => form.message.Text.Contains("账号已停用"), 25));
                answer.Stop();
                Assert.Contains("已锁定", form.status.Text);
                // The locked window has removed the saved session, so a restart would not log back
                // in.
                Assert.False(File.Exists(AuthClient.SessionPath));
                form.input.Text = "你好";
                form.Translate();
                Assert.Contains("账号已停用", form.message.Text);
                Assert.Equal("", form.output.Text);
                form.Close();
            }
        }

        [Fact]
        public void Status_line_and_announcement_follow_the_login_and_the_store()
        {
            string name = TestEnv.LoggedIn();
            using (ImeForm form = Open())
            {
                Assert.Contains(name, form.status.Text);
                Assert.Contains(AuthClient.ExpiresAt, form.status.Text);
                // Reset deleted the store, so there is no announcement yet and the notice is
                // hidden.
                Assert.False(form.notice.Visible);
                UserStore.SetAnnouncement("今晚维护");
                // RefreshStatus rereads the store, which is where the new announcement is picked
                // up.
                form.RefreshStatus();
                Assert.True(form.notice.Visible);
                Assert.Contains("今晚维护", form.notice.Text);
                form.Close();
            }
        }

        [Fact]
        public void Log_out_ends_the_session_on_the_server_and_closes_the_window()
        {
            string name = TestEnv.LoggedIn();
            ImeForm form = Open();
            TestEnv.ButtonOf(form, "退出登录").PerformClick();
            // Logging out disposes the window, which is why it is not in a using block.
            Assert.True(TestEnv.Pump(() => form.IsDisposed));
            Assert.False(AuthClient.LoggedIn);
            Assert.False(File.Exists(AuthClient.SessionPath));
            // The server no longer lists any device for the account.
            Assert.Equal("—", AuthStore.OnlineDevices(name));
        }

        [Fact]
        public void Tray_start_keeps_the_window_hidden_until_the_icon_shows_it()
        {
            TestEnv.LoggedIn();
            using (ImeForm form = Open(tray: true))
            {
                // Lets pending messages from Show run, so a hidden window is not merely one that
                // has not appeared yet.
                Application.DoEvents();
                Assert.False(form.Visible);
                Assert.True(form.trayIcon.Visible);
                // The first item of the tray menu brings the window up.
                form.trayIcon.ContextMenuStrip.Items[0].PerformClick();
                Assert.True(form.Visible);
                form.Close();
            }
        }
    }
}
