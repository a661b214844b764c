/*
 * Keeps a per-machine JSON list of the Windows accounts that use the program, along with an owner,
 * an admin password hash, an announcement, and per-account overrides and usage counts. Every
 * public member goes through Read or Change, and both reload the whole file through Load on each
 * call, so nothing is cached except the current SID. Change then serializes the edited UserDb back
 * over the file. Initialize should run first, so that EnsureUserNamed, CountTranslation and the
 * other per-account changes find a record for CurrentSid. GetAccess turns a record into an allow
 * or deny decision plus a status label, and admin overrides take precedence over the expiry date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TongueIME
{
    /// <summary>
    /// One account's entry, keyed by Sid. The date fields hold text in AuthStore.TimeFormat rather
    /// than DateTime values, and an empty ExpiresAt means no date limit, which GetAccess treats as
    /// allowed.
    /// </summary>
    public sealed class UserRecord
    {
        public string Sid { get; set; }
        public string Username { get; set; }
        public string Created { get; set; }
        public string ExpiresAt { get; set; }
        public string LastActive { get; set; }
        /// <summary>
        /// Raised by one on each CountTranslation; TotalTranslations sums it over all records.
        /// </summary>
        public int Translations { get; set; }
        /// <summary>
        /// 0 = by date, 1 = allowed and permanent, 2 = blocked.
        /// </summary>
        public int AdminOverride { get; set; }
    }

    /// <summary>
    /// Result of GetAccess. A fresh instance is denied with an empty label until GetAccess fills it
    /// in.
    /// </summary>
    public sealed class UserAccess
    {
        public bool Allowed;
        public string Status = "";
    }

    /// <summary>
    /// Shape of the whole file as JavaScriptSerializer maps it. OwnerSid is set once by Initialize,
    /// and AdminSalt and AdminHash are written together by SetAdminPassword. Users may come back
    /// null from the file, and Load replaces it with an empty list.
    /// </summary>
    internal sealed class UserDb
    {
        public string OwnerSid { get; set; }
        public string AdminSalt { get; set; }
        public string AdminHash { get; set; }
        public string Announcement { get; set; }
        public List<UserRecord> Users { get; set; }
    }

    // 本机用户库：整台电脑一个文件，所有 Windows 账户共用；每次调用都重新读文件，所以别的账户改的内容这里也能看到
    public static class UserStore
    {
        /// <summary>
        /// Serializes reads and read-modify-write cycles between threads of this process only;
        /// other processes writing the same file are not covered by it.
        /// </summary>
        static readonly object Sync = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Filled on the first use of CurrentSid and kept for the lifetime of the process.
        /// </summary>
        static string currentSid;

        /// <summary>
        /// Public and writable so the location can be redirected before the first read, as TestEnv
        /// does. The folder is created on the first Change that writes.
        /// </summary>
        public static string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolleNex", "users.json");

        /// <summary>
        /// The SID of the Windows account running the program. Mono has no SIDs, so there the
        /// account's domain\user name stands in for it.
        /// </summary>
        public static string CurrentSid
        {
            get
            {
                if (currentSid != null) return currentSid;
                try { currentSid = WindowsIdentity.GetCurrent().User.Value; }
                catch (NotImplementedException) { currentSid = Environment.UserDomainName + "\\" + Environment.UserName; }
                return currentSid;
            }
        }

        /// <summary>
        /// Adds the current account if it is new; the first account ever recorded is the owner.
        /// </summary>
        public static void Initialize()
        {
            Change(db =>
            {
                // Returning false for an account already present skips the write entirely, so
                // calling Initialize on every start leaves the file and the owner unchanged.
                if (Find(db, CurrentSid) != null) return false;
                // The owner is claimed only while unset. Deleting the file, as TestEnv.Reset does,
                // is what lets a new owner be chosen.
                if (string.IsNullOrEmpty(db.OwnerSid)) db.OwnerSid = CurrentSid;
                UserRecord record = new UserRecord();
                record.Sid = CurrentSid;
                // An empty name and empty dates mark a record that is not yet named and has no
                // expiry, so GetAccess allows it until an admin sets a date.
                record.Username = "";
                record.Created = DateTime.Now.ToString(AuthStore.TimeFormat);
                record.ExpiresAt = "";
                record.LastActive = "";
                db.Users.Add(record);
                return true;
            });
        }

        /// <summary>
        /// An account without a name takes the login name, or asks for one where that name breaks
        /// the rule. False when no name was set, which ends the program.
        /// </summary>
        public static bool EnsureUserNamed(string account)
        {
            // An account that already has a name returns at once without touching the file again.
            UserRecord me = GetUserBySid(CurrentSid);
            if (me != null && !string.IsNullOrEmpty(me.Username)) return true;
            // The login name is trimmed before it is checked. For example, " ab " becomes "ab" and
            // passes the 2-10 length rule.
            string name = (account ?? "").Trim();
            if (ValidateName(name) != null)
            {
                // The form receives ValidateName itself, so it checks each typed name against the
                // same rule. Cancelling returns false here with nothing written.
                using (UsernameForm form = new UsernameForm(ValidateName))
                {
                    if (form.ShowDialog() != DialogResult.OK) return false;
                    name = form.Username;
                }
            }
            // The result is false when Initialize never added this account or the file cannot be
            // written, so callers see the same outcome as a cancelled dialog.
            return Change(db =>
            {
                UserRecord record = Find(db, CurrentSid);
                if (record == null) return false;
                record.Username = name;
                return true;
            });
        }

        /// <summary>
        /// UsernameForm's rule: 2-10 characters, not the name of another Windows account here,
        /// ignoring case. Returns the problem, or null.
        /// </summary>
        internal static string ValidateName(string name)
        {
            // Null and blank input become an empty string, which fails the length check.
            name = (name ?? "").Trim();
            if (name.Length < 2 || name.Length > 10) return "用户名需要 2-10 个字符";
            // Each check reloads the file. The current account's own record is skipped, so
            // re-entering one's own name is not a clash, while "Tom" does clash with another
            // account's "tom".
            foreach (UserRecord user in GetUsersSnapshot())
                if (user.Sid != CurrentSid && string.Equals(user.Username, name, StringComparison.OrdinalIgnoreCase))
                    return "这个用户名已被本机其他账户使用";
            return null;
        }

        public static string GetAnnouncement()
        {
            // A missing announcement reads as an empty string, never null.
            return Read(db => db.Announcement ?? "");
        }

        public static void SetAnnouncement(string text)
        {
            Change(db => { db.Announcement = text ?? ""; return true; });
        }

        public static bool SetUserExpiry(string sid, DateTime expiry, bool permanent)
        {
            // A dated expiry resets AdminOverride to 0, so it also lifts a block (2) or a
            // permanent flag (1). The result is false when the SID has no record.
            return ChangeUser(sid, user =>
            {
                user.ExpiresAt = expiry.ToString(AuthStore.TimeFormat);
                user.AdminOverride = permanent ? 1 : 0;
            });
        }

        public static bool SetUserOverride(string sid, int value)
        {
            // The value is stored as given. GetAccess only gives meaning to 1 and 2, and any other
            // value falls back to the expiry date.
            return ChangeUser(sid, user => user.AdminOverride = value);
        }

        /// <summary>
        /// Counts one successful translation against the current account.
        /// </summary>
        public static void CountTranslation()
        {
            // An account without a record is left alone, and the false result is ignored, so
            // nothing is counted for it.
            ChangeUser(CurrentSid, user =>
            {
                user.Translations++;
                user.LastActive = DateTime.Now.ToString(AuthStore.TimeFormat);
            });
        }

        public static UserAccess GetAccess(UserRecord user)
        {
            UserAccess access = new UserAccess();
            DateTime expires;
            // The order of the checks matters: a block (2) wins over permanent (1), and both win
            // over the date. For example, override 0 with ExpiresAt an hour ago gives denied with
            // the expired label, while an empty or unparseable ExpiresAt fails TryParse and falls
            // through to allowed.
            if (user == null) access.Status = "未登记";
            else if (user.AdminOverride == 2) access.Status = "已停用";
            else if (user.AdminOverride == 1) { access.Allowed = true; access.Status = "永久"; }
            else if (DateTime.TryParse(user.ExpiresAt, out expires) && expires <= DateTime.Now) access.Status = "已到期";
            else { access.Allowed = true; access.Status = "正常"; }
            return access;
        }

        /// <summary>
        /// Each of these properties reloads the file on every access. OwnerName and CurrentUsername
        /// return an empty string when the matching record is missing.
        /// </summary>
        public static bool IsOwner { get { return Read(db => db.OwnerSid == CurrentSid); } }
        public static int UserCount { get { return Read(db => db.Users.Count); } }
        public static string OwnerName { get { return Read(db => NameOf(db, db.OwnerSid)); } }
        public static string CurrentUsername { get { return Read(db => NameOf(db, CurrentSid)); } }

        public static int TotalTranslations
        {
            get
            {
                return Read(db =>
                {
                    int total = 0;
                    foreach (UserRecord user in db.Users) total += user.Translations;
                    return total;
                });
            }
        }

        /// <summary>
        /// The list comes from a freshly deserialized UserDb, so editing it or its records changes
        /// nothing on disk; persist changes through the Set methods.
        /// </summary>
        public static List<UserRecord> GetUsersSnapshot()
        {
            return Read(db => db.Users);
        }

        public static UserRecord GetUserBySid(string sid)
        {
            return Read(db => Find(db, sid));
        }

        // 管理员密码只存加盐的 PBKDF2，和离线账号一样
        public static bool SetAdminPassword(string password)
        {
            // Hashing happens before Change takes the lock, so the lock is held only while reading
            // and storing.
            string salt, hash;
            AuthStore.HashPassword(password, out salt, out hash);
            return Change(db => { db.AdminSalt = salt; db.AdminHash = hash; return true; });
        }

        public static bool HasAdminPassword { get { return Read(db => !string.IsNullOrEmpty(db.AdminHash)); } }

        public static bool CheckAdminPassword(string password)
        {
            // Read(d => d) hands out the UserDb loaded by this call, a private object of its own.
            UserDb db = Read(d => d);
            return AuthStore.CheckPassword(password, db.AdminSalt, db.AdminHash);
        }

        static UserRecord Find(UserDb db, string sid)
        {
            // The first match wins. SIDs are compared with case, unlike usernames in ValidateName.
            return db.Users.Find(u => u.Sid == sid);
        }

        static string NameOf(UserDb db, string sid)
        {
            UserRecord user = Find(db, sid);
            return user == null ? "" : user.Username;
        }

        /// <summary>
        /// Shared by all per-account setters: an unknown SID makes the delegate decline, which
        /// means no write and a false result.
        /// </summary>
        static bool ChangeUser(string sid, Action<UserRecord> change)
        {
            return Change(db =>
            {
                UserRecord user = Find(db, sid);
                if (user == null) return false;
                change(user);
                return true;
            });
        }

        static T Read<T>(Func<UserDb, T> read)
        {
            // Load runs inside the lock, so a Change on another thread of this process cannot
            // write between the read and the delegate.
            lock (Sync) return read(Load());
        }

        /// <summary>
        /// Reads the file fresh, applies the change and writes it back under the lock. False when
        /// the change declines or the file cannot be written.
        /// </summary>
        static bool Change(Func<UserDb, bool> change)
        {
            lock (Sync)
            {
                // Reloading inside the lock applies the change to the latest file, including edits
                // made by other accounts since the last call.
                UserDb db = Load();
                if (!change(db)) return false;
                try
                {
                    // Creates the folder on the first write; CreateDirectory does nothing when the
                    // folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                    // Written as UTF-8 without a byte order mark. Any IO or permission error is
                    // swallowed and reported as false.
                    File.WriteAllText(StorePath, Json.Serialize(db), new UTF8Encoding(false));
                    return true;
                }
                catch { return false; }
            }
        }

        static UserDb Load()
        {
            UserDb db = null;
            try
            {
                // A missing file, a read error or malformed JSON all leave db null and fall
                // through to an empty store.
                if (File.Exists(StorePath)) db = Json.Deserialize<UserDb>(File.ReadAllText(StorePath, Encoding.UTF8));
            }
            catch { }
            if (db == null) db = new UserDb();
            // Users is never null after Load, so Find, the totals and the snapshots need no null
            // check.
            if (db.Users == null) db.Users = new List<UserRecord>();
            return db;
        }
    }
}
