using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TongueIME
{
    // 授权服务的账号库：账号和会话一起存在 AuthClient.DataDir 下的 auth.json，密码只存加盐的 PBKDF2
    public static class AuthStore
    {
        internal const string TimeFormat = "yyyy-MM-dd HH:mm";
        /// <summary>
        /// ExpiresAt of a permanent account. It is sent to clients as it stands, so their status
        /// line reads it too.
        /// </summary>
        const string Forever = "永久";
        static readonly object Sync = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static string DbPath { get { return Path.Combine(AuthClient.DataDir, "auth.json"); } }

        public static string Create(string username, string password, int days, int maxDevices, string note)
        {
            username = (username ?? "").Trim();
            string salt, hash;
            HashPassword(password, out salt, out hash);
            return Update(db =>
            {
                if (FindIn(db, username) != null) return "账号 " + username + " 已存在";
                AuthAccount account = new AuthAccount();
                account.Username = username;
                account.Salt = salt;
                account.Hash = hash;
                account.Created = DateTime.Now.ToString(TimeFormat);
                account.ExpiresAt = days == 0 ? Forever : DateTime.Now.AddDays(days).ToString(TimeFormat);
                account.MaxDevices = maxDevices;
                account.Note = note ?? "";
                account.LastLogin = "";
                db.Accounts.Add(account);
                return null;
            });
        }

        public static List<AuthAccount> Accounts()
        {
            return Read(db => db.Accounts);
        }

        public static AuthAccount Find(string username)
        {
            return Read(db => FindIn(db, username));
        }

        public static string Status(AuthAccount account)
        {
            if (account.Disabled) return "已停用";
            if (account.ExpiresAt == Forever) return "永久";
            return Expired(account) ? "已过期" : "正常";
        }

        public static string OnlineDevices(string username)
        {
            return Read(db =>
            {
                List<string> names = new List<string>();
                foreach (AuthSession session in SessionsOf(db, username)) names.Add(session.DeviceName);
                return names.Count == 0 ? "—" : string.Join("、", names.ToArray());
            });
        }

        /// <summary>
        /// Adds the days to the later of now and the current expiry; a permanent account stays
        /// permanent.
        /// </summary>
        public static bool Extend(string username, int days)
        {
            return Change(username, (db, account) =>
            {
                if (account.ExpiresAt == Forever) return;
                DateTime from;
                if (!DateTime.TryParse(account.ExpiresAt, out from) || from < DateTime.Now) from = DateTime.Now;
                account.ExpiresAt = from.AddDays(days).ToString(TimeFormat);
            });
        }

        public static bool SetForever(string username)
        {
            return Change(username, (db, account) => account.ExpiresAt = Forever);
        }

        public static bool SetDisabled(string username, bool disabled)
        {
            return Change(username, (db, account) => account.Disabled = disabled);
        }

        public static bool Kick(string username)
        {
            return Change(username, EndSessions);
        }

        /// <summary>
        /// False under 6 characters. A new password ends every session of the account, so its
        /// devices have to log in again.
        /// </summary>
        public static bool SetPassword(string username, string password)
        {
            if ((password ?? "").Length < 6) return false;
            string salt, hash;
            HashPassword(password, out salt, out hash);
            return Change(username, (db, account) =>
            {
                account.Salt = salt;
                account.Hash = hash;
                EndSessions(db, account);
            });
        }

        public static bool Delete(string username)
        {
            return Change(username, (db, account) =>
            {
                db.Accounts.Remove(account);
                EndSessions(db, account);
            });
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return data;
        }

        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, int length)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password, salt, iterations))
                return kdf.GetBytes(length);
        }

        /// <summary>
        /// Hex text of <paramref name="count"/> random bytes.
        /// </summary>
        public static string RandomHex(int count)
        {
            return BitConverter.ToString(RandomBytes(count)).Replace("-", "").ToLowerInvariant();
        }

        internal static void HashPassword(string password, out string salt, out string hash)
        {
            byte[] s = RandomBytes(16);
            salt = Convert.ToBase64String(s);
            hash = Convert.ToBase64String(Pbkdf2(password, s, 120000, 32));
        }

        internal static bool CheckPassword(string password, string salt, string hash)
        {
            if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
            byte[] want = Convert.FromBase64String(hash);
            byte[] test = Pbkdf2(password ?? "", Convert.FromBase64String(salt), 120000, want.Length);
            int diff = 0;
            for (int i = 0; i < want.Length; i++) diff |= test[i] ^ want[i];
            return diff == 0;
        }

        /// <summary>
        /// An expiry that is past, or that is neither a date nor permanent, counts as expired.
        /// </summary>
        internal static bool Expired(AuthAccount account)
        {
            DateTime expires;
            if (account.ExpiresAt == Forever) return false;
            return !DateTime.TryParse(account.ExpiresAt, out expires) || expires <= DateTime.Now;
        }

        internal static AuthAccount FindIn(AuthDb db, string username)
        {
            return db.Accounts.Find(a => SameName(a.Username, (username ?? "").Trim()));
        }

        /// <summary>
        /// The account's sessions, earliest created first: new ones are always appended.
        /// </summary>
        internal static List<AuthSession> SessionsOf(AuthDb db, string username)
        {
            return db.Sessions.FindAll(s => SameName(s.Username, username));
        }

        /// <summary>
        /// Every read-modify-write of the file runs here, under one lock, so the server's threads
        /// and the account manager never overwrite each other.
        /// </summary>
        internal static T Update<T>(Func<AuthDb, T> work)
        {
            lock (Sync)
            {
                AuthDb db = Load();
                T result = work(db);
                Directory.CreateDirectory(AuthClient.DataDir);
                File.WriteAllText(DbPath, Json.Serialize(db), new UTF8Encoding(false));
                return result;
            }
        }

        static T Read<T>(Func<AuthDb, T> read)
        {
            lock (Sync) return read(Load());
        }

        static AuthDb Load()
        {
            AuthDb db = null;
            try
            {
                if (File.Exists(DbPath)) db = Json.Deserialize<AuthDb>(File.ReadAllText(DbPath, Encoding.UTF8));
            }
            catch { }
            if (db == null) db = new AuthDb();
            if (db.Accounts == null) db.Accounts = new List<AuthAccount>();
            if (db.Sessions == null) db.Sessions = new List<AuthSession>();
            return db;
        }

        static void EndSessions(AuthDb db, AuthAccount account)
        {
            db.Sessions.RemoveAll(s => SameName(s.Username, account.Username));
        }

        static bool Change(string username, Action<AuthDb, AuthAccount> change)
        {
            return Update(db =>
            {
                AuthAccount account = FindIn(db, username);
                if (account == null) return false;
                change(db, account);
                return true;
            });
        }

        static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
