using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TongueIME
{
    public static class LocalModel
    {
        static readonly object Sync = new object();
        static readonly string BaseDir = Path.Combine(Application.StartupPath, "local-model");
        static readonly string PythonPath = Path.Combine(BaseDir, "python", "python.exe");
        static readonly string ServerScript = Path.Combine(BaseDir, "server.py");
        const string HealthUrl = "http://127.0.0.1:8766/health";
        const string TranslateUrl = "http://127.0.0.1:8766/translate";
        /// <summary>
        /// service, startedByUs and startAttempted are shared static state, and they are only
        /// changed while Sync is held.
        /// </summary>
        static Process service;
        static bool startedByUs;
        static bool startAttempted;

        public static bool IsAvailable
        {
            // This only checks that the two files exist; it says nothing about whether the service
            // is running.
            get { return File.Exists(PythonPath) && File.Exists(ServerScript); }
        }

        public static void StartAsync()
        {
            if (!IsAvailable) return;
            ThreadPool.QueueUserWorkItem(delegate { EnsureStarted(); });
        }

        public static bool EnsureStarted()
        {
            if (!IsAvailable) return false;
            // This fast path skips the lock, and it also accepts a server on the port that this
            // class did not launch.
            if (IsHealthy()) return true;

            lock (Sync)
            {
                // The health check is repeated inside the lock because another thread may have
                // finished starting the service while this one waited.
                if (IsHealthy()) return true;
                // The process is alive but not yet answering, so this thread waits up to 30
                // seconds for it instead of launching a second copy.
                if (service != null && !service.HasExited)
                {
                    return WaitForHealth(30000);
                }
                // After one launch attempt, whether it failed or the process has exited, later
                // calls return false; only Stop clears this flag.
                if (startAttempted) return false;
                startAttempted = true;
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = PythonPath;
                    // The script path is quoted so a startup folder containing spaces still
                    // reaches Python as one argument.
                    info.Arguments = "\"" + ServerScript + "\"";
                    info.WorkingDirectory = BaseDir;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    service = Process.Start(info);
                    startedByUs = true;
                }
                catch
                {
                    return false;
                }
            }
            // The wait of up to 60 seconds runs outside the lock; other callers that enter the
            // lock meanwhile take the 30-second wait path above.
            return WaitForHealth(60000);
        }

        public static bool TryTranslate(string text, string target, out string translation)
        {
            translation = "";
            // Empty text, or a service that is not currently healthy, fails at once with an empty
            // translation.
            if (string.IsNullOrEmpty(text) || !IsHealthy()) return false;
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, string> body = new Dictionary<string, string>();
                body["text"] = text;
                body["target"] = target;
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TranslateUrl);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                string raw;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    raw = reader.ReadToEnd();
                }
                // Success needs a JSON object whose "ok" is a real boolean true and whose
                // "translation" is non-empty. For example, {"ok":true,"translation":"hi"} returns
                // true, while {"ok":"true"} fails because a string is not a bool.
                Dictionary<string, object> result = json.DeserializeObject(raw) as Dictionary<string, object>;
                if (result == null) return false;
                object okVal;
                if (!result.TryGetValue("ok", out okVal) || !(okVal is bool) || !(bool)okVal) return false;
                object t;
                if (!result.TryGetValue("translation", out t) || t == null) return false;
                translation = Convert.ToString(t);
                return !string.IsNullOrEmpty(translation);
            }
            catch
            {
                // Any network, timeout or parse error returns false, and translation keeps the
                // empty value it was given at the start.
                return false;
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                // A server that was already running when first checked is left alone, because
                // startedByUs stays false for it.
                if (!startedByUs || service == null) return;
                try
                {
                    if (!service.HasExited) service.Kill();
                }
                catch { }
                try { service.Dispose(); } catch { }
                service = null;
                startedByUs = false;
                // Resetting startAttempted lets the next EnsureStarted launch the process again.
                startAttempted = false;
            }
        }

        static bool WaitForHealth(int timeoutMs)
        {
            // Polls once per second, so 30000 milliseconds means at most 30 checks; each check can
            // itself take up to 1.5 seconds, so the real wait can run longer than timeoutMs.
            for (int waited = 0; waited < timeoutMs; waited += 1000)
            {
                if (IsHealthy()) return true;
                Thread.Sleep(1000);
            }
            return false;
        }

        static bool IsHealthy()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(HealthUrl);
                request.Timeout = 1500;
                request.ReadWriteTimeout = 1500;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only an HTTP 200 counts as healthy; any other status, error or timeout means
                    // unhealthy.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
