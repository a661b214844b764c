/*
 * Lets only one instance run at a time. A second launch brings the running window to the front and
 * exits. The first launch sets up the user store, auth server and client, restores a saved login
 * or shows the login form, and then runs the main form until it closes.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

namespace TongueIME
{
    static class Program
    {
        /// <summary>
        /// FindWindow matches this exact title, so a running window with any other title is not
        /// found.
        /// </summary>
        internal const string WindowTitle = "金话匣 · 边写边译";

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowTitle);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        static void Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
            // The OR adds TLS 1.2 and keeps the protocols already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            bool tray = false;
            foreach (string arg in args)
                if (arg == "--tray") tray = true;
            bool createdNew;
            // The mutex is held for the whole using block; createdNew is false when another
            // process already owns it.
            using (Mutex mutex = new Mutex(true, "JinHuaXia.SingleInstance.v1", out createdNew))
            {
                if (!createdNew)
                {
                    IntPtr hwnd = FindWindow(null, WindowTitle);
                    // 5 is SW_SHOW. If no window is found, this instance still exits.
                    if (hwnd != IntPtr.Zero) { ShowWindow(hwnd, 5); SetForegroundWindow(hwnd); }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                UserStore.Initialize();
                AuthServer.Start();
                AuthClient.Load();
                string account;
                string restored;
                // When no saved login can be restored, cancelling the login dialog ends the
                // program.
                if (!AuthClient.TryRestore(out restored))
                {
                    using (var login = new LoginForm())
                    {
                        if (login.ShowDialog() != DialogResult.OK) return;
                        account = login.Account;
                    }
                }
                else
                {
                    account = AuthClient.Username;
                }
                // An empty account from either path exits before the main form is shown.
                if (string.IsNullOrEmpty(account)) return;
                if (!UserStore.EnsureUserNamed(account)) return;
                Application.Run(new ImeForm(tray, account));
                // This runs only after the main form closes; the earlier returns skip it.
                AuthServer.Stop();
            }
        }
    }
}
