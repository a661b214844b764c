/*
 * Tests UserStore through its shared JSON store file and the WinForms dialogs built on it. Each
 * test starts from TestEnv.Reset(). OtherAccount fakes a second Windows account by editing the
 * store file directly, so these tests only pass if UserStore rereads that file. Dialogs are driven
 * by finding their controls and clicking buttons by caption. A modal dialog is answered from a
 * timer because the call that opens it blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TongueIME.Tests
{
    public class UserStoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one and no
        /// test sees another's store.
        /// </summary>
        public UserStoreTests() { TestEnv.Reset(); }

        /// <summary>
        /// What another Windows account's start leaves in the shared file.
        /// </summary>
        static void OtherAccount(string sid, string name, bool owner)
        {
            // Reads the whole document, appends to it and writes it back, so the records already
            // there survive.
            UserDb db = TestEnv.Json.Deserialize<UserDb>(File.ReadAllText(UserStore.StorePath));
            db.Users.Add(new UserRecord { Sid = sid, Username = name, Created = "2026-01-01 08:00", ExpiresAt = "", LastActive = "" });
            // Setting OwnerSid here makes this sid the owner even if another account was recorded
            // first.
            if (owner) db.OwnerSid = sid;
            File.WriteAllText(UserStore.StorePath, TestEnv.Json.Serialize(db));
        }

        [Fact]
        public void First_run_names_the_account_after_the_login_once()
        {
            // The first call names the current account. The second call still returns true but
            // keeps "lina", so naming happens only once.
            Assert.True(UserStore.EnsureUserNamed("lina"));
            Assert.True(UserStore.EnsureUserNamed("other"));
            Assert.Equal("lina", UserStore.CurrentUsername);
        }

        [Fact]
        public void A_login_name_that_breaks_the_rule_asks_for_a_name_and_quitting_ends_the_start()
        {
            // The existing name differs from the login name only in case, and the test expects
            // that clash to be rejected.
            OtherAccount("S-other", "Lina", false);
            string shown = null;
            // EnsureUserNamed shows UsernameForm modally and blocks. This timer runs on the same
            // message loop and polls every 100 ms until the form is open.
            Timer answer = new Timer { Interval = 100 };
            answer.Tick += delegate
            {
                UsernameForm form = Application.OpenForms.OfType<UsernameForm>().FirstOrDefault();
                if (form == null) return;
                // Stopped before answering so later ticks can't act again once the form has
                // closed.
                answer.Stop();
                TestEnv.All<TextBox>(form).Single().Text = "lina";
                TestEnv.ButtonOf(form, "开始使用").PerformClick();
                // The error message is found by its AdminTheme.Error colour. Last takes the final
                // such label.
                shown = TestEnv.All<Label>(form).Last(l => l.ForeColor == AdminTheme.Error).Text;
                TestEnv.ButtonOf(form, "退出").PerformClick();
            };
            answer.Start();
            // Quitting from the dialog makes the call return false and leaves the name empty.
            Assert.False(UserStore.EnsureUserNamed("lina"));
            Assert.Contains("其他账户", shown);
            Assert.Equal("", UserStore.CurrentUsername);
            // ValidateName returns null for a valid name. Here one and eleven characters fail and
            // two pass.
            Assert.NotNull(UserStore.ValidateName("a"));
            Assert.NotNull(UserStore.ValidateName("abcdefghijk"));
            Assert.Null(UserStore.ValidateName("ab"));
        }

        [Fact]
        public void Only_the_first_account_recorded_owns_the_store()
        {
            Assert.True(UserStore.IsOwner);
            // Another Windows account started the program here first.
            File.WriteAllText(UserStore.StorePath, "{\"Users\":[]}");
            OtherAccount("S-first", "first", true);
            UserStore.Initialize();
            Assert.False(UserStore.IsOwner);
            Assert.Equal("first", UserStore.OwnerName);
            // After Initialize rereads the file there are two users, so the current account is
            // added next to the owner.
            Assert.Equal(2, UserStore.UserCount);
        }

        [Fact]
        public void Admin_password_is_kept_as_a_hash_and_checked()
        {
            Assert.False(UserStore.HasAdminPassword);
            Assert.False(UserStore.CheckAdminPassword(""));
            Assert.True(UserStore.SetAdminPassword("admin1"));
            Assert.True(UserStore.HasAdminPassword);
            Assert.True(UserStore.CheckAdminPassword("admin1"));
            Assert.False(UserStore.CheckAdminPassword("admin2"));
            // Only a hash may be stored, never the plain password.
            Assert.DoesNotContain("admin1", File.ReadAllText(UserStore.StorePath));
        }

        [Fact]
        public void Admin_window_shows_every_account_its_access_and_the_counts()
        {
            UserStore.EnsureUserNamed("boss");
            OtherAccount("S-other", "other", false);
            // Override value 2 makes the account show as disabled, with the action offering to
            // allow it.
            UserStore.SetUserOverride("S-other", 2);
            UserStore.CountTranslation();
            UserStore.CountTranslation();
            using (AdminForm form = new AdminForm())
            {
                form.Show();
                DataGridView grid = TestEnv.All<DataGridView>(form).Single();
                // Rows fill after Show, so the message loop is pumped until both are present.
                Assert.True(TestEnv.Pump(() => grid.Rows.Count == 2));
                DataGridViewRow me = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == UserStore.CurrentSid);
                DataGridViewRow other = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "S-other");
                Assert.Equal("所有者 / 当前", me.Cells["role"].Value);
                Assert.Equal(2, me.Cells["count"].Value);
                Assert.Equal("已停用", other.Cells["status"].Value);
                Assert.Equal("允许", other.Cells["action"].Value);
                // Two labels read "2": the account count and the translation count.
                Assert.Equal(2, TestEnv.All<Label>(form).Count(l => l.Text == "2"));
            }
        }

        [Fact]
        public void Access_follows_the_owners_block_then_permanent_then_the_date()
        {
            string sid = UserStore.CurrentSid;
            // Fetches the record again on every call so each assert sees the latest save.
            Func<UserAccess> access = () => UserStore.GetAccess(UserStore.GetUserBySid(sid));
            Assert.Equal("正常", access().Status);
            // An expiry one minute in the past makes access lapse.
            Assert.True(UserStore.SetUserExpiry(sid, DateTime.Now.AddMinutes(-1), false));
            Assert.False(access().Allowed);
            Assert.Equal("已到期", access().Status);
            using (ExpiryForm form = new ExpiryForm("me", UserStore.GetUserBySid(sid)))
            {
                form.Show();
                // The form's only checkbox marks the account permanent before saving.
                TestEnv.All<CheckBox>(form).Single().Checked = true;
                TestEnv.ButtonOf(form, "保存").PerformClick();
            }
            Assert.True(access().Allowed);
            Assert.Equal("永久", access().Status);
            // The owner's block wins over permanent access.
            UserStore.SetUserOverride(sid, 2);
            Assert.False(access().Allowed);
            Assert.Equal("已停用", access().Status);
            // A future date with permanent off gives normal status again, so this save also lifts
            // the block.
            Assert.True(UserStore.SetUserExpiry(sid, DateTime.Now.AddDays(1), false));
            Assert.Equal("正常", access().Status);
            // An unknown sid saves nothing and returns false.
            Assert.False(UserStore.SetUserExpiry("S-nobody", DateTime.Now, false));
        }

        [Fact]
        public void Announcement_is_published_cleared_and_read_fresh_from_the_shared_file()
        {
            using (AnnouncementForm form = new AnnouncementForm())
            {
                form.Show();
                // The surrounding spaces are expected to be trimmed on save.
                TestEnv.All<TextBox>(form).Single().Text = "  今晚维护  ";
                TestEnv.ButtonOf(form, "保存公告").PerformClick();
            }
            Assert.Equal("今晚维护", UserStore.GetAnnouncement());
            using (AnnouncementForm form = new AnnouncementForm())
            {
                form.Show();
                Assert.Equal("今晚维护", TestEnv.All<TextBox>(form).Single().Text);
                TestEnv.ButtonOf(form, "清除公告").PerformClick();
            }
            Assert.Equal("", UserStore.GetAnnouncement());
            // Another process's save shows up at the next call.
            File.WriteAllText(UserStore.StorePath, File.ReadAllText(UserStore.StorePath).Replace("\"Announcement\":\"\"", "\"Announcement\":\"别处发布\""));
            // GetAnnouncement reads the file on each call, so an outside edit shows up at once.
            Assert.Equal("别处发布", UserStore.GetAnnouncement());
        }
    }
}
