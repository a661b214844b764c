/*
 * Shared setup for every test class. On first use it points the config directory variable, the
 * machine user store and the local model paths into a temporary folder, and starts the licence
 * server once. Each test class constructor calls Reset, and NewName hands out names never used
 * before in the run. The other helpers drive forms and the server: Pump waits while processing
 * window messages, All and ButtonOf find controls, Post calls the server API directly, and Restart
 * simulates a program restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TongueIME.Tests
{
    // One private data folder and one running licence server for the whole run; every test starts
    // logged out with a fresh user store.
    static class TestEnv
    {
        /// <summary>
        /// A new GUID per run keeps this run's files apart from earlier runs.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tongueime-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Server = "http://127.0.0.1:" + AuthServer.Port;
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static int names;

        static TestEnv()
        {
            // Set in the static constructor so it is in place before AuthServer.Start and any test
            // code run.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            UserStore.StorePath = Path.Combine(Root, "machine", "users.json");
            // The test host is not this program's exe, so the stand-in copied beside the tests is
            // where LocalModel has to look.
            string model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local-model");
            // SetStatic writes private static fields by reflection, and it throws if a field name
            // does not match.
            SetStatic(typeof(LocalModel), "BaseDir", model);
            SetStatic(typeof(LocalModel), "PythonPath", Path.Combine(model, "python", "python.exe"));
            SetStatic(typeof(LocalModel), "ServerScript", Path.Combine(model, "server.py"));
            AuthServer.Start();
        }

        public static void Reset()
        {
            // Logs out of any session a previous test left, then removes the offline account file
            // and login.dat so no saved credentials carry over.
            AuthClient.Logout(false);
            foreach (string file in new[] { AuthClient.OfflinePath, Path.Combine(AuthClient.DataDir, "login.dat") })
                if (File.Exists(file)) File.Delete(file);
            AuthClient.SaveServer(Server);
            // Deleting the store and calling Initialize makes the current Windows account the only
            // record and the owner again.
            if (File.Exists(UserStore.StorePath)) File.Delete(UserStore.StorePath);
            UserStore.Initialize();
            // Installs a Windows Forms synchronization context on the test thread, so posted
            // continuations run when Pump calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static string NewName()
        {
            // Reset does not clear AuthStore accounts, so names come from a run-wide counter:
            // user1, user2 and so on.
            return "user" + Interlocked.Increment(ref names);
        }

        /// <summary>
        /// A server account that AuthClient is logged into.
        /// </summary>
        public static string LoggedIn(int days = 30, int devices = 1)
        {
            string name = NewName();
            Assert.Null(AuthStore.Create(name, "secret1", days, devices, ""));
            Assert.True(AuthClient.Login(name, "secret1").Ok);
            return name;
        }

        /// <summary>
        /// What a restart finds: the saved session file (edited), with nothing kept in memory.
        /// </summary>
        public static void Restart(Action<Dictionary<string, object>> edit = null)
        {
            // Read before Logout and written back after it, so the file the restart finds is the
            // edited copy whatever Logout did to it.
            var session = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(AuthClient.SessionPath));
            if (edit != null) edit(session);
            AuthClient.Logout(false);
            File.WriteAllText(AuthClient.SessionPath, Json.Serialize(session));
        }

        public static Dictionary<string, object> Post(string path, object body)
        {
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                return (Dictionary<string, object>)Json.DeserializeObject(web.UploadString(Server + path, Json.Serialize(body)));
            }
        }

        /// <summary>
        /// Polls every 20 ms while processing window messages. It returns true as soon as done
        /// holds, and false once the deadline passes with done still false.
        /// </summary>
        public static bool Pump(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Walks the tree depth-first with each parent before its children, which fixes the box
        /// order that tests index into.
        /// </summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        public static Button ButtonOf(Control root, string text)
        {
            // First throws when no button has that text.
            return All<Button>(root).First(b => b.Text == text);
        }

        static void SetStatic(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }
    }
}
