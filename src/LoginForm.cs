/*
 * Runs the sign-in dialog, which can switch into registration mode, and returns an authenticated
 * session to whoever shows it. The constructor loads the auth client's saved state, builds the
 * controls and pre-fills the last remembered account. SetMode toggles between login and register,
 * showing the confirm-password row and resizing the window. Submit validates the fields, then runs
 * the server call on a background task. On success, or on an offline fallback when the server is
 * unreachable, it sets Result and Account and closes with DialogResult.OK. The busy flag blocks a
 * second submit or a mode switch while a request is in flight.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TongueIME
{
    // 登录窗口。账号 + 密码，二选一切换注册
    internal sealed class LoginForm : AdminDialog
    {
        private readonly TextBox userBox;
        private readonly TextBox passBox;
        private readonly TextBox serverBox;
        private readonly CheckBox remember;
        private readonly Label error;
        private readonly Button primary;
        private readonly Label switchLink;
        private readonly Label cancel;
        private readonly Label deviceLabel;
        private readonly Label userCaption;
        private readonly Label passCaption;
        private readonly Label serverCaption;
        private readonly Label confirmCaption;
        private readonly TextBox pass2Box;
        /// <summary>
        /// Read by Submit both inside the background call and after it finishes, so it must not
        /// change while a request is in flight.
        /// </summary>
        private bool registerMode;
        /// <summary>
        /// True from the start of the server call until it returns. SetMode and Submit both return
        /// early while it is set.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Assigned only on the success paths, just before the dialog closes with DialogResult.OK,
        /// so callers should read it only after an OK result.
        /// </summary>
        public AuthResult Result { get; private set; }
        public string Account { get; private set; }

        public LoginForm()
            : base("登录金话匣", "账号密码登录，同一账号只能在一台电脑上使用", new Size(460, 402))
        {
            // Must run before anything below, because ServerUrl, DeviceId, DeviceName and the
            // remembered credentials are all read from AuthClient later in this constructor.
            AuthClient.Load();

            userCaption = MakeLabel("账号", 9.5f, AdminTheme.Muted);
            userCaption.SetBounds(28, 78, 200, 18);
            Controls.Add(userCaption);

            userBox = MakeTextBox();
            userBox.SetBounds(28, 100, 404, 30);
            userBox.MaxLength = 20;
            userBox.KeyDown += OnKeyDown;
            Controls.Add(userBox);

            passCaption = MakeLabel("密码", 9.5f, AdminTheme.Muted);
            passCaption.SetBounds(28, 138, 200, 18);
            Controls.Add(passCaption);

            passBox = MakeTextBox();
            passBox.UseSystemPasswordChar = true;
            passBox.AccessibleName = "密码";
            passBox.SetBounds(28, 160, 404, 30);
            passBox.MaxLength = 40;
            passBox.KeyDown += OnKeyDown;
            Controls.Add(passBox);

            confirmCaption = MakeLabel("确认密码", 9.5f, AdminTheme.Muted);
            confirmCaption.SetBounds(28, 198, 200, 18);
            confirmCaption.Visible = false;
            Controls.Add(confirmCaption);

            pass2Box = MakeTextBox();
            pass2Box.UseSystemPasswordChar = true;
            pass2Box.AccessibleName = "确认密码";
            pass2Box.SetBounds(28, 220, 404, 30);
            pass2Box.MaxLength = 40;
            pass2Box.KeyDown += OnKeyDown;
            pass2Box.Visible = false;
            Controls.Add(pass2Box);

            remember = new CheckBox();
            remember.Text = "记住密码";
            remember.Font = new Font("Microsoft YaHei UI", 9f);
            remember.ForeColor = AdminTheme.Muted;
            remember.BackColor = Color.Transparent;
            remember.FlatStyle = FlatStyle.Flat;
            // Shares its top of 198 with the hidden confirm-password caption. SetMode moves it
            // down by 68 when that row becomes visible.
            remember.SetBounds(26, 198, 120, 22);
            remember.Checked = true;
            Controls.Add(remember);

            error = MakeLabel("", 8.5f, AdminTheme.Error);
            error.SetBounds(28, 222, 404, 20);
            Controls.Add(error);

            serverCaption = MakeLabel("服务器", 8.5f, AdminTheme.Dim);
            serverCaption.SetBounds(28, 246, 46, 18);
            Controls.Add(serverCaption);

            serverBox = MakeTextBox();
            serverBox.Font = new Font("Microsoft YaHei UI", 9f);
            serverBox.SetBounds(76, 243, 356, 26);
            // Pre-filled with the stored server address. Submit saves whatever the box holds
            // before each request.
            serverBox.Text = AuthClient.ServerUrl;
            Controls.Add(serverBox);

            deviceLabel = MakeLabel("设备 " + AuthClient.DeviceId + " · " + AuthClient.DeviceName, 8f, AdminTheme.Dim);
            deviceLabel.SetBounds(28, 272, 404, 18);
            Controls.Add(deviceLabel);

            switchLink = MakeLabel("没有账号？注册试用", 9f, AdminTheme.Gold);
            switchLink.SetBounds(28, 342, 200, 22);
            switchLink.Cursor = Cursors.Hand;
            switchLink.Click += delegate { SetMode(!registerMode); };
            Controls.Add(switchLink);

            primary = MakeButton("登录", true);
            primary.SetBounds(312, 336, 120, 36);
            primary.Click += delegate { Submit(); };
            Controls.Add(primary);

            cancel = MakeLabel("退出", 9f, AdminTheme.Dim);
            cancel.SetBounds(250, 342, 50, 22);
            cancel.Cursor = Cursors.Hand;
            // Closes with DialogResult.Cancel and leaves Result and Account null.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            string savedUser;
            string savedPass;
            // The remember box ends up checked only when a password was also saved. For example, a
            // saved user "abc" with an empty saved password fills the account, leaves the password
            // blank and unchecks the box.
            AuthClient.LoadRemembered(out savedUser, out savedPass);
            if (savedUser.Length > 0)
            {
                userBox.Text = savedUser;
                passBox.Text = savedPass;
                remember.Checked = savedPass.Length > 0;
            }

            // Focus is set on Shown rather than in the constructor because the controls cannot
            // take focus before the form is displayed. The first empty field wins, and a fully
            // filled form focuses the login button.
            Shown += delegate
            {
                if (userBox.Text.Length == 0) { userBox.Focus(); }
                else if (passBox.Text.Length == 0) { passBox.Focus(); }
                else { primary.Focus(); }
            };
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The three credential boxes share this handler, so Enter in any of them submits.
            // SuppressKeyPress stops the Enter key from being passed on to the text box.
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                Submit();
            }
        }

        private void SetMode(bool register)
        {
            // Switching mode during a request would change which call the background task makes
            // and how the result is handled afterwards.
            if (busy)
            {
                return;
            }
            registerMode = register;
            HeaderTitle.Text = register ? "注册金话匣" : "登录金话匣";
            HeaderSubtitle.Text = register ? "注册后自动登录，试用期内可正常使用" : "账号密码登录，同一账号只能在一台电脑上使用";
            primary.Text = register ? "注册并登录" : "登录";
            switchLink.Text = register ? "已有账号？返回登录" : "没有账号？注册试用";
            // Submit turns this label muted to show progress, so it is reset to the error colour
            // here.
            error.ForeColor = AdminTheme.Error;
            error.Text = "";

            confirmCaption.Visible = register;
            pass2Box.Visible = register;

            // Register mode shows the confirm-password row, so every control below it moves down
            // 68 pixels and the window grows from 402 to 470 tall. The base tops here must match
            // the SetBounds values in the constructor, or the two modes drift apart.
            int shift = register ? 68 : 0;
            remember.Top = 198 + shift;
            error.Top = 222 + shift;
            serverCaption.Top = 246 + shift;
            serverBox.Top = 243 + shift;
            deviceLabel.Top = 272 + shift;
            switchLink.Top = 342 + shift;
            primary.Top = 336 + shift;
            cancel.Top = 342 + shift;
            ClientSize = new Size(460, register ? 470 : 402);

            if (register)
            {
                pass2Box.Focus();
            }
            else
            {
                passBox.Focus();
            }
        }

        /// <summary>
        /// async void because it is called straight from the click and key handlers. After the
        /// await it resumes on the UI thread and updates the controls there.
        /// </summary>
        private async void Submit()
        {
            // Guards against a double submit, for example Enter pressed while a click is already
            // being processed.
            if (busy)
            {
                return;
            }
            // The account name is trimmed, but the password is not. Leading or trailing spaces
            // count toward the six-character minimum and are sent as typed.
            string user = (userBox.Text ?? "").Trim();
            string pass = passBox.Text ?? "";
            string server = (serverBox.Text ?? "").Trim();
            // Checks run in order, and the first failure shows its message, focuses the field at
            // fault and returns before any network work.
            if (user.Length < 2)
            {
                error.Text = "请输入账号（至少 2 个字符）";
                userBox.Focus();
                return;
            }
            if (pass.Length < 6)
            {
                error.Text = "密码至少 6 位";
                passBox.Focus();
                return;
            }
            if (registerMode && pass2Box.Text != pass)
            {
                error.Text = "两次输入的密码不一致";
                pass2Box.Focus();
                return;
            }
            if (server.Length == 0)
            {
                error.Text = "请填写授权服务器地址";
                serverBox.Focus();
                return;
            }

            // The button is disabled and busy is set before the await, so the form cannot start a
            // second request.
            busy = true;
            primary.Enabled = false;
            primary.Text = registerMode ? "正在注册…" : "正在登录…";
            error.ForeColor = AdminTheme.Muted;
            error.Text = "正在连接 " + AuthClient.Normalize(server);
            // Saved before the request, so the address the user typed persists even if the login
            // then fails.
            AuthClient.SaveServer(server);

            AuthResult r;
            try
            {
                // Runs the blocking auth call off the UI thread. The lambda reads registerMode
                // when the task starts.
                r = await Task.Run(() => registerMode ? AuthClient.Register(user, pass) : AuthClient.Login(user, pass));
            }
            catch (Exception ex)
            {
                // Turns an exception into a failed result carrying the exception's message, which
                // the failure path below then handles.
                r = new AuthResult();
                r.Message = ex.Message;
            }

            busy = false;
            primary.Enabled = true;

            if (r != null && r.Ok)
            {
                AuthClient.RememberCredentials(user, pass, remember.Checked);
                Result = r;
                // If the server returns an empty username, the name the user typed is used as the
                // account.
                Account = r.Username.Length > 0 ? r.Username : user;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            primary.Text = registerMode ? "注册并登录" : "登录";
            error.ForeColor = AdminTheme.Error;
            string message = r != null ? r.Message : "登录失败";
            // For network failures the server's message is replaced with a hint to check the
            // server address and network.
            if (r != null && r.Network)
            {
                message = "连不上授权服务器，请检查服务器地址和网络";
            }
            if (r != null && r.Network)
            {
                if (registerMode)
                {
                    // In register mode the user is asked whether to create a local offline account
                    // with a limited trial period instead.
                    DialogResult pick = MessageBox.Show(
                        "连不上授权服务器。\n\n" +
                        "要在这台电脑上创建离线账号吗？离线账号可以正常使用 " + AuthClient.OfflineTrialDays + " 天，" +
                        "以后服务器能连上时会自动转成正式账号。",
                        "金话匣", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (pick == DialogResult.Yes)
                    {
                        AuthResult offline = AuthClient.CreateOfflineAccount(user, pass);
                        if (offline.Ok)
                        {
                            AuthClient.RememberCredentials(user, pass, remember.Checked);
                            Result = offline;
                            Account = offline.Username;
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                        // If offline creation fails, its message is shown. Declining the prompt
                        // keeps the network hint.
                        message = offline.Message;
                    }
                }
                else
                {
                    // In login mode the credentials are checked against locally stored offline
                    // data without asking. Success signs in exactly as the online path does.
                    AuthResult offline = AuthClient.VerifyOffline(user, pass, false);
                    if (offline.Ok)
                    {
                        AuthClient.RememberCredentials(user, pass, remember.Checked);
                        Result = offline;
                        Account = offline.Username;
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    message = "连不上授权服务器，" + offline.Message;
                }
            }
            error.Text = message;
            // After a failure, a wrong password focuses the password box and an unknown account
            // focuses the account box. Any other failure code leaves focus where it is.
            if (r != null && r.Code == "bad_password")
            {
                passBox.Focus();
            }
            else if (r != null && r.Code == "no_account")
            {
                userBox.Focus();
            }
        }
    }
}
