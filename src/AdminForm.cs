/*
 * Builds the owner-only admin window and keeps it in step with the static UserStore. The
 * constructor lays out a statistics strip, the data-file path, a user grid with two button
 * columns, and a row of action buttons, all at fixed pixel positions. The ownership check runs on
 * Shown rather than in the constructor, and only after it passes does RefreshData fill the labels
 * and grid. RefreshData tags each grid row with the user's Sid, and GridCellContentClick uses that
 * tag to find the user again, then either opens the expiry dialog or flips the access override,
 * and refreshes afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TongueIME
{
    // 管理后台：只有所有者的 Windows 账户可进入
    internal sealed class AdminForm : AdminDialog
    {
        /// <summary>
        /// These four value labels start as placeholders ("0" or "—") and are only overwritten by
        /// RefreshData.
        /// </summary>
        readonly Label userCountValue;
        readonly Label translationsValue;
        readonly Label ownerValue;
        readonly Label serviceValue;
        /// <summary>
        /// Rows are cleared and rebuilt from a fresh snapshot on every RefreshData; each row's Tag
        /// carries the user's Sid.
        /// </summary>
        readonly DataGridView grid;

        /// <summary>
        /// Every child control below is positioned with SetBounds inside this 1080x620 client size,
        /// so moving one control may mean shifting its neighbours by hand.
        /// </summary>
        public AdminForm() : base("金话匣 · 管理后台", "仅所有者 Windows 账户 + 管理员密码可访问", new Size(1080, 620))
        {
            // 统计卡片
            Panel stat = new Panel();
            stat.BackColor = AdminTheme.Card;
            stat.SetBounds(28, 82, 1024, 62);
            Controls.Add(stat);
            Label userTitle = MakeLabel("用户数", 8.5f, AdminTheme.Muted);
            userTitle.SetBounds(18, 8, 120, 16);
            stat.Controls.Add(userTitle);
            userCountValue = MakeLabel("0", 14f, AdminTheme.Gold);
            userCountValue.SetBounds(18, 26, 120, 28);
            stat.Controls.Add(userCountValue);
            Label transTitle = MakeLabel("总翻译次数", 8.5f, AdminTheme.Muted);
            transTitle.SetBounds(170, 8, 140, 16);
            stat.Controls.Add(transTitle);
            translationsValue = MakeLabel("0", 14f, AdminTheme.Gold);
            translationsValue.SetBounds(170, 26, 150, 28);
            stat.Controls.Add(translationsValue);
            Label ownerTitle = MakeLabel("所有者", 8.5f, AdminTheme.Muted);
            ownerTitle.SetBounds(360, 8, 180, 16);
            stat.Controls.Add(ownerTitle);
            ownerValue = MakeLabel("—", 11f, AdminTheme.Ink);
            ownerValue.SetBounds(360, 28, 260, 24);
            stat.Controls.Add(ownerValue);
            Label svcTitle = MakeLabel("授权服务", 8.5f, AdminTheme.Muted);
            svcTitle.SetBounds(650, 8, 200, 16);
            stat.Controls.Add(svcTitle);
            serviceValue = MakeLabel("—", 11f, AdminTheme.Gold);
            serviceValue.SetBounds(650, 28, 350, 24);
            stat.Controls.Add(serviceValue);

            // 数据文件路径
            Label fileLabel = MakeLabel("数据文件", 8.5f, AdminTheme.Dim);
            fileLabel.SetBounds(28, 154, 1024, 16);
            Controls.Add(fileLabel);
            // Falls back to an empty string when StorePath is null, so the label simply shows
            // nothing.
            Label filePath = MakeLabel(UserStore.StorePath ?? "", 8f, AdminTheme.Dim);
            filePath.SetBounds(28, 168, 1024, 18);
            // Long paths are cut with an ellipsis so they stay within the 1024-pixel width.
            filePath.AutoEllipsis = true;
            Controls.Add(filePath);

            // 用户列表
            grid = new DataGridView();
            grid.SetBounds(28, 196, 1024, 330);
            grid.BackgroundColor = AdminTheme.Card;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = AdminTheme.Border;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            // The grid is display-only; the only changes to its rows come from RefreshData and the
            // button clicks.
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
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0x33, 0x2B, 0x1D);
            grid.DefaultCellStyle.SelectionForeColor = AdminTheme.Gold;
            grid.DefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9.5f);
            grid.RowTemplate.Height = 30;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Column order matters: RefreshData passes cell values positionally in exactly this
            // order, and the FillWeight lines below address the columns by index 0 to 8.
            grid.Columns.Add("name", "用户名");
            grid.Columns.Add("role", "角色");
            grid.Columns.Add("status", "状态");
            grid.Columns.Add("created", "创建时间");
            grid.Columns.Add("expires", "到期时间");
            grid.Columns.Add("last", "最后使用");
            grid.Columns.Add("count", "翻译次数");
            // The Name "action" (and "expiry" below) is what GridCellContentClick compares
            // against, so renaming either column silently stops its clicks from doing anything.
            DataGridViewButtonColumn actionCol = new DataGridViewButtonColumn();
            actionCol.Name = "action";
            actionCol.HeaderText = "操作";
            actionCol.FlatStyle = FlatStyle.Flat;
            actionCol.DefaultCellStyle.BackColor = AdminTheme.Panel;
            actionCol.DefaultCellStyle.ForeColor = AdminTheme.Gold;
            actionCol.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0x33, 0x2B, 0x1D);
            actionCol.DefaultCellStyle.SelectionForeColor = AdminTheme.Gold;
            grid.Columns.Add(actionCol);
            DataGridViewButtonColumn expiryCol = new DataGridViewButtonColumn();
            expiryCol.Name = "expiry";
            expiryCol.HeaderText = "改期";
            expiryCol.FlatStyle = FlatStyle.Flat;
            expiryCol.DefaultCellStyle.BackColor = AdminTheme.Panel;
            expiryCol.DefaultCellStyle.ForeColor = AdminTheme.Gold;
            expiryCol.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0x33, 0x2B, 0x1D);
            expiryCol.DefaultCellStyle.SelectionForeColor = AdminTheme.Gold;
            grid.Columns.Add(expiryCol);
            // The nine weights sum to 100, so each acts as a percentage of the fill width; for
            // example, the user-name column gets about 16% of the 1024-pixel grid, roughly 164
            // pixels before any scrollbar.
            grid.Columns[0].FillWeight = 16f;
            grid.Columns[1].FillWeight = 10f;
            grid.Columns[2].FillWeight = 10f;
            grid.Columns[3].FillWeight = 13f;
            grid.Columns[4].FillWeight = 13f;
            grid.Columns[5].FillWeight = 13f;
            grid.Columns[6].FillWeight = 7f;
            grid.Columns[7].FillWeight = 9f;
            grid.Columns[8].FillWeight = 9f;
            // CellContentClick fires when the content of a cell is clicked, which is how the
            // button columns report presses.
            grid.CellContentClick += GridCellContentClick;
            Controls.Add(grid);

            Button refreshButton = MakeButton("刷新", false);
            Label hint = MakeLabel("提示：点「改期」可设置具体到期时间或永久有效；「允许 / 停用」控制是否放行。", 8.5f, AdminTheme.Dim);
            hint.SetBounds(28, 534, 900, 18);
            Controls.Add(hint);
            refreshButton.SetBounds(28, 560, 80, 34);
            refreshButton.Click += delegate { RefreshData(); };
            Controls.Add(refreshButton);
            Button pwButton = MakeButton("修改管理员密码", false);
            pwButton.SetBounds(116, 560, 140, 34);
            pwButton.Click += delegate { ChangePassword(); };
            Controls.Add(pwButton);
            Button noticeButton = MakeButton("发布公告", false);
            noticeButton.SetBounds(264, 560, 120, 34);
            noticeButton.Click += delegate
            {
                using (AnnouncementForm dlg = new AnnouncementForm())
                {
                    // Only a confirmed dialog produces the information message; cancelling it
                    // shows nothing.
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        MessageBox.Show("公告已保存，主程序会在约 30 秒内刷新显示。", "金话匣 · 管理后台", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };
            Controls.Add(noticeButton);
            Button accountManageButton = MakeButton("授权账号", true);
            accountManageButton.SetBounds(392, 560, 120, 34);
            accountManageButton.Click += delegate
            {
                using (AccountManagerForm dlg = new AccountManagerForm())
                {
                    dlg.ShowDialog(this);
                }
                // The refresh runs whatever the account dialog returned, so the grid and counts
                // always reflect any changes made in it.
                RefreshData();
            };
            Controls.Add(accountManageButton);
            Button closeButton = MakeButton("关闭", true);
            closeButton.SetBounds(960, 560, 92, 34);
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            // The owner check happens here, after the form is already built and shown; a non-owner
            // gets a warning and the form closes before RefreshData ever loads user data into it.
            Shown += delegate
            {
                if (!UserStore.IsOwner)
                {
                    MessageBox.Show("只有所有者的 Windows 账户可以访问管理后台。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
                RefreshData();
            };
        }

        /// <summary>
        /// Rereads every statistic and the service status, then rebuilds the grid rows from a
        /// snapshot of the users; it is called after any action that can change user data.
        /// </summary>
        void RefreshData()
        {
            userCountValue.Text = UserStore.UserCount.ToString();
            translationsValue.Text = UserStore.TotalTranslations.ToString();
            ownerValue.Text = UserStore.OwnerName;
            // For example, a running service on port 8766 shows "运行中 · 端口 8766"; a stopped one
            // shows "未启动" alone when LastError is empty, or "未启动（msg）" when it holds msg.
            // LastError must be a string here, because its Length is read directly.
            serviceValue.Text = AuthServer.Running
                ? ("运行中 · 端口 " + AuthServer.Port)
                : "未启动" + (AuthServer.LastError.Length > 0 ? ("（" + AuthServer.LastError + "）") : "");
            serviceValue.ForeColor = AuthServer.Running ? AdminTheme.Gold : AdminTheme.Error;
            // Clearing first means the row set always matches the current snapshot, with no
            // leftovers from users that have gone.
            grid.Rows.Clear();
            string owner = UserStore.OwnerName;
            string currentUser = UserStore.CurrentUsername;
            foreach (UserRecord user in UserStore.GetUsersSnapshot())
            {
                // Usernames are compared case-insensitively, so a user who is both the owner and
                // the current user gets the combined role "所有者 / 当前", and a user who is neither
                // gets an empty role.
                bool isOwner = string.Equals(user.Username, owner, StringComparison.OrdinalIgnoreCase);
                bool isCurrent = string.Equals(user.Username, currentUser, StringComparison.OrdinalIgnoreCase);
                string role = isOwner && isCurrent ? "所有者 / 当前" : (isOwner ? "所有者" : (isCurrent ? "当前用户" : ""));
                UserAccess access = UserStore.GetAccess(user);
                // The action cell shows the opposite of the current state: an allowed user shows
                // "停用", a blocked one shows "允许". A missing expiry is shown as "—".
                grid.Rows.Add(user.Username, role, access.Status, user.Created,
                    string.IsNullOrEmpty(user.ExpiresAt) ? "—" : user.ExpiresAt,
                    user.LastActive, user.Translations, access.Allowed ? "停用" : "允许", "改期");
                // Storing the Sid lets the click handler find the user by identity instead of by
                // row position.
                grid.Rows[grid.Rows.Count - 1].Tag = user.Sid;
            }
            // Clearing the current cell as well as the selection keeps any row from looking
            // highlighted after the rebuild.
            grid.ClearSelection();
            grid.CurrentCell = null;
        }

        void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header click reports a row index of -1, so it is ignored here.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string colName = grid.Columns[e.ColumnIndex].Name;
            if (colName != "action" && colName != "expiry") return;
            // If the Tag is missing or no user matches the Sid any more, the lookup yields null
            // and the click does nothing.
            string sid = grid.Rows[e.RowIndex].Tag as string;
            UserRecord user = UserStore.GetUserBySid(sid);
            if (user == null) return;
            if (colName == "expiry")
            {
                // 改期：弹窗设置到期时间
                using (ExpiryForm dlg = new ExpiryForm(user.Username, user))
                {
                    // The grid is only refreshed when the expiry dialog is confirmed.
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        RefreshData();
                    }
                }
                return;
            }
            // Toggles access by passing 2 when the user is currently allowed and 1 otherwise,
            // which matches the "停用" or "允许" label the button showed; the refresh then flips that
            // label.
            bool currentAllowed = UserStore.GetAccess(user).Allowed;
            UserStore.SetUserOverride(sid, currentAllowed ? 2 : 1);
            RefreshData();
        }

        void ChangePassword()
        {
            using (PasswordForm dlg = new PasswordForm(true))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // SetAdminPassword reports success as a bool, and that value alone decides which
                // message appears; a cancelled dialog returns earlier without any message.
                if (UserStore.SetAdminPassword(dlg.PasswordValue))
                {
                    MessageBox.Show("管理员密码已更新。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("密码修改失败，请重试。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
