/*
 * Four modal admin dialogs built on AdminDialog: choosing a username on first run, setting or
 * entering the owner password, editing the global announcement, and changing one user's expiry.
 * Each constructor places controls at fixed pixel positions, and each dialog ends by setting
 * DialogResult and closing. UsernameForm and PasswordForm only hand back a value through a
 * property that is assigned just before OK, so callers should read Username or PasswordValue only
 * after ShowDialog returns OK; on Cancel they stay null. AnnouncementForm and ExpiryForm instead
 * write straight through UserStore before returning OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TongueIME
{
    // ---------------------------------------------------------------------
    //  First run: choose a username
    // ---------------------------------------------------------------------
    internal sealed class UsernameForm : AdminDialog
    {
        /// <summary>
        /// A null or empty return means the name is accepted; when the delegate itself is null,
        /// Submit accepts any name, including an empty one.
        /// </summary>
        private readonly Func<string, string> validate;   // returns error message or null
        private readonly TextBox input;
        private readonly Label error;
        /// <summary>
        /// Assigned only in Submit after validation passes, so it remains null if the dialog is
        /// cancelled.
        /// </summary>
        public string Username { get; private set; }

        public UsernameForm(Func<string, string> validate)
            : base("欢迎使用金话匣", "第一次使用，请先设置一个用户名", new Size(460, 300))
        {
            this.validate = validate;

            var lbl = MakeLabel("用户名", 9.5f, AdminTheme.Muted);
            lbl.SetBounds(28, 82, 200, 18);
            Controls.Add(lbl);

            input = MakeTextBox();
            input.SetBounds(28, 106, 404, 30);
            // MaxLength only caps typing at 10 characters; Submit does no length or uniqueness
            // check itself, so the lower bound and duplicate rule shown in the hint depend
            // entirely on the validate delegate.
            input.MaxLength = 10;
            input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) Submit();
            };
            Controls.Add(input);

            var hint = MakeLabel("2-10 个字符，不能与已有用户名重复；之后可在后台查看。", 8.5f, AdminTheme.Dim);
            hint.SetBounds(28, 144, 404, 18);
            Controls.Add(hint);

            // Starts empty; Submit fills it with the validator's message and keeps the dialog open
            // for another attempt.
            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, 168, 404, 20);
            Controls.Add(error);

            Button cancel = MakeButton("退出", false);
            cancel.SetBounds(230, 228, 72, 34);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            Button ok = MakeButton("开始使用", true);
            ok.SetBounds(312, 228, 120, 34);
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);

            Shown += delegate { input.Focus(); };
        }

        private void Submit()
        {
            // A null Text is treated as empty, and the name is trimmed before both validation and
            // storage, so "  ab " is checked and saved as "ab".
            string name = (input.Text ?? "").Trim();
            string problem = validate != null ? validate(name) : null;
            if (!string.IsNullOrEmpty(problem))
            {
                error.Text = problem;
                input.Focus();
                return;
            }
            Username = name;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // ---------------------------------------------------------------------
    //  Owner password: set on first use, required to open later
    // ---------------------------------------------------------------------
    internal sealed class PasswordForm : AdminDialog
    {
        /// <summary>
        /// Chooses between the two-field setup layout and the single-field entry layout, and also
        /// gates the length and confirmation checks in Submit.
        /// </summary>
        private readonly bool setup;
        private readonly TextBox first;
        /// <summary>
        /// Stays null in entry mode; Submit reads it only when setup is true.
        /// </summary>
        private readonly TextBox second;
        private readonly Label error;
        /// <summary>
        /// The raw typed text, not trimmed; this form never compares it with any stored password
        /// and only hands back what was entered.
        /// </summary>
        public string PasswordValue { get; private set; }

        public PasswordForm(bool setup)
            : base(setup ? "设置管理员密码" : "进入管理后台",
                   setup ? "仅所有者可见；密码只保存在本机" : "仅所有者 Windows 账户可访问",
                   new Size(460, setup ? 330 : 260))
        {
            this.setup = setup;

            var lbl = MakeLabel(setup ? "管理员密码（至少 6 位）" : "管理员密码", 9.5f, AdminTheme.Muted);
            lbl.SetBounds(28, 82, 404, 18);
            Controls.Add(lbl);

            first = MakeTextBox();
            first.UseSystemPasswordChar = true;
            first.SetBounds(28, 106, 404, 30);
            first.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) Submit();
            };
            Controls.Add(first);

            // Setup mode adds a confirmation field, so the error label and buttons move down by 64
            // pixels (210 instead of 146, 258 instead of 194) and the form is 70 pixels taller
            // (330 instead of 260).
            int errorTop;
            if (setup)
            {
                var lbl2 = MakeLabel("确认密码", 9.5f, AdminTheme.Muted);
                lbl2.SetBounds(28, 146, 404, 18);
                Controls.Add(lbl2);

                second = MakeTextBox();
                second.UseSystemPasswordChar = true;
                second.SetBounds(28, 170, 404, 30);
                second.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return) Submit();
                };
                Controls.Add(second);
                errorTop = 210;
            }
            else
            {
                second = null;
                errorTop = 146;
            }

            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, errorTop, 404, 20);
            Controls.Add(error);

            int buttonTop = setup ? 258 : 194;
            Button cancel = MakeButton("取消", false);
            cancel.SetBounds(230, buttonTop, 72, 34);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            Button ok = MakeButton(setup ? "保存并进入" : "进入后台", true);
            ok.SetBounds(312, buttonTop, 120, 34);
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);

            Shown += delegate { first.Focus(); };
        }

        private void Submit()
        {
            // No trimming here, so leading or trailing spaces count as password characters.
            string p = first.Text ?? "";
            if (p.Length == 0) { error.Text = "请输入密码"; return; }

            // Length is checked before the match, so a pair of identical 4-character entries shows
            // the length message; "abc123" with confirmation "abc124" passes the length check and
            // fails on the mismatch.
            if (setup)
            {
                if (p.Length < 6) { error.Text = "密码至少 6 位"; return; }
                if (p != (second.Text ?? "")) { error.Text = "两次输入的密码不一致"; return; }
            }

            PasswordValue = p;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // ---------------------------------------------------------------------
    //  Global announcement shown in every user's main window
    // ---------------------------------------------------------------------
    internal sealed class AnnouncementForm : AdminDialog
    {
        /// <summary>
        /// Multiline editor whose initial text is the current announcement, so the admin edits
        /// rather than retypes it.
        /// </summary>
        private readonly TextBox input;

        public AnnouncementForm()
            : base("发布公告", "显示在所有金话匣用户的主窗口", new Size(560, 360))
        {
            var lbl = MakeLabel("公告内容", 9.5f, AdminTheme.Muted);
            lbl.SetBounds(28, 82, 200, 18);
            Controls.Add(lbl);

            input = new TextBox();
            input.Multiline = true;
            input.AcceptsReturn = true;
            input.ScrollBars = ScrollBars.Vertical;
            input.Font = new Font("Microsoft YaHei UI", 10.5f);
            input.BackColor = AdminTheme.Card;
            input.ForeColor = AdminTheme.Ink;
            input.BorderStyle = BorderStyle.FixedSingle;
            // Limits typing to 500 characters, matching the limit stated in the hint.
            input.MaxLength = 500;
            input.SetBounds(28, 106, 504, 150);
            input.Text = UserStore.GetAnnouncement();
            Controls.Add(input);

            var hint = MakeLabel("最多 500 字；留空保存即清除公告。主程序会在约 30 秒内刷新。", 8.5f, AdminTheme.Dim);
            hint.SetBounds(28, 264, 504, 18);
            Controls.Add(hint);

            Button clear = MakeButton("清除公告", false);
            clear.SetBounds(28, 300, 100, 34);
            // Writes an empty string without reading the text box, then closes with OK.
            clear.Click += delegate
            {
                UserStore.SetAnnouncement("");
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(clear);

            Button cancel = MakeButton("取消", false);
            cancel.SetBounds(340, 300, 80, 34);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            Button ok = MakeButton("保存公告", true);
            ok.SetBounds(432, 300, 100, 34);
            ok.Click += delegate
            {
                // The text is trimmed before storing, so content made only of spaces or newlines
                // is saved as an empty string, the same result as the clear button.
                UserStore.SetAnnouncement((input.Text ?? "").Trim());
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);
        }
    }

    // ---------------------------------------------------------------------
    //  Usage expiry of a single user: a date or permanent
    // ---------------------------------------------------------------------
    internal sealed class ExpiryForm : AdminDialog
    {
        /// <summary>
        /// Copied from the record at construction; the constructor reads record.Sid and
        /// record.AdminOverride directly, so it needs a non-null record even though InitialExpiry
        /// handles null.
        /// </summary>
        private readonly string sid;
        private readonly DateTimePicker picker;
        private readonly CheckBox permanent;
        private readonly Label error;

        public ExpiryForm(string username, UserRecord record)
            : base("修改使用时间", "用户：" + username, new Size(540, 380))
        {
            sid = record.Sid;

            var lbl = MakeLabel("到期时间", 9.5f, AdminTheme.Muted);
            lbl.SetBounds(28, 82, 484, 18);
            Controls.Add(lbl);

            picker = new DateTimePicker();
            picker.Format = DateTimePickerFormat.Custom;
            // Minute precision with spin buttons instead of a calendar drop-down.
            picker.CustomFormat = "yyyy-MM-dd HH:mm";
            picker.ShowUpDown = true;
            picker.Font = new Font("Microsoft YaHei UI", 10.5f);
            picker.SetBounds(28, 106, 484, 30);
            picker.Value = InitialExpiry(record);
            Controls.Add(picker);

            permanent = new CheckBox();
            permanent.Text = "永久有效（不按日期到期）";
            permanent.Font = new Font("Microsoft YaHei UI", 9.5f);
            permanent.ForeColor = AdminTheme.Ink;
            permanent.BackColor = Color.Transparent;
            permanent.FlatStyle = FlatStyle.Flat;
            permanent.SetBounds(28, 148, 320, 24);
            // The box starts checked only when AdminOverride equals 1; while checked, the picker
            // is disabled.
            permanent.Checked = record.AdminOverride == 1;
            permanent.CheckedChanged += delegate { picker.Enabled = !permanent.Checked; };
            Controls.Add(permanent);
            // The handler is attached after the initial Checked assignment, so it did not run for
            // it; this line applies the starting state by hand.
            picker.Enabled = !permanent.Checked;

            var hint = MakeLabel("保存后立即按新时间计算；如需阻止使用，请用表格里的「停用」。", 8.5f, AdminTheme.Dim);
            hint.SetBounds(28, 182, 484, 18);
            Controls.Add(hint);

            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, 208, 484, 20);
            Controls.Add(error);

            Button quick = MakeButton("+30 天", false);
            quick.SetBounds(28, 280, 100, 34);
            // Unchecking permanent fires the handler and re-enables the picker. The 30 days are
            // added to the later of the picker value and now: a value 3 days in the past becomes
            // now plus 30, while a value 10 days ahead becomes 40 days from now.
            quick.Click += delegate
            {
                permanent.Checked = false;
                DateTime baseline = picker.Value > DateTime.Now ? picker.Value : DateTime.Now;
                picker.Value = baseline.AddDays(30);
            };
            Controls.Add(quick);

            Button cancel = MakeButton("取消", false);
            cancel.SetBounds(340, 280, 80, 34);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            Button ok = MakeButton("保存", true);
            ok.SetBounds(432, 280, 80, 34);
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);
        }

        /// <summary>
        /// Fallback order: a parsable ExpiresAt is used as is; otherwise Created plus 30 days if
        /// that parses; otherwise now plus 30 days. Parsing uses DateTime.TryParse with the current
        /// culture.
        /// </summary>
        private static DateTime InitialExpiry(UserRecord record)
        {
            DateTime value;
            if (record != null && !string.IsNullOrEmpty(record.ExpiresAt) && DateTime.TryParse(record.ExpiresAt, out value))
            {
                return value;
            }
            // DateTime.TryParse returns false for a null string, so a missing Created falls
            // through to the last case.
            if (record != null && DateTime.TryParse(record.Created, out value))
            {
                return value.AddDays(30);
            }
            return DateTime.Now.AddDays(30);
        }

        /// <summary>
        /// Permanent saves DateTime.MaxValue with the flag set to true; otherwise the picker value
        /// is saved with the flag set to false. If UserStore reports failure, the message is shown
        /// and the dialog stays open so the same values can be saved again.
        /// </summary>
        private void Submit()
        {
            bool saved;
            if (permanent.Checked)
            {
                saved = UserStore.SetUserExpiry(sid, DateTime.MaxValue, true);
            }
            else
            {
                saved = UserStore.SetUserExpiry(sid, picker.Value, false);
            }

            if (!saved)
            {
                error.Text = "保存失败，请重试";
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
