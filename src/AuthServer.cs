using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TongueIME
{
    // 本机授权服务：客户端在服务器地址里填 http://本机IP:端口，登录、注册、心跳、退出都由这里回答
    public static class AuthServer
    {
        public const int Port = 8765;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static HttpListener listener;

        public static string LastError = "";

        public static bool Running
        {
            get { HttpListener l = listener; return l != null && l.IsListening; }
        }

        /// <summary>
        /// Listens on every address at Port. A start that fails leaves Running false and the
        /// reason in LastError for the admin windows.
        /// </summary>
        public static void Start()
        {
            if (Running) return;
            try
            {
                HttpListener l = new HttpListener();
                l.Prefixes.Add("http://+:" + Port + "/");
                l.Start();
                listener = l;
                LastError = "";
                Thread thread = new Thread(Serve);
                thread.IsBackground = true;
                thread.Start(l);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }

        public static void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l != null) try { l.Close(); } catch { }
        }

        static void Serve(object state)
        {
            HttpListener l = (HttpListener)state;
            while (l.IsListening)
            {
                HttpListenerContext context;
                try { context = l.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        static void Answer(HttpListenerContext context)
        {
            ApiReply reply;
            try
            {
                Dictionary<string, object> body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                reply = body == null ? Refuse("bad_request", "请求格式不正确") : Handle(context.Request.Url.AbsolutePath, body);
            }
            catch (Exception ex)
            {
                reply = Refuse("error", "服务器出错：" + ex.Message);
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(reply.Data));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch { }
        }

        static ApiReply Handle(string path, Dictionary<string, object> body)
        {
            switch (path)
            {
                case "/api/login": return Login(body);
                case "/api/register": return Register(body);
                case "/api/heartbeat": return Heartbeat(body);
                case "/api/logout": return Logout(body);
            }
            return Refuse("not_found", "未知接口");
        }

        static ApiReply Login(Dictionary<string, object> body)
        {
            string username = AuthClient.Str(body, "username").Trim();
            string password = AuthClient.Str(body, "password");
            return AuthStore.Update(db =>
            {
                AuthAccount account = AuthStore.FindIn(db, username);
                if (account == null) return Refuse("no_account", "账号不存在");
                if (!AuthStore.CheckPassword(password, account.Salt, account.Hash)) return Refuse("bad_password", "密码错误");
                return Refusal(account) ?? OpenSession(db, account, body);
            });
        }

        static ApiReply Register(Dictionary<string, object> body)
        {
            string username = AuthClient.Str(body, "username").Trim();
            string password = AuthClient.Str(body, "password");
            if (username.Length < 2) return Refuse("short_username", "账号至少 2 个字符");
            if (password.Length < 6) return Refuse("short_password", "密码至少 6 位");
            string error = AuthStore.Create(username, password, AuthClient.OfflineTrialDays, 1, "");
            if (error != null) return Refuse("exists", error);
            return AuthStore.Update(db => OpenSession(db, AuthStore.FindIn(db, username), body));
        }

        /// <summary>
        /// A new session for the device. The same device's older session is replaced; past the
        /// device limit the earliest-created session is dropped.
        /// </summary>
        static ApiReply OpenSession(AuthDb db, AuthAccount account, Dictionary<string, object> body)
        {
            string deviceId = AuthClient.Str(body, "device_id");
            string now = DateTime.Now.ToString(AuthStore.TimeFormat);
            foreach (AuthSession old in AuthStore.SessionsOf(db, account.Username))
                if (old.DeviceId == deviceId) db.Sessions.Remove(old);
            AuthSession session = new AuthSession();
            session.Token = AuthStore.RandomHex(24);
            session.Username = account.Username;
            session.DeviceId = deviceId;
            session.DeviceName = AuthClient.Str(body, "device_name");
            session.Created = now;
            session.LastSeen = now;
            db.Sessions.Add(session);
            int max = Math.Max(1, account.MaxDevices);
            List<AuthSession> mine = AuthStore.SessionsOf(db, account.Username);
            for (int i = 0; i < mine.Count - max; i++) db.Sessions.Remove(mine[i]);
            account.LastLogin = now;
            return new ApiReply(true).Set("token", session.Token).Set("username", account.Username)
                .Set("expires_at", account.ExpiresAt).Set("max_devices", max).Set("devices", Math.Min(mine.Count, max));
        }

        /// <summary>
        /// A session that is gone (kicked, displaced, password reset, account deleted) or whose
        /// account is now disabled or expired is refused; AuthClient locks itself on that.
        /// </summary>
        static ApiReply Heartbeat(Dictionary<string, object> body)
        {
            string token = AuthClient.Str(body, "token");
            string deviceId = AuthClient.Str(body, "device_id");
            return AuthStore.Update(db =>
            {
                AuthSession session = db.Sessions.Find(s => s.Token == token && s.DeviceId == deviceId);
                AuthAccount account = session == null ? null : AuthStore.FindIn(db, session.Username);
                if (account == null)
                    return Refuse("session_ended", "登录已失效：账号在其他设备登录、被管理员下线、改了密码或已删除，请重新登录");
                ApiReply refusal = Refusal(account);
                if (refusal != null)
                {
                    db.Sessions.Remove(session);
                    return refusal;
                }
                session.LastSeen = DateTime.Now.ToString(AuthStore.TimeFormat);
                return new ApiReply(true).Set("username", account.Username).Set("expires_at", account.ExpiresAt);
            });
        }

        static ApiReply Logout(Dictionary<string, object> body)
        {
            string token = AuthClient.Str(body, "token");
            AuthStore.Update(db => db.Sessions.RemoveAll(s => s.Token == token));
            return new ApiReply(true);
        }

        static ApiReply Refusal(AuthAccount account)
        {
            if (account.Disabled) return Refuse("disabled", "账号已停用，请联系管理员");
            if (AuthStore.Expired(account)) return Refuse("expired", "账号已于 " + account.ExpiresAt + " 到期，请联系管理员续期");
            return null;
        }

        static ApiReply Refuse(string code, string message)
        {
            return new ApiReply(false).Set("code", code).Set("message", message);
        }
    }
}
