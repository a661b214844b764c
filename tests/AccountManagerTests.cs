/*
 * Checks the account manager window and the AuthStore operations behind it: listing accounts with
 * their status and online device, refusing duplicate names, extending expiry dates and changing
 * passwords. The constructor calls TestEnv.Reset so each test starts logged out with a fresh user
 * store. Accounts made through AuthStore persist for the whole run, so every test takes its names
 * from NewName.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TongueIME.Tests
{
    public class AccountManagerTests
    {
        public AccountManagerTests() { TestEnv.Reset(); }

        [Fact]
        public void Account_manager_lists_each_account_with_its_status_and_online_devices()
        {
            string online = TestEnv.LoggedIn();
            string off = TestEnv.NewName();
            // The third argument is the days of validity and the fourth is the device limit,
            // matching how TestEnv.LoggedIn calls it.
            AuthStore.Create(off, "secret1", 30, 3, "");
            AuthStore.SetDisabled(off, true);
            using (AccountManagerForm form = new AccountManagerForm())
            {
                form.Show();
                DataGridView grid = TestEnv.All<DataGridView>(form).Single();
                // Pump lets the form finish filling its rows, and fails after the default 20
                // seconds if the grid stays empty.
                Assert.True(TestEnv.Pump(() => grid.Rows.Count > 0));
                // Rows are matched by Tag, which holds the account name, so the assertions do not
                // depend on row order.
                DataGridViewRow a = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == online);
                DataGridViewRow b = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == off);
                Assert.Equal("正常", a.Cells["status"].Value);
                Assert.Equal(AuthClient.DeviceName, a.Cells["online"].Value);
                Assert.Equal("已停用", b.Cells["status"].Value);
                // A disabled account's toggle cell offers to enable it, and the whole row is drawn
                // in the error colour.
                Assert.Equal("启用", b.Cells["toggle"].Value);
                Assert.Equal(AdminTheme.Error, b.DefaultCellStyle.ForeColor);
                Assert.Equal("—", b.Cells["online"].Value);
            }
        }

        [Fact]
        public void Create_refuses_a_name_already_taken_in_any_case()
        {
            string name = TestEnv.NewName();
            // Create returns null on success and an error message otherwise.
            Assert.Null(AuthStore.Create(name, "secret1", 30, 1, ""));
            Assert.Contains("已存在", AuthStore.Create(name.ToUpperInvariant(), "secret1", 30, 1, ""));
            Assert.Single(AuthStore.Accounts(), a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void Extend_counts_from_the_later_of_now_and_the_expiry_and_permanent_stays_permanent()
        {
            string name = TestEnv.NewName();
            AuthStore.Create(name, "secret1", 10, 1, "");
            // For example, an expiry 10 days away plus 30 gives 40 days from now, because the
            // extension counts from the later of now and the expiry. The two-minute window allows
            // for time passing during the test.
            AuthStore.Extend(name, 30);
            Assert.InRange(DateTime.Parse(AuthStore.Find(name).ExpiresAt), DateTime.Now.AddDays(40).AddMinutes(-2), DateTime.Now.AddDays(40));
            string old = TestEnv.NewName();
            // Minus five days makes an account that is already expired, so Extend counts 30 days
            // from now rather than from the old expiry.
            AuthStore.Create(old, "secret1", -5, 1, "");
            Assert.Equal("已过期", AuthStore.Status(AuthStore.Find(old)));
            AuthStore.Extend(old, 30);
            Assert.InRange(DateTime.Parse(AuthStore.Find(old).ExpiresAt), DateTime.Now.AddDays(30).AddMinutes(-2), DateTime.Now.AddDays(30));
            Assert.Equal("正常", AuthStore.Status(AuthStore.Find(old)));
            AuthStore.SetForever(name);
            // Extending a permanent account must not turn it back into a dated one, and Login
            // reports the permanent label in place of a date.
            AuthStore.Extend(name, 30);
            Assert.Equal("永久", AuthStore.Status(AuthStore.Find(name)));
            Assert.Equal("永久", AuthClient.Login(name, "secret1").ExpiresAt);
        }

        [Fact]
        public void New_password_needs_six_characters_and_replaces_the_old_one()
        {
            string name = TestEnv.LoggedIn();
            // Five characters is one short of the minimum, and the refused change must not disturb
            // the current session.
            Assert.False(AuthStore.SetPassword(name, "12345"));
            Assert.True(AuthClient.CheckSession().Ok);
            Assert.True(AuthStore.SetPassword(name, "secret2"));
            Assert.Equal("bad_password", AuthClient.Login(name, "secret1").Code);
            Assert.True(AuthClient.Login(name, "secret2").Ok);
            // Both passwords used contain "secret", so this proves neither is stored in plain
            // text.
            Assert.DoesNotContain("secret", File.ReadAllText(AuthStore.DbPath));
        }
    }
}
