/*
 * Builds the admin dialogs for managing login accounts kept by AuthStore. AccountManagerForm lists
 * every account in a read-only grid with a row of action buttons. A click is dispatched by the
 * clicked column's Name and calls into AuthStore, and unless the click is ignored early the grid
 * is rebuilt from scratch by RefreshData. Each row keeps its username in Tag, so handlers look the
 * account up again instead of reading cell text. CreateAccountForm and PromptForm are modal input
 * dialogs that validate in Submit and fill their read-only properties only when input passes;
 * callers should read those properties only after ShowDialog returns DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TongueIME
{
    /// <summary>账号管理页：新建、续期、停用、重置密码、踢下线、删除。</summary>
    internal sealed class AccountManagerForm : AdminDialog
    {
        /// <summary>
        /// Status line above the grid, rewritten on every RefreshData to show whether AuthServer is
        /// running and on which port.
        /// </summary>
        readonly Label summary;
        readonly DataGridView grid;

        /// <summary>
        /// Only builds controls; no account data is loaded until the Shown event fires.
        /// </summary>
        public AccountManagerForm() : base("金话匣 · 授权账号", "账号密码登录设备数控制，超出设备数会自动挤掉最早登录的那台", new Size(1180, 620))
        {
            summary = MakeLabel("", 9f, AdminTheme.Gold);
            summary.SetBounds(28, 76, 1124, 20);
            Controls.Add(summary);

            grid = new DataGridView();
            grid.SetBounds(28, 104, 1124, 448);
            grid.BackgroundColor = AdminTheme.Card;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = AdminTheme.Border;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 34;
            grid.ColumnHeadersDefaultCellStyle.BackColor = AdminTheme.Panel;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = AdminTheme.Gold;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = AdminTheme.Panel;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            grid.DefaultCellStyle.BackColor = AdminTheme.Card;
            grid.DefaultCellStyle.ForeColor = AdminTheme.Ink;
            grid.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#332B1D");
            grid.DefaultCellStyle.SelectionForeColor = AdminTheme.Gold;
            grid.DefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9.5f);
            grid.RowTemplate.Height = 32;
            // Column order is a contract with RefreshData, which passes cell values by position:
            // six text columns, then six button columns. Adding or moving a column means changing
            // the Rows.Add arguments to match.
            grid.Columns.Add("name", "账号");
            grid.Columns.Add("status", "状态");
            grid.Columns.Add("expires", "到期时间");
            grid.Columns.Add("devices", "设备数");
            grid.Columns.Add("online", "当前设备");
            grid.Columns.Add("last", "最后登录");
            AddButtonColumn("extend", "续期");
            AddButtonColumn("forever", "永久");
            AddButtonColumn("toggle", "停用");
            AddButtonColumn("kick", "踢下线");
            AddButtonColumn("password", "改密");
            AddButtonColumn("delete", "删除");
            // Widths are set by index, so indexes 0–5 here are the text columns in the order added
            // above.
            grid.Columns[0].Width = 150;
            grid.Columns[1].Width = 82;
            grid.Columns[2].Width = 120;
            grid.Columns[3].Width = 62;
            grid.Columns[4].Width = 180;
            grid.Columns[5].Width = 120;
            // Every column from index 6 on is a button column and gets the same 64-pixel width.
            for (int index = 6; index < grid.Columns.Count; index++)
            {
                grid.Columns[index].Width = 64;
            }
            // CellContentClick fires when a cell's content is clicked, which for button columns
            // means the button itself.
            grid.CellContentClick += GridCellContentClick;
            Controls.Add(grid);

            Button create = MakeButton("新建账号", true);
            create.SetBounds(28, 566, 120, 36);
            create.Click += delegate
            {
                using (CreateAccountForm form = new CreateAccountForm())
                {
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        // Create returns null on success and otherwise an error message, which is
                        // shown as a warning. The grid is refreshed either way.
                        string error = AuthStore.Create(form.AccountName, form.Password, form.Days, form.MaxDevices, form.Note);
                        if (error != null)
                        {
                            MessageBox.Show(error, "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        RefreshData();
                    }
                }
            };
            Controls.Add(create);

            Button refresh = MakeButton("刷新", false);
            refresh.SetBounds(156, 566, 80, 36);
            refresh.Click += delegate { RefreshData(); };
            Controls.Add(refresh);

            Button close = MakeButton("关闭", false);
            close.SetBounds(1060, 566, 92, 36);
            close.Click += delegate { Close(); };
            Controls.Add(close);

            // Loading on Shown rather than in the constructor means the summary reflects server
            // state at the moment the window opens.
            Shown += delegate { RefreshData(); };
        }

        /// <summary>
        /// Every action column is built here with the same flat gold style. The Name passed in is
        /// the key GridCellContentClick switches on, so it must match one of its case labels.
        /// </summary>
        void AddButtonColumn(string name, string title)
        {
            DataGridViewButtonColumn column = new DataGridViewButtonColumn();
            column.Name = name;
            column.HeaderText = title;
            column.FlatStyle = FlatStyle.Flat;
            column.DefaultCellStyle.BackColor = AdminTheme.Panel;
            column.DefaultCellStyle.ForeColor = AdminTheme.Gold;
            column.DefaultCellStyle.SelectionBackColor = ColorTranslator.FromHtml("#332B1D");
            column.DefaultCellStyle.SelectionForeColor = AdminTheme.Gold;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Clears and rebuilds all rows from AuthStore.Accounts(), so selection and scroll position
        /// are not kept between refreshes.
        /// </summary>
        void RefreshData()
        {
            summary.Text = AuthServer.Running
                ? "授权服务运行中 · 端口 " + AuthServer.Port + " · 客户端服务器地址填 http://本机IP:" + AuthServer.Port
                : "授权服务未运行，客户端将无法登录";
            summary.ForeColor = AuthServer.Running ? AdminTheme.Gold : AdminTheme.Error;
            grid.Rows.Clear();
            foreach (AuthAccount account in AuthStore.Accounts())
            {
                // The arguments fill columns by position. A note is appended to the username after
                // a newline. A stored MaxDevices of 0 or less displays as 1. The last six values
                // are the button captions, and the toggle caption flips between enable and disable
                // according to Disabled.
                int index = grid.Rows.Add(
                    string.IsNullOrEmpty(account.Note) ? account.Username : account.Username + "\n" + account.Note,
                    AuthStore.Status(account),
                    account.ExpiresAt,
                    Math.Max(1, account.MaxDevices).ToString(),
                    AuthStore.OnlineDevices(account.Username),
                    string.IsNullOrEmpty(account.LastLogin) ? "—" : account.LastLogin,
                    "+30天", "永久", account.Disabled ? "启用" : "停用", "踢下线", "改密", "删除");
                DataGridViewRow row = grid.Rows[index];
                // The username in Tag is the only key the click handler uses to find the account.
                row.Tag = account.Username;
                // Rows are coloured red only when the status text equals one of these two exact
                // strings, so they must match what AuthStore.Status returns.
                string status = AuthStore.Status(account);
                if (status == "已过期" || status == "已停用")
                {
                    row.DefaultCellStyle.ForeColor = AdminTheme.Error;
                }
            }
            // With no accounts, the summary is replaced by a shorter line with a hint to create
            // one, dropping the client address hint.
            if (grid.Rows.Count == 0)
            {
                summary.Text = (AuthServer.Running ? "授权服务运行中 · 端口 " + AuthServer.Port : "授权服务未运行") + "　·　还没有账号，点「新建账号」添加";
            }
        }

        /// <summary>
        /// Handles every content click in the grid, including clicks on text in data columns. Those
        /// match no case and only cause a refresh.
        /// </summary>
        void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative index means the click was on a header, which carries no account.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            string username = grid.Rows[e.RowIndex].Tag as string;
            if (string.IsNullOrEmpty(username))
            {
                return;
            }
            string column = grid.Columns[e.ColumnIndex].Name;
            // The account is fetched fresh so that toggle uses the current Disabled state. If the
            // account is gone, the click is ignored without refreshing.
            AuthAccount account = AuthStore.Find(username);
            if (account == null)
            {
                return;
            }
            switch (column)
            {
                case "extend":
                    // Adds 30 days, matching the "+30天" caption set in RefreshData.
                    AuthStore.Extend(username, 30);
                    break;
                case "forever":
                    AuthStore.SetForever(username);
                    break;
                case "toggle":
                    // Inverts whatever the store holds now, not the caption shown in the row.
                    AuthStore.SetDisabled(username, !account.Disabled);
                    break;
                case "kick":
                    AuthStore.Kick(username);
                    MessageBox.Show("已让 " + username + " 的所有设备下线。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case "password":
                    // The final true masks the input. PromptForm only rejects empty or blank text,
                    // so the length rule is left to AuthStore.SetPassword.
                    using (PromptForm form = new PromptForm("重置密码", "给 " + username + " 设置新密码（至少 6 位）", "新密码", true))
                    {
                        if (form.ShowDialog(this) == DialogResult.OK)
                        {
                            // A false result is reported as the length message. For example, "abc"
                            // passes PromptForm but is refused here and triggers the warning.
                            if (!AuthStore.SetPassword(username, form.Value))
                            {
                                MessageBox.Show("密码至少 6 位。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            else
                            {
                                MessageBox.Show("密码已修改，该账号的设备已全部下线。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                    break;
                case "delete":
                    // Deletion happens only when the user confirms with OK. Cancel leaves the
                    // account as it was.
                    if (MessageBox.Show("删除账号 " + username + "？删除后该账号无法再登录。", "金话匣", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    {
                        AuthStore.Delete(username);
                    }
                    break;
            }
            // Runs after every click that got past the early returns, including cancelled dialogs
            // and unmatched columns.
            RefreshData();
        }
    }

    /// <summary>新建账号：账号、密码、有效天数、设备数。</summary>
    internal sealed class CreateAccountForm : AdminDialog
    {
        readonly TextBox nameBox;
        readonly TextBox passBox;
        readonly TextBox daysBox;
        readonly TextBox deviceBox;
        readonly TextBox noteBox;
        readonly Label error;

        /// <summary>
        /// These properties stay at their defaults until Submit succeeds, so they are meaningful
        /// only after DialogResult.OK.
        /// </summary>
        public string AccountName { get; private set; }
        public string Password { get; private set; }
        public int Days { get; private set; }
        public int MaxDevices { get; private set; }
        public string Note { get; private set; }

        public CreateAccountForm() : base("新建授权账号", "账号密码登录，设备数决定同时能登录几台电脑", new Size(460, 400))
        {
            Label nameLabel = MakeLabel("账号", 9.5f, AdminTheme.Muted);
            nameLabel.SetBounds(28, 78, 200, 18);
            Controls.Add(nameLabel);
            nameBox = MakeTextBox();
            nameBox.SetBounds(28, 100, 404, 30);
            // The MaxLength limits on the boxes are the only upper bounds on text length in this
            // dialog. Submit checks only minimums.
            nameBox.MaxLength = 20;
            Controls.Add(nameBox);

            Label passLabel = MakeLabel("初始密码（至少 6 位）", 9.5f, AdminTheme.Muted);
            passLabel.SetBounds(28, 138, 300, 18);
            Controls.Add(passLabel);
            passBox = MakeTextBox();
            passBox.SetBounds(28, 160, 404, 30);
            passBox.MaxLength = 40;
            Controls.Add(passBox);

            Label dayLabel = MakeLabel("有效天数（0 = 永久）", 9.5f, AdminTheme.Muted);
            dayLabel.SetBounds(28, 198, 220, 18);
            Controls.Add(dayLabel);
            daysBox = MakeTextBox();
            daysBox.SetBounds(28, 220, 120, 30);
            // The defaults prefill 30 days and 1 device.
            daysBox.Text = "30";
            Controls.Add(daysBox);

            Label deviceLabel = MakeLabel("设备数", 9.5f, AdminTheme.Muted);
            deviceLabel.SetBounds(176, 198, 100, 18);
            Controls.Add(deviceLabel);
            deviceBox = MakeTextBox();
            deviceBox.SetBounds(176, 220, 80, 30);
            deviceBox.Text = "1";
            Controls.Add(deviceBox);

            Label noteLabel = MakeLabel("备注（可选）", 9.5f, AdminTheme.Muted);
            noteLabel.SetBounds(280, 198, 140, 18);
            Controls.Add(noteLabel);
            noteBox = MakeTextBox();
            noteBox.SetBounds(280, 220, 152, 30);
            noteBox.MaxLength = 30;
            Controls.Add(noteBox);

            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, 258, 404, 20);
            Controls.Add(error);

            Button cancel = MakeButton("取消", false);
            cancel.SetBounds(230, 330, 80, 36);
            // Cancel sets DialogResult explicitly, so the caller sees Cancel and skips
            // AuthStore.Create.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            Button ok = MakeButton("创建", true);
            ok.SetBounds(320, 330, 112, 36);
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);
            Shown += delegate { nameBox.Focus(); };
        }

        /// <summary>
        /// Validates the fields in order: name, password, days, devices. The first failure writes
        /// its message, focuses the offending box and returns with the dialog still open.
        /// </summary>
        void Submit()
        {
            // The name is trimmed but the password is not, so surrounding spaces count toward the
            // 6-character minimum. For example, "  ab  " becomes "ab" (length 2) and passes.
            string name = (nameBox.Text ?? "").Trim();
            string password = passBox.Text ?? "";
            if (name.Length < 2)
            {
                error.Text = "账号至少 2 个字符";
                nameBox.Focus();
                return;
            }
            if (password.Length < 6)
            {
                error.Text = "密码至少 6 位";
                passBox.Focus();
                return;
            }
            int days;
            // Rejects text that isn't an integer, values too large for int, and negatives. Per the
            // field label, 0 means permanent.
            if (!int.TryParse((daysBox.Text ?? "").Trim(), out days) || days < 0)
            {
                error.Text = "有效天数要填 0 或正整数";
                daysBox.Focus();
                return;
            }
            int devices;
            // The allowed device count is 1 to 9 inclusive. "0" and "10" both fail.
            if (!int.TryParse((deviceBox.Text ?? "").Trim(), out devices) || devices < 1 || devices > 9)
            {
                error.Text = "设备数填 1-9";
                deviceBox.Focus();
                return;
            }
            AccountName = name;
            Password = password;
            Days = days;
            MaxDevices = devices;
            // The note is trimmed and may be empty. It is the only field with no check.
            Note = (noteBox.Text ?? "").Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>单输入框的小弹窗（重置密码）。</summary>
    internal sealed class PromptForm : AdminDialog
    {
        readonly TextBox input;
        readonly Label error;

        /// <summary>
        /// Set only by a successful Submit, and always trimmed and non-empty.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// When password is true, typed characters are masked. Nothing else in the dialog changes.
        /// </summary>
        public PromptForm(string title, string subtitle, string caption, bool password) : base(title, subtitle, new Size(460, 264))
        {
            Label captionLabel = MakeLabel(caption, 9.5f, AdminTheme.Muted);
            captionLabel.SetBounds(28, 82, 404, 18);
            Controls.Add(captionLabel);
            input = MakeTextBox();
            if (password)
            {
                input.UseSystemPasswordChar = true;
            }
            input.SetBounds(28, 106, 404, 30);
            // Pressing Enter in the box runs the same Submit as the OK button.
            input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    Submit();
                }
            };
            Controls.Add(input);
            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, 146, 404, 20);
            Controls.Add(error);

            Button cancel = MakeButton("取消", false);
            cancel.SetBounds(230, 200, 80, 34);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            Button ok = MakeButton("确定", true);
            ok.SetBounds(320, 200, 112, 34);
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);
            Shown += delegate { input.Focus(); };
        }

        void Submit()
        {
            // The value is trimmed before use, so a password's leading and trailing spaces are
            // dropped. Only the empty result is rejected here.
            string value = (input.Text ?? "").Trim();
            if (value.Length == 0)
            {
                error.Text = "不能为空";
                input.Focus();
                return;
            }
            Value = value;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
