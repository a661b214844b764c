/*
 * Exercises AuthClient against the AuthServer that TestEnv starts and the accounts in AuthStore.
 * It covers logging in through the window, refusal codes, registration, offline accounts and their
 * later sync, restoring a saved session after a restart, heartbeat refusals, device limits, and a
 * server that fails to start. Tests switch the saved server between the live one and Dead to make
 * the client see network failures, and use TestEnv.Restart to drop in-memory state while keeping
 * the session file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TongueIME.Tests
{
    public class AuthTests
    {
        /// <summary>
        /// Nothing is expected to listen on this address, so requests to it fail as network errors,
        /// which Register's Network flag confirms.
        /// </summary>
        const string Dead = "http://127.0.0.1:1";

        public AuthTests() { TestEnv.Reset(); }

        [Fact]
        public void Login_window_logs_in_saves_the_server_and_remembers_the_password()
        {
            string name = TestEnv.NewName();
            AuthStore.Create(name, "secret1", 30, 1, "");
            // The form starts from the default server, so the server typed below is what must end
            // up saved.
            AuthClient.SaveServer(AuthClient.DefaultServer);
            using (LoginForm form = new LoginForm())
            {
                form.Show();
                // account, password, confirmation, server
                List<TextBox> boxes = TestEnv.All<TextBox>(form).ToList();
                boxes[0].Text = name;
                boxes[1].Text = "secret1";
                // The address is typed without the scheme. The saved setting asserted below is
                // TestEnv.Server, which includes it, so the window completes the address.
                boxes[3].Text = "127.0.0.1:" + AuthServer.Port;
                TestEnv.ButtonOf(form, "登录").PerformClick();
                Assert.True(TestEnv.Pump(() => form.DialogResult == DialogResult.OK));
                Assert.Equal(name, form.Account);
            }
            Assert.Equal(TestEnv.Server, AuthClient.ReadSetting("server"));
            string user, password;
            AuthClient.LoadRemembered(out user, out password);
            Assert.Equal(name + "/secret1", user + "/" + password);
            Assert.True(AuthClient.CanUse);
        }

        [Fact]
        public void Login_is_refused_for_an_unknown_name_a_wrong_password_and_disabled_or_expired_accounts()
        {
            string name = TestEnv.NewName();
            AuthStore.Create(name, "secret1", 30, 1, "");
            // Each refusal has its own code, so callers can tell an unknown name from a wrong
            // password.
            Assert.Equal("no_account", AuthClient.Login("no-" + name, "secret1").Code);
            Assert.Equal("bad_password", AuthClient.Login(name, "secret2").Code);
            AuthStore.SetDisabled(name, true);
            Assert.Equal("disabled", AuthClient.Login(name, "secret1").Code);
            string old = TestEnv.NewName();
            // Minus one day makes an account that is already expired when it is created.
            AuthStore.Create(old, "secret1", -1, 1, "");
            AuthResult expired = AuthClient.Login(old, "secret1");
            Assert.Equal("expired", expired.Code);
            // Network false separates a refusal by the server from an unreachable server, and a
            // refused login leaves the client logged out.
            Assert.False(expired.Network);
            Assert.False(AuthClient.LoggedIn);
            // Names are matched ignoring case; the reply carries the stored one.
            AuthStore.SetDisabled(name, false);
            Assert.Equal(name, AuthClient.Login(name.ToUpperInvariant(), "secret1").Username);
        }

        [Fact]
        public void Register_makes_a_one_device_trial_account_and_logs_straight_in()
        {
            string name = TestEnv.NewName();
            Assert.True(AuthClient.Register(name, "secret1").Ok);
            Assert.Equal(name, AuthClient.Username);
            Assert.True(AuthClient.CanUse);
            AuthAccount account = AuthStore.Find(name);
            Assert.Equal(1, account.MaxDevices);
            // The trial length is OfflineTrialDays, checked within a two-minute window before its
            // end.
            DateTime trialEnd = DateTime.Now.AddDays(AuthClient.OfflineTrialDays);
            Assert.InRange(DateTime.Parse(account.ExpiresAt), trialEnd.AddMinutes(-2), trialEnd);
            Assert.Equal(AuthClient.DeviceName, AuthStore.OnlineDevices(name));
            // The login window's register mode moves every row below the confirm box clear of it.
            using (LoginForm form = new LoginForm())
            {
                form.Show();
                Label link = TestEnv.All<Label>(form).Single(l => l.Text == "没有账号？注册试用");
                // Label has no PerformClick, so the protected OnClick is invoked by reflection to
                // fire the same Click handlers.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { EventArgs.Empty });
                TextBox confirm = TestEnv.All<TextBox>(form).Single(b => b.AccessibleName == "确认密码");
                Assert.True(confirm.Visible);
                // Any visible control overlapping the confirm box would mean the layout did not
                // move when the box appeared.
                Assert.DoesNotContain(TestEnv.All<Control>(form), c => c != confirm && c.Visible && c.Bounds.IntersectsWith(confirm.Bounds));
            }
        }

        [Fact]
        public void Register_refuses_a_taken_name_a_short_name_and_a_short_password()
        {
            string name = TestEnv.NewName();
            AuthStore.Create(name, "secret1", 30, 1, "");
            // Whether a name is taken is judged ignoring case, as it is for Create.
            Assert.Equal("exists", AuthClient.Register(name.ToUpperInvariant(), "secret1").Code);
            // One character is below the two-character name minimum, and five characters is below
            // the six-character password minimum. Neither attempt may leave an account or a login
            // behind.
            Assert.False(AuthClient.Register("x", "secret1").Ok);
            string weak = TestEnv.NewName();
            Assert.False(AuthClient.Register(weak, "12345").Ok);
            Assert.Null(AuthStore.Find("x"));
            Assert.Null(AuthStore.Find(weak));
            Assert.False(AuthClient.LoggedIn);
        }

        [Fact]
        public void Offline_account_serves_while_the_server_is_down_and_becomes_a_server_account()
        {
            string name = TestEnv.NewName();
            AuthClient.SaveServer(Dead);
            // With the server Dead, Register fails with Network set, which is the case where an
            // offline account is made instead.
            Assert.True(AuthClient.Register(name, "secret1").Network);
            Assert.True(AuthClient.CreateOfflineAccount(name, "secret1").Ok);
            Assert.True(AuthClient.Offline);
            Assert.True(AuthClient.CanUse);
            // The sync timer first tries 5 s after the account was made.
            AuthClient.SaveServer(TestEnv.Server);
            // Allows up to 20 seconds for the sync to reach the now live server and clear the
            // Offline flag.
            Assert.True(TestEnv.Pump(() => !AuthClient.Offline, 20));
            Assert.Equal("已转为在线账号", AuthClient.SyncNote);
            // The sync has created the account on the server, and the session it produced passes
            // the heartbeat.
            Assert.NotNull(AuthStore.Find(name));
            Assert.True(AuthClient.CheckSession().Ok);
        }

        [Fact]
        public void Offline_login_checks_the_password_and_the_end_of_the_trial()
        {
            string name = TestEnv.NewName();
            AuthClient.SaveServer(Dead);
            AuthClient.CreateOfflineAccount(name, "secret1");
            // Logging out keeps the offline account file, so the checks below can read it back.
            AuthClient.Logout(false);
            Assert.Equal("账号或密码不正确", AuthClient.VerifyOffline(name, "secret2", false).Message);
            Assert.True(AuthClient.VerifyOffline(name, "secret1", false).Ok);
            AuthClient.Logout(false);
            var file = (Dictionary<string, object>)TestEnv.Json.DeserializeObject(File.ReadAllText(AuthClient.OfflinePath));
            // Moving expires_at a minute into the past in the offline file is enough for
            // VerifyOffline to refuse even the right password.
            file["expires_at"] = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm");
            File.WriteAllText(AuthClient.OfflinePath, TestEnv.Json.Serialize(file));
            AuthResult late = AuthClient.VerifyOffline(name, "secret1", false);
            Assert.False(late.Ok);
            Assert.Contains("到期", late.Message);
        }

        [Fact]
        public void Restart_restores_the_saved_login_through_the_heartbeat()
        {
            string message;
            // Before any login there is no saved session, so restoring fails with the prompt to
            // log in.
            Assert.False(AuthClient.TryRestore(out message));
            Assert.Equal("请登录", message);
            string name = TestEnv.LoggedIn();
            // Restart leaves only the session file, so TryRestore has to check it with the server
            // before the login counts again.
            TestEnv.Restart();
            Assert.False(AuthClient.LoggedIn);
            Assert.True(AuthClient.TryRestore(out message));
            Assert.Equal(name, AuthClient.Username);
            Assert.True(AuthClient.CanUse);
            // A session the server has ended meanwhile sends the user back to the login window.
            TestEnv.Restart();
            // Kick ends the server-side session while the client is stopped, so the next restore
            // is refused.
            AuthStore.Kick(name);
            Assert.False(AuthClient.TryRestore(out message));
            Assert.False(AuthClient.LoggedIn);
        }

        [Fact]
        public void Restart_while_the_server_is_down_keeps_the_login_for_the_grace_days_only()
        {
            TestEnv.LoggedIn();
            AuthClient.SaveServer(Dead);
            // The saved session itself now points at Dead, so restoring goes to an unreachable
            // server.
            TestEnv.Restart(s => s["server"] = Dead);
            string message;
            Assert.True(AuthClient.TryRestore(out message));
            // The restore succeeds with NetLost set, and the account stays usable.
            Assert.True(AuthClient.NetLost);
            Assert.True(AuthClient.CanUse);
            // A grace_until in the past makes the same unreachable restore fail, with a message
            // naming GraceDays.
            TestEnv.Restart(s => s["grace_until"] = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.False(AuthClient.TryRestore(out message));
            Assert.Contains("超过 " + AuthClient.GraceDays + " 天", message);
        }

        [Theory]
        [InlineData("kick")]
        [InlineData("password")]
        [InlineData("disable")]
        [InlineData("delete")]
        public void Heartbeat_refuses_a_session_the_account_manager_cut_off(string how)
        {
            string name = TestEnv.LoggedIn();
            // The first beat proves the session is valid, so the failure below comes from the
            // admin action alone.
            Assert.True(AuthClient.CheckSession().Ok);
            if (how == "kick") AuthStore.Kick(name);
            if (how == "password") AuthStore.SetPassword(name, "another1");
            if (how == "disable") AuthStore.SetDisabled(name, true);
            if (how == "delete") AuthStore.Delete(name);
            AuthResult beat = AuthClient.CheckSession();
            Assert.False(beat.Ok);
            // Network false means the server answered and refused, rather than being unreachable.
            Assert.False(beat.Network);
            Assert.False(AuthClient.CanUse);
        }

        [Fact]
        public void Device_limit_drops_the_earliest_session_and_a_device_replaces_its_own()
        {
            // A limit of two devices, with this client counting as the first.
            string name = TestEnv.LoggedIn(devices: 2);
            var second = new { username = name, password = "secret1", device_id = "B", device_name = "pc-b" };
            TestEnv.Post("/api/login", second);
            // Logging in twice from device B still counts 2, so a device replaces its own session
            // rather than taking another slot.
            Assert.Equal(2, TestEnv.Post("/api/login", second)["devices"]);
            Assert.True(AuthClient.CheckSession().Ok);
            TestEnv.Post("/api/login", new { username = name, password = "secret1", device_id = "C", device_name = "pc-c" });
            // Device C is the third, so the earliest session, which is this client's, is dropped
            // and its heartbeat fails.
            Assert.False(AuthClient.CheckSession().Ok);
            Assert.Equal("pc-b、pc-c", AuthStore.OnlineDevices(name));
        }

        [Fact]
        public void Server_that_cannot_start_says_why_in_the_admin_window()
        {
            AuthServer.Stop();
            TcpListener blocker = new TcpListener(IPAddress.Any, AuthServer.Port);
            try
            {
                // Earlier connections to the port may still be in TIME_WAIT.
                blocker.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Holding the port makes AuthServer.Start fail, so Running stays false and
                // LastError keeps the reason.
                blocker.Start();
                AuthServer.Start();
                Assert.False(AuthServer.Running);
                Assert.NotEqual("", AuthServer.LastError);
                using (AdminForm form = new AdminForm())
                {
                    form.Show();
                    // The admin window shows the stored error inside its not-started label.
                    Assert.True(TestEnv.Pump(() => TestEnv.All<Label>(form).Any(l => l.Text == "未启动（" + AuthServer.LastError + "）")));
                }
            }
            finally
            {
                blocker.Stop();
                // Started again in finally so the rest of the run has a server even when an assert
                // above failed. A successful start clears LastError.
                AuthServer.Start();
            }
            Assert.True(AuthServer.Running);
            Assert.Equal("", AuthServer.LastError);
        }
    }
}
