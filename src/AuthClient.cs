/*
 * Keeps the client's licence session in process-wide static state and persists it as JSON and
 * settings files under the user's application-data folder. Login and Register post credentials to
 * the configured server through Send, which parses replies with Fill and copies any returned token
 * into the shared fields. After startup, TryRestore rebuilds the session from disk, and two timers
 * keep it alive: the heartbeat renews a grace window or locks the client out, and the sync timer
 * upgrades a local offline account to a server account. All shared fields are changed under the
 * Sync lock, and CanUse combines them into one yes/no answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TongueIME
{
    /// <summary>
    /// Static facade; every member shares the fields below, so a change here affects all callers in
    /// the process.
    /// </summary>
    public static class AuthClient
    {
        /// <summary>
        /// Used by Load when the settings file has no server entry or reading it throws.
        /// </summary>
        public const string DefaultServer = "https://auth.example";
        /// <summary>
        /// Days a successful heartbeat, login or sync extends GraceUntil; e.g. a success at noon on
        /// day 1 keeps CanUse true until noon on day 4 even with no further contact.
        /// </summary>
        public const int GraceDays = 3;
        /// <summary>
        /// Lifetime of a locally created offline account, written both to the offline file's expiry
        /// and to GraceUntil.
        /// </summary>
        public const int OfflineTrialDays = 3;
        /// <summary>
        /// Guards the session fields and both timer references; timer callbacks run on thread-pool
        /// threads concurrently with UI calls.
        /// </summary>
        static readonly object Sync = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static Timer heartbeat, syncTimer;
        static string deviceId;
        /// <summary>
        /// Consecutive network-failed heartbeats; reset to zero on any success and only counted,
        /// not checked, in this class.
        /// </summary>
        static int failures;
        /// <summary>
        /// Set when the server rejects the session for a non-network reason; CanUse stays false
        /// until a login, restore or logout clears it.
        /// </summary>
        static bool locked;
        /// <summary>
        /// Plain password kept in memory only while an offline account may still be upgraded by
        /// SyncTick; cleared once the account is online or logged out.
        /// </summary>
        static string syncPassword;

        public static string ServerUrl = "";
        public static string Username = "";
        public static string Token = "";
        public static string ExpiresAt = "";
        public static int MaxDevices = 1;
        /// <summary>
        /// End of the period in which the client may run without a fresh server answer; MinValue
        /// means never usable.
        /// </summary>
        public static DateTime GraceUntil = DateTime.MinValue;
        /// <summary>
        /// Set by Tick once heartbeats fail over the network after GraceUntil has passed; it blocks
        /// CanUse even if GraceUntil is later pushed forward by other code.
        /// </summary>
        public static bool Stale;
        public static bool Offline;
        public static bool NetLost;
        /// <summary>
        /// User-facing status text from the offline-to-online sync, written by SyncTick and cleared
        /// by Fill.
        /// </summary>
        public static string SyncNote = "";

        /// <summary>
        /// Raised at most once per lockout from the heartbeat thread, with the server's message,
        /// when a heartbeat is refused for a non-network reason.
        /// </summary>
        public static event Action<string> Locked;

        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolleNex"); }
        }
        public static string SettingsPath { get { return Path.Combine(DataDir, "settings.ini"); } }
        public static string SessionPath { get { return Path.Combine(DataDir, "session.dat"); } }
        public static string OfflinePath { get { return Path.Combine(DataDir, "offline.dat"); } }

        public static bool LoggedIn { get { lock (Sync) return Token.Length > 0; } }
        /// <summary>
        /// True only with a token, not locked, not stale and before GraceUntil; offline accounts
        /// pass because they set GraceUntil to their expiry.
        /// </summary>
        public static bool CanUse
        {
            get
            {
                lock (Sync)
                {
                    if (Token.Length == 0 || locked) return false;
                    if (Stale) return false;
                    return DateTime.Now < GraceUntil;
                }
            }
        }

        /// <summary>
        /// Computed once and cached; the value is a SHA-1 digest of a machine identifier, so it
        /// stays the same across runs on one machine.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                if (deviceId != null) return deviceId;
                string raw = "";
                try
                {
                    // Reads the Windows machine GUID; any failure leaves raw empty and falls
                    // through to the machine-name fallback.
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                        if (k != null) raw = Convert.ToString(k.GetValue("MachineGuid"));
                }
                catch { }
                if (string.IsNullOrEmpty(raw))
                {
                    try { raw = Environment.MachineName + "|" + Environment.OSVersion.VersionString; }
                    catch { raw = "unknown"; }
                }
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("SolleNex|" + raw));
                    StringBuilder sb = new StringBuilder();
                    // Takes the first 6 hash bytes as 12 hex digits; e.g. digits 0A1B2C3D4E5F
                    // become 0A1B-2C3D-4E5F below.
                    for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("X2"));
                    string hex = sb.ToString();
                    deviceId = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
                }
                return deviceId;
            }
        }

        public static string DeviceName
        {
            get
            {
                try { return Environment.MachineName; }
                catch { return "PC"; }
            }
        }

        /// <summary>
        /// Must run before any Send, because Send refuses to work while ServerUrl is empty; any
        /// failure falls back to the default server.
        /// </summary>
        public static void Load()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                string s = ReadSetting("server");
                if (string.IsNullOrEmpty(s)) s = DefaultServer;
                ServerUrl = Normalize(s);
            }
            catch { ServerUrl = DefaultServer; }
        }

        public static string Normalize(string url)
        {
            url = (url ?? "").Trim();
            if (url.Length == 0) return "";
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "http://" + url;
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Updates memory and disk together; an existing session file naming another server will
        /// then be refused by TryRestore.
        /// </summary>
        public static void SaveServer(string url)
        {
            ServerUrl = Normalize(url);
            WriteSetting("server", ServerUrl);
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose text before the first '=' matches name
        /// case-insensitively; a line starting with '=' never matches, and a missing file or read
        /// error gives null.
        /// </summary>
        public static string ReadSetting(string name)
        {
            try
            {
                if (!File.Exists(SettingsPath)) return null;
                foreach (string raw in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                {
                    int i = raw.IndexOf('=');
                    if (i > 0 && string.Equals(raw.Substring(0, i).Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return raw.Substring(i + 1).Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rewrites the whole file, replacing every matching line (so duplicates all take the new
        /// value) and appending the key when none matched; errors are silently ignored.
        /// </summary>
        public static void WriteSetting(string name, string value)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                List<string> lines = new List<string>();
                bool done = false;
                if (File.Exists(SettingsPath))
                    foreach (string raw in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                    {
                        int i = raw.IndexOf('=');
                        if (i > 0 && string.Equals(raw.Substring(0, i).Trim(), name, StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add(name + "=" + (value ?? "")); done = true;
                        }
                        else lines.Add(raw);
                    }
                if (!done) lines.Add(name + "=" + (value ?? ""));
                // Written as UTF-8 without a byte-order mark so the first key on the next read is
                // not prefixed by one.
                File.WriteAllLines(SettingsPath, lines.ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Send with save=true stores the session and starts the heartbeat on success, and Fill has
        /// already copied the token into the shared fields.
        /// </summary>
        public static AuthResult Login(string username, string password)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["username"] = username;
            d["password"] = password;
            d["device_id"] = DeviceId;
            d["device_name"] = DeviceName;
            d["app_version"] = "1.0";
            AuthResult r = Send("/api/login", d, true);
            if (r.Ok) SaveSession();
            return r;
        }

        /// <summary>
        /// Same flow as Login against the register endpoint; SyncTick also calls it to move an
        /// offline account to the server.
        /// </summary>
        public static AuthResult Register(string username, string password)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["username"] = username;
            d["password"] = password;
            d["device_id"] = DeviceId;
            d["device_name"] = DeviceName;
            AuthResult r = Send("/api/register", d, true);
            if (r.Ok) SaveSession();
            return r;
        }

        /// <summary>
        /// One synchronous heartbeat used by TryRestore; unlike Tick it also clears Offline, and it
        /// does not stop the timer or raise Locked on refusal.
        /// </summary>
        public static AuthResult CheckSession()
        {
            if (!LoggedIn) return new AuthResult { Message = "未登录" };
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["token"] = Token;
            d["device_id"] = DeviceId;
            AuthResult r = Send("/api/heartbeat", d, false);
            if (r.Ok)
            {
                lock (Sync)
                {
                    failures = 0;
                    Stale = false;
                    Offline = false;
                    NetLost = false;
                    // Each success moves the grace window forward by GraceDays from now.
                    GraceUntil = DateTime.Now.AddDays(GraceDays);
                    if (!string.IsNullOrEmpty(r.ExpiresAt)) ExpiresAt = r.ExpiresAt;
                }
                // Throttled so that frequent successes write the session file at most once every
                // five minutes.
                SaveSessionThrottled();
            }
            else if (r.Network)
            {
                NetLost = true;
            }
            else if (!r.Network)
            {
                lock (Sync) locked = true;
            }
            return r;
        }

        /// <summary>
        /// Returns true when the app may continue with a restored session, with message explaining
        /// a refusal or a degraded state; it may start the heartbeat or sync timer.
        /// </summary>
        public static bool TryRestore(out string message)
        {
            message = null;
            Dictionary<string, object> s = LoadSessionFile();
            if (s == null) { message = "请登录"; return false; }
            string token = Str(s, "token");
            string user = Str(s, "username");
            string server = Str(s, "server");
            if (string.IsNullOrEmpty(user)) return false;
            // A session saved for a different server is ignored, so changing the server forces a
            // new login.
            if (server.Length > 0 && Normalize(server) != ServerUrl) return false;
            // Offline sessions are recognised only by the token prefix written by
            // CreateOfflineAccount and VerifyOffline.
            bool offline = token.StartsWith("offline", StringComparison.OrdinalIgnoreCase);
            DateTime g;
            if (DateTime.TryParse(Str(s, "grace_until"), out g))
                GraceUntil = g;
            if (offline)
            {
                // Restore mode with an empty password checks only the offline file's username and
                // expiry; the saved password, if it can be unprotected, becomes the sync password
                // again.
                AuthResult lr = VerifyOffline(user, "", true);
                if (!lr.Ok) { message = lr.Message; return false; }
                StartSync();
                return true;
            }
            if (token.Length == 0) return false;
            lock (Sync) { Token = token; Username = user; locked = false; }
            AuthResult res = CheckSession();
            if (res.Ok) return true;
            // Network failure: keep working while the saved grace window lasts, otherwise drop the
            // session.
            if (res.Network)
            {
                if (DateTime.Now < GraceUntil)
                {
                    // Keeps the restored token but marks the link as lost; the heartbeat started
                    // next will renew the grace window once the server answers.
                    lock (Sync) { NetLost = true; Stale = false; locked = false; }
                    StartHeartbeat();
                    message = "服务器未连接，离线使用中";
                    return true;
                }
                lock (Sync) { Token = ""; Username = ""; }
                message = "超过 " + GraceDays + " 天没连上授权服务器，请先启动后台";
                return false;
            }
            // The server rejected the token, so the in-memory session is cleared but the session
            // file is left for the next login to overwrite.
            lock (Sync) { Token = ""; Username = ""; locked = false; }
            message = res.Message;
            return false;
        }

        /// <summary>
        /// Idempotent; first tick after 15 seconds, then every 30 seconds until StopHeartbeat.
        /// </summary>
        public static void StartHeartbeat()
        {
            lock (Sync)
            {
                if (heartbeat != null) return;
                heartbeat = new Timer(Tick, null, 15000, 30000);
            }
        }

        public static void StopHeartbeat()
        {
            lock (Sync)
            {
                if (heartbeat != null) { heartbeat.Dispose(); heartbeat = null; }
            }
        }

        /// <summary>
        /// Timer callback: success renews the grace window, network failure counts toward
        /// staleness, and any other failure locks the client and deletes the saved session.
        /// </summary>
        static void Tick(object state)
        {
            // Offline accounts have no server token to check, so they are left to the sync timer.
            if (Offline || !LoggedIn) return;
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["token"] = Token;
            d["device_id"] = DeviceId;
            AuthResult r = Send("/api/heartbeat", d, false);
            if (r.Ok)
            {
                lock (Sync)
                {
                    failures = 0;
                    Stale = false;
                    NetLost = false;
                    GraceUntil = DateTime.Now.AddDays(GraceDays);
                    if (!string.IsNullOrEmpty(r.ExpiresAt)) ExpiresAt = r.ExpiresAt;
                }
                SaveSessionThrottled();
                return;
            }
            if (r.Network)
            {
                NetLost = true;
                lock (Sync)
                {
                    failures++;
                    // Staleness only begins once the grace window has already run out, e.g. a
                    // client last confirmed on day 1 at noon goes stale on the first failed tick
                    // after noon on day 4.
                    if (DateTime.Now >= GraceUntil) Stale = true;
                }
                return;
            }
            lock (Sync)
            {
                // The locked check makes sure overlapping ticks raise Locked and delete the file
                // only once.
                if (locked) return;
                locked = true;
                Token = "";
            }
            StopHeartbeat();
            DeleteSessionFile();
            // Copies the delegate first so a handler removed on another thread cannot cause a null
            // call.
            Action<string> a = Locked;
            if (a != null) a(r.Message);
        }

        /// <summary>
        /// Clears all session state, timers and the session file before the optional server call,
        /// so a slow or failing logout request cannot leave the client logged in.
        /// </summary>
        public static void Logout(bool notifyServer)
        {
            string t;
            lock (Sync)
            {
                t = Token;
                Token = "";
                Username = "";
                locked = false; Stale = false; Offline = false; NetLost = false; failures = 0;
                GraceUntil = DateTime.MinValue;
                syncPassword = null;
            }
            StopHeartbeat();
            StopSync();
            DeleteSessionFile();
            // Offline tokens were never issued by the server, so they are not sent to it.
            if (notifyServer && t.Length > 0 && !t.StartsWith("offline"))
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["token"] = t;
                Send("/api/logout", d, false);
            }
        }

        /// <summary>
        /// Creates a local account usable for OfflineTrialDays without the server; the password is
        /// stored twice, as a salted PBKDF2 hash for checking and as a Windows DPAPI blob tied to
        /// the current user, so the sync timer can later register it online.
        /// </summary>
        public static AuthResult CreateOfflineAccount(string username, string password)
        {
            AuthResult r = new AuthResult();
            username = (username ?? "").Trim();
            if (username.Length < 2) { r.Message = "账号至少 2 个字符"; return r; }
            if ((password ?? "").Length < 6) { r.Message = "密码至少 6 位"; return r; }
            try
            {
                byte[] salt = AuthStore.RandomBytes(16);
                // 16-byte random salt, 120000 iterations, 32-byte output; VerifyOffline must use
                // the same iteration count and takes the length from the stored hash.
                byte[] hash = AuthStore.Pbkdf2(password, salt, 120000, 32);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["username"] = username;
                d["salt"] = Convert.ToBase64String(salt);
                d["hash"] = Convert.ToBase64String(hash);
                d["password"] = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
                d["expires_at"] = DateTime.Now.AddDays(OfflineTrialDays).ToString("yyyy-MM-dd HH:mm");
                d["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                Directory.CreateDirectory(DataDir);
                // Overwrites any earlier offline account, since one file holds only one account.
                File.WriteAllText(OfflinePath, Json.Serialize(d), new UTF8Encoding(false));
            }
            catch (Exception ex) { r.Message = "创建离线账号失败：" + ex.Message; return r; }
            DateTime exp = DateTime.Now.AddDays(OfflineTrialDays);
            lock (Sync)
            {
                Offline = true;
                Username = username;
                Token = "offline-" + AuthStore.RandomHex(12);
                ExpiresAt = exp.ToString("yyyy-MM-dd HH:mm");
                GraceUntil = exp;
                Stale = false;
                locked = false;
                // Keeps the plain password so SyncTick can register the account once the server
                // becomes reachable.
                syncPassword = password;
            }
            SaveSession();
            StartSync();
            r.Ok = true;
            r.Offline = true;
            r.Username = username;
            r.ExpiresAt = ExpiresAt;
            r.Message = "已创建离线账号，可用 " + OfflineTrialDays + " 天";
            return r;
        }

        /// <summary>
        /// Logs in with the offline file; username match is case-insensitive and an expired file is
        /// always refused. With restoreOnly and an empty password, no password check is done at
        /// all.
        /// </summary>
        public static AuthResult VerifyOffline(string username, string password, bool restoreOnly)
        {
            AuthResult r = new AuthResult();
            Dictionary<string, object> d = LoadOfflineFile();
            if (d == null) { r.Message = "这台电脑上没有离线账号"; return r; }
            string name = Str(d, "username");
            if (!string.Equals(name, (username ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            { r.Message = "离线账号不匹配"; return r; }
            DateTime exp;
            if (!DateTime.TryParse(Str(d, "expires_at"), out exp) || exp <= DateTime.Now)
            { r.Message = "离线试用已到期，请先启动后台并联网"; return r; }
            // gate is the password later used for syncing; it stays empty if the protected copy is
            // missing or cannot be unprotected for this Windows user.
            string gate = "";
            try
            {
                string enc = Str(d, "password");
                if (enc.Length > 0)
                    gate = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser));
            }
            catch { }
            if (!restoreOnly || password.Length > 0)
            {
                if (password.Length > 0)
                {
                    byte[] salt = Convert.FromBase64String(Str(d, "salt"));
                    byte[] hash = Convert.FromBase64String(Str(d, "hash"));
                    byte[] test = AuthStore.Pbkdf2(password, salt, 120000, hash.Length);
                    bool same = test.Length == hash.Length;
                    if (same)
                    {
                        int diff = 0;
                        // XORs every byte pair and ORs the results, so the loop runs through the
                        // whole hash instead of stopping at the first difference.
                        for (int i = 0; i < test.Length; i++) diff |= test[i] ^ hash[i];
                        same = diff == 0;
                    }
                    if (!same) { r.Message = "账号或密码不正确"; return r; }
                    // A verified typed password replaces the unprotected copy as the sync
                    // password.
                    gate = password;
                }
            }
            lock (Sync)
            {
                Offline = true;
                Username = name;
                Token = "offline-" + AuthStore.RandomHex(12);
                ExpiresAt = exp.ToString("yyyy-MM-dd HH:mm");
                GraceUntil = exp;
                Stale = false;
                locked = false;
                // With no usable password the account keeps working offline but SyncTick will
                // never try to move it online.
                syncPassword = gate.Length > 0 ? gate : null;
            }
            SaveSession();
            StartSync();
            r.Ok = true;
            r.Offline = true;
            r.Username = name;
            r.ExpiresAt = ExpiresAt;
            r.Message = "离线登录";
            return r;
        }

        /// <summary>
        /// Idempotent; first attempt after 5 seconds, then every 60 seconds until StopSync.
        /// </summary>
        public static void StartSync()
        {
            lock (Sync)
            {
                if (syncTimer != null) return;
                syncTimer = new Timer(SyncTick, null, 5000, 60000);
            }
        }

        public static void StopSync()
        {
            lock (Sync)
            {
                if (syncTimer != null) { syncTimer.Dispose(); syncTimer = null; }
            }
        }

        /// <summary>
        /// Timer callback that tries to turn the current offline account into a server account
        /// using the stored password.
        /// </summary>
        static void SyncTick(object state)
        {
            if (!Offline) return;
            string pwd, user;
            lock (Sync) { pwd = syncPassword; user = Username; }
            if (string.IsNullOrEmpty(pwd) || user.Length == 0) return;
            AuthResult r = Register(user, pwd);
            // A name already taken on the server is tried as a login with the same password, for
            // an account created online earlier.
            if (!r.Ok && r.Code == "exists")
                r = Login(user, pwd);
            // On success Fill has already switched the shared fields to the new online token, and
            // Send has started the heartbeat.
            if (r.Ok)
            {
                lock (Sync)
                {
                    Offline = false;
                    Stale = false;
                    GraceUntil = DateTime.Now.AddDays(GraceDays);
                    syncPassword = null;
                    SyncNote = "已转为在线账号";
                }
                SaveSession();
                StopSync();
            }
            else if (!r.Network)
            {
                lock (Sync) SyncNote = "服务器已有同名账号，请联系管理员";
            }
        }

        /// <summary>
        /// Snapshot of the current fields read without taking Sync; errors are swallowed, so a
        /// failed write only means a fresh login after restart.
        /// </summary>
        public static void SaveSession()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["server"] = ServerUrl;
                d["username"] = Username;
                d["token"] = Token;
                d["expires_at"] = ExpiresAt;
                // Stored with seconds so TryRestore can parse the exact grace end back with
                // DateTime.TryParse.
                d["grace_until"] = GraceUntil.ToString("yyyy-MM-dd HH:mm:ss");
                d["offline"] = Offline;
                d["saved_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.WriteAllText(SessionPath, Json.Serialize(d), new UTF8Encoding(false));
                lastSaved = DateTime.Now;
            }
            catch { }
        }

        static DateTime lastSaved = DateTime.MinValue;
        /// <summary>
        /// Skips the write when the last save was under five minutes ago; e.g. saved at 10:00, a
        /// success at 10:03 is skipped and one at 10:05:30 writes.
        /// </summary>
        static void SaveSessionThrottled()
        {
            if ((DateTime.Now - lastSaved).TotalMinutes < 5) return;
            SaveSession();
        }

        /// <summary>
        /// Stores or removes the saved login pair, encrypted with DPAPI for the current Windows
        /// user; returns false only when a file operation or encryption throws.
        /// </summary>
        public static bool RememberCredentials(string username, string password, bool remember)
        {
            try
            {
                string file = Path.Combine(DataDir, "login.dat");
                if (!remember)
                {
                    if (File.Exists(file)) File.Delete(file);
                    return true;
                }
                Directory.CreateDirectory(DataDir);
                string raw = username + "\n" + password;
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(raw), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(file, Convert.ToBase64String(enc), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Leaves both outputs empty when the file is missing, unreadable, protected by another
        /// user or has no newline separator.
        /// </summary>
        public static void LoadRemembered(out string username, out string password)
        {
            username = "";
            password = "";
            try
            {
                string file = Path.Combine(DataDir, "login.dat");
                if (!File.Exists(file)) return;
                byte[] enc = Convert.FromBase64String(File.ReadAllText(file).Trim());
                byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                string[] p = Encoding.UTF8.GetString(raw).Split('\n');
                if (p.Length >= 2) { username = p[0]; password = p[1]; }
            }
            catch { }
        }

        // ---------- transport ----------

        static AuthResult Send(string path, Dictionary<string, object> payload, bool save)
        {
            AuthResult result = new AuthResult();
            // With no server configured the result is a plain failure and Network stays false.
            if (ServerUrl.Length == 0) { result.Message = "未配置授权服务器"; return result; }
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(payload));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = body.Length;
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.KeepAlive = false;
                req.UserAgent = "SolleNex/1.0";
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    Fill(result, sr.ReadToEnd());
            }
            catch (WebException wex)
            {
                try
                {
                    // An HTTP error status still carries the server's JSON reply, which is parsed
                    // as a normal answer rather than treated as an outage.
                    if (wex.Response != null)
                    {
                        using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                            Fill(result, sr.ReadToEnd());
                        if (result.Message.Length == 0) result.Message = "服务器返回错误";
                        return result;
                    }
                }
                catch { }
                result.Network = true;
                result.Message = "无法连接授权服务器";
            }
            catch
            {
                result.Network = true;
                result.Message = "无法连接授权服务器";
            }
            // Only Login and Register pass save=true; heartbeat and logout replies never start the
            // timer or write the session.
            if (result.Ok && save) { SaveSession(); StartHeartbeat(); }
            return result;
        }

        /// <summary>
        /// Copies the reply into result; an unparsable body or non-object JSON leaves Ok false with
        /// an error message. Shared session fields change only when the reply is ok and carries a
        /// token, so token-less heartbeat replies leave them untouched.
        /// </summary>
        static void Fill(AuthResult result, string json)
        {
            Dictionary<string, object> d = null;
            try { d = Json.DeserializeObject(json) as Dictionary<string, object>; }
            catch { }
            if (d == null) { result.Message = "服务器响应异常"; return; }
            result.Ok = Bool(d, "ok");
            result.Code = Str(d, "code");
            result.Message = Str(d, "message");
            result.Token = Str(d, "token");
            result.Username = Str(d, "username");
            result.ExpiresAt = Str(d, "expires_at");
            result.MaxDevices = Int(d, "max_devices", 1);
            result.Devices = Int(d, "devices", 0);
            if (result.Ok && result.Token.Length > 0)
            {
                lock (Sync)
                {
                    Token = result.Token;
                    Username = result.Username;
                    ExpiresAt = result.ExpiresAt;
                    MaxDevices = result.MaxDevices;
                    locked = false;
                    Stale = false;
                    Offline = false;
                    NetLost = false;
                    failures = 0;
                    GraceUntil = DateTime.Now.AddDays(GraceDays);
                    syncPassword = null;
                    SyncNote = "";
                }
            }
        }

        /// <summary>
        /// Missing keys, null values and a null map all give "", so callers can test Length without
        /// null checks.
        /// </summary>
        internal static string Str(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        /// <summary>
        /// Missing, null or unconvertible values count as false; the string fallback accepts "true"
        /// in any letter case.
        /// </summary>
        static bool Bool(Dictionary<string, object> map, string key)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return false;
            try { return Convert.ToBoolean(v); }
            catch { return string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Missing, null or unconvertible values return fallback, e.g. max_devices defaults to 1
        /// and devices to 0.
        /// </summary>
        static int Int(Dictionary<string, object> map, string key, int fallback)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return fallback;
            try { return Convert.ToInt32(v); }
            catch { return fallback; }
        }

        /// <summary>
        /// Null means no usable saved session, whether the file is absent, unreadable or not a JSON
        /// object.
        /// </summary>
        static Dictionary<string, object> LoadSessionFile()
        {
            try
            {
                if (!File.Exists(SessionPath)) return null;
                return Json.DeserializeObject(File.ReadAllText(SessionPath, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same contract as LoadSessionFile, for the offline account file.
        /// </summary>
        static Dictionary<string, object> LoadOfflineFile()
        {
            try
            {
                if (!File.Exists(OfflinePath)) return null;
                return Json.DeserializeObject(File.ReadAllText(OfflinePath, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        static void DeleteSessionFile()
        {
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
            catch { }
        }
    }

    /// <summary>
    /// Plain property bag of account fields; no member of this class reads or writes it here.
    /// </summary>
    public sealed class AuthAccount
    {
        public string Username { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        public string Created { get; set; }
        public string ExpiresAt { get; set; }
        public bool Disabled { get; set; }
        public int MaxDevices { get; set; }
        public string Note { get; set; }
        public string LastLogin { get; set; }
    }

    /// <summary>
    /// Plain property bag describing one device session; not used by this class.
    /// </summary>
    public sealed class AuthSession
    {
        public string Token { get; set; }
        public string Username { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Created { get; set; }
        public string LastSeen { get; set; }
    }

    /// <summary>
    /// Container pairing lists of accounts and sessions; not used by this class.
    /// </summary>
    internal sealed class AuthDb
    {
        public List<AuthAccount> Accounts { get; set; }
        public List<AuthSession> Sessions { get; set; }
    }

    /// <summary>
    /// Builds a reply dictionary with "ok" always present; Set returns the same instance so calls
    /// can be chained, and a repeated key overwrites the earlier value.
    /// </summary>
    internal sealed class ApiReply
    {
        public Dictionary<string, object> Data = new Dictionary<string, object>();
        public ApiReply(bool ok) { Data["ok"] = ok; }
        public ApiReply Set(string key, object value) { Data[key] = value; return this; }
    }
}
