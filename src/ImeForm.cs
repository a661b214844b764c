using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TongueIME
{
    // 主窗口：边写边译。上面写中文，停笔片刻后交给本地模型，下面出译文
    internal sealed class ImeForm : Form
    {
        static readonly string[] TargetCodes = { "en", "ja", "ko", "fr", "de", "ru" };
        static readonly string[] TargetNames = { "英语", "日语", "韩语", "法语", "德语", "俄语" };

        internal readonly TextBox input;
        internal readonly TextBox output;
        internal readonly ComboBox target;
        internal readonly Label status;
        internal readonly Label notice;
        internal readonly Label message;
        internal readonly NotifyIcon trayIcon;
        readonly Timer pause;
        readonly Timer refresh;
        readonly string account;
        bool hidden;
        string lockMessage = "";
        int sequence;

        public ImeForm(bool tray, string account)
        {
            this.account = account;
            hidden = tray;
            Text = Program.WindowTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 540);
            MinimumSize = new Size(620, 480);
            BackColor = AdminTheme.Background;
            ForeColor = AdminTheme.Ink;
            Font = new Font("Microsoft YaHei UI", 9f);

            status = AdminDialog.MakeLabel("", 9f, AdminTheme.Muted);
            status.SetBounds(24, 14, 712, 20);
            status.AutoEllipsis = true;
            Controls.Add(status);

            notice = AdminDialog.MakeLabel("", 9.5f, AdminTheme.Gold);
            notice.BackColor = AdminTheme.Card;
            notice.Padding = new Padding(10, 6, 10, 6);
            notice.SetBounds(24, 40, 712, 48);
            notice.AutoEllipsis = true;
            notice.Visible = false;
            Controls.Add(notice);

            Label inputCaption = AdminDialog.MakeLabel("原文", 9.5f, AdminTheme.Muted);
            inputCaption.SetBounds(24, 100, 200, 20);
            Controls.Add(inputCaption);

            Label targetCaption = AdminDialog.MakeLabel("译成", 9.5f, AdminTheme.Muted);
            targetCaption.SetBounds(586, 100, 40, 20);
            Controls.Add(targetCaption);
            target = new ComboBox();
            target.DropDownStyle = ComboBoxStyle.DropDownList;
            target.FlatStyle = FlatStyle.Flat;
            target.BackColor = AdminTheme.Card;
            target.ForeColor = AdminTheme.Ink;
            target.Items.AddRange(TargetNames);
            target.SelectedIndex = 0;
            target.SetBounds(628, 96, 108, 26);
            Controls.Add(target);

            input = AdminDialog.MakeTextBox();
            input.Multiline = true;
            input.AcceptsReturn = true;
            input.ScrollBars = ScrollBars.Vertical;
            input.SetBounds(24, 128, 712, 150);
            Controls.Add(input);

            Label outputCaption = AdminDialog.MakeLabel("译文", 9.5f, AdminTheme.Muted);
            outputCaption.SetBounds(24, 290, 200, 20);
            Controls.Add(outputCaption);

            output = AdminDialog.MakeTextBox();
            output.Multiline = true;
            output.ReadOnly = true;
            output.ScrollBars = ScrollBars.Vertical;
            output.SetBounds(24, 316, 712, 150);
            Controls.Add(output);

            message = AdminDialog.MakeLabel("", 9f, AdminTheme.Error);
            message.SetBounds(24, 474, 712, 20);
            message.AutoEllipsis = true;
            Controls.Add(message);

            Button admin = AdminDialog.MakeButton("管理后台", false);
            admin.SetBounds(24, 498, 110, 32);
            admin.Click += delegate { OpenAdmin(); };
            Controls.Add(admin);

            Button logout = AdminDialog.MakeButton("退出登录", false);
            logout.SetBounds(626, 498, 110, 32);
            logout.Click += delegate
            {
                // The next start finds no session and shows the login window.
                AuthClient.Logout(true);
                Close();
            };
            Controls.Add(logout);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = SystemIcons.Application;
            trayIcon.Text = "金话匣";
            trayIcon.ContextMenuStrip = new ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("显示", null, delegate { ShowFromTray(); });
            trayIcon.ContextMenuStrip.Items.Add("退出", null, delegate { Close(); });
            trayIcon.DoubleClick += delegate { ShowFromTray(); };
            trayIcon.Visible = true;

            // Each change restarts the pause, so only text the user stopped writing is sent.
            pause = new Timer();
            pause.Interval = 700;
            pause.Tick += delegate { Translate(); };
            input.TextChanged += delegate { pause.Stop(); pause.Start(); };
            target.SelectedIndexChanged += delegate { pause.Stop(); pause.Start(); };

            refresh = new Timer();
            refresh.Interval = 30000;
            refresh.Tick += delegate { RefreshStatus(); };
            refresh.Start();

            AuthClient.Locked += OnLocked;
            FormClosed += delegate
            {
                AuthClient.Locked -= OnLocked;
                pause.Stop();
                refresh.Stop();
                trayIcon.Dispose();
                LocalModel.Stop();
                // Under Mono the message loop can outlive the main window once dialogs have been
                // nested over it; ending the loop this window runs in makes closing it end the program.
                if (Application.MessageLoop) Application.ExitThread();
            };
            LocalModel.StartAsync();
            if (!AuthClient.Offline) AuthClient.StartHeartbeat();
            RefreshStatus();
        }

        /// <summary>
        /// A tray start keeps the window hidden until the tray icon asks for it.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (hidden)
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        void ShowFromTray()
        {
            hidden = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        internal async void Translate()
        {
            pause.Stop();
            string text = input.Text;
            if (text.Trim().Length == 0)
            {
                output.Text = "";
                message.Text = "";
                return;
            }
            string refusal = Refusal();
            if (refusal != null)
            {
                output.Text = "";
                ShowMessage(refusal, AdminTheme.Error);
                return;
            }
            string code = TargetCodes[target.SelectedIndex];
            int mine = ++sequence;
            ShowMessage("正在翻译…", AdminTheme.Dim);
            string translation = "";
            bool ok = await Task.Run(() => LocalModel.EnsureStarted() && LocalModel.TryTranslate(text, code, out translation));
            // Text written while the model worked has started a newer request; only that one shows.
            if (mine != sequence) return;
            if (!ok)
            {
                ShowMessage("翻译失败：本地翻译模型没有响应，请稍后再试", AdminTheme.Error);
                return;
            }
            output.Text = translation;
            message.Text = "";
            UserStore.CountTranslation();
        }

        /// <summary>
        /// Why nothing may be sent now, or null: the login (AuthClient.CanUse) and this PC's
        /// access for the current Windows account are both checked on every translation.
        /// </summary>
        string Refusal()
        {
            if (!AuthClient.CanUse)
            {
                if (lockMessage.Length > 0) return lockMessage;
                if (!AuthClient.LoggedIn) return "未登录，请退出登录后重新登录";
                if (AuthClient.Offline) return "离线试用已到期，请先启动后台并联网";
                return "超过 " + AuthClient.GraceDays + " 天没连上授权服务器，请先启动后台";
            }
            UserAccess access = UserStore.GetAccess(UserStore.GetUserBySid(UserStore.CurrentSid));
            if (!access.Allowed) return "本机账户" + access.Status + "，请联系所有者";
            return null;
        }

        internal void RefreshStatus()
        {
            string text = "账号 " + account;
            if (AuthClient.ExpiresAt.Length > 0) text += " · 到期 " + AuthClient.ExpiresAt;
            if (AuthClient.Offline) text += " · 离线账号";
            if (AuthClient.NetLost) text += " · 授权服务器未连接";
            if (AuthClient.SyncNote.Length > 0) text += " · " + AuthClient.SyncNote;
            if (lockMessage.Length > 0) text += " · 已锁定";
            status.Text = text;
            string announcement = UserStore.GetAnnouncement();
            notice.Text = "公告：" + announcement;
            notice.Visible = announcement.Length > 0;
        }

        /// <summary>
        /// Raised on the heartbeat's timer thread; the window stops translating and says why.
        /// </summary>
        void OnLocked(string reason)
        {
            lockMessage = string.IsNullOrEmpty(reason) ? "登录已失效，请重新登录" : reason;
            try
            {
                BeginInvoke((Action)delegate
                {
                    output.Text = "";
                    RefreshStatus();
                    ShowMessage(lockMessage, AdminTheme.Error);
                    MessageBox.Show(this, lockMessage, "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            }
            catch (InvalidOperationException) { }
        }

        void OpenAdmin()
        {
            if (!UserStore.IsOwner)
            {
                MessageBox.Show(this, "只有所有者的 Windows 账户可以访问管理后台。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool setup = !UserStore.HasAdminPassword;
            using (PasswordForm form = new PasswordForm(setup))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                bool passed = setup ? UserStore.SetAdminPassword(form.PasswordValue) : UserStore.CheckAdminPassword(form.PasswordValue);
                if (!passed)
                {
                    MessageBox.Show(this, setup ? "密码保存失败，请重试。" : "管理员密码不正确。", "金话匣", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            using (AdminForm admin = new AdminForm())
            {
                admin.ShowDialog(this);
            }
            RefreshStatus();
        }

        void ShowMessage(string text, Color color)
        {
            message.ForeColor = color;
            message.Text = text;
        }
    }
}
