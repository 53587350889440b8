/*
 * Tests the tray client: settings migration from old user.config folders and reload from JSON, the
 * hand-off from a second start to the running instance, reconnecting after the server closes the
 * socket, keys saved apart from the monitor's state, and the origin check of the local HTTP
 * interface. NewUserFolders gives each test an empty config root. RunClient starts the client
 * through AboutForm.Start and, in a finally block, always hides the tray icon and disposes the
 * API. Pump waits while processing form events.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DravaVia.API;
using DravaVia.Global;
using Xunit;

namespace DravaVia.Tests
{
    /// <summary>
    /// The tray program's parts; forms need a display (the README runs the tests under xvfb-run).
    /// </summary>
    public class ClientTests
    {
        private static string NewUserFolders()
        {
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravavia-user-" + Guid.NewGuid().ToString("N"))).FullName;
            // XDG_CONFIG_HOME is set for the whole process, so every later settings access in this
            // test uses the fresh Roaming folder; the returned home also holds the Local folders
            // the migration test writes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "Roaming"));
            return home;
        }

        [Fact]
        public void SettingsMigrateFromTheNewestOlderUserConfigThenLoadWhatWasSaved()
        {
            var home = NewUserFolders();
            void UserConfig(string folder, string account)
            {
                var dir = Directory.CreateDirectory(Path.Combine(home, "Local", folder, "1.0.0.0")).FullName;
                File.WriteAllText(Path.Combine(dir, "user.config"), "<configuration><userSettings><DravaVia.Properties.Settings>\n"
                    + "<setting name=\"AccountUID\" serializeAs=\"String\">\n<value>" + account + "</value>\n</setting>\n"
                    + "<setting name=\"ClientUID\" serializeAs=\"String\">\n<value>ck-old</value>\n</setting>\n"
                    + "</DravaVia.Properties.Settings></userSettings></configuration>");
            }
            UserConfig("Ellatia_Software/DravaVia.exe_StrongName_abc", "acc-old");
            // Of the two configs written, the assertions below expect the account acc-old to be
            // migrated.
            UserConfig("Ellatia_Software_GmbH/DravaVia.exe_StrongName_abc", "acc-gmbh");

            // The load migrates the old values, leaves ClientName empty and writes the
            // user-config.done marker into DataFolder.
            var settings = PMSettings.Load();
            Assert.Equal(("acc-old", "ck-old", ""), (settings.AccountUID, settings.ClientUID, settings.ClientName));
            Assert.True(File.Exists(Path.Combine(DravaViaProgram.DataFolder, "user-config.done")));

            settings.AccountUID = "acc-new";
            settings.Monitor_X = 42;
            settings.Save();
            var loaded = PMSettings.Load();
            // Monitor_H was never set, so the reload yields its default of 600 next to the saved
            // values.
            Assert.Equal(("acc-new", 42, 600), (loaded.AccountUID, loaded.Monitor_X, loaded.Monitor_H));
        }

        [Fact]
        public void ALaterStartHandsItsCommandLineToTheRunningClient()
        {
            NewUserFolders();
            File.WriteAllText(Path.Combine(DravaViaProgram.DataFolder, "settings.json"), "{\"AccountUID\":\"acc-form\"}");
            var form = new AboutForm();
            // The first controller for this command line reports itself as the first instance.
            Assert.True(new SingleInstanceController(form, new[] { "DravaVia.exe" }).First);
            form.Start();
            var api = DravaViaAPI.Instance;
            try
            {
                Pump(() => api.IsConnected, "connected");
                Assert.Equal("acc-form", api.AccountUid);
                // The client stores the key it received, so the settings saved on disk carry the
                // API's current ClientKey.
                Assert.Equal(api.ClientKey, PMSettings.Load().ClientUID);

                var answered = false;
                api.CallUpdated += (call, state) => answered |= state == CallState.Connected;
                var reported = false;
                api.ReportCall(null, "line-form", "c-form", "+4930777", "100", CallState.Ringing, CallDirection.In, "", call => reported = true);
                Pump(() => reported, "call reported");
                // A second controller is not the first instance. Its answer:+4930777 argument
                // reaches the running client, which answers the reported call, so CallUpdated
                // reports Connected.
                Assert.False(new SingleInstanceController(new AboutForm(), new[] { "DravaVia.exe", "answer:+4930777" }).First);
                Pump(() => answered, "call answered");
            }
            finally
            {
                form.HideTrayIcon();
                api.Dispose();
            }
        }

        [Fact]
        public void TheClientConnectsAgainWhenTheServerClosesItsSocket()
        {
            RunClient("{\"AccountUID\":\"acc-drop\"}", api =>
            {
                var session = api.SessionKey;
                // The server drops the socket for this account; only a connection with a different
                // session key ends the wait.
                ApiServerTests.ServerCall("control/close", "{\"account\":\"acc-drop\"}");
                Pump(() => api.IsConnected && api.SessionKey != session, "a new session");
            });
        }

        [Fact]
        public void TheKeysSurviveTheMonitorsClose_ALaterKeySaveKeepsTheMonitorsState()
        {
            RunClient("{\"AccountUID\":\"acc-keys\",\"Monitor_Visible\":true}", api =>
            {
                var firstKey = api.ClientKey;
                // The settings make the monitor start visible; closing it saves Monitor_Visible as
                // false, next to the keys.
                Application.OpenForms.OfType<MonitorForm>().Single().Close();
                var saved = PMSettings.Load();
                Assert.Equal(("acc-keys", firstKey, false), (saved.AccountUID, saved.ClientUID, saved.Monitor_Visible));

                api.Register("demo", "secret");
                // The assignment inside the condition keeps the last settings read, so the
                // assertion below checks the very load that held the new key.
                Pump(() => api.ClientKey != firstKey && (saved = PMSettings.Load()).ClientUID == api.ClientKey, "the new keys saved");
                Assert.False(saved.Monitor_Visible);
            });
        }

        [Fact]
        public void TheLocalInterfaceAnswersTheServicesPagesOnly_AFailedRequestLeavesItServing()
        {
            var url = ApiServerTests.FreeLocalUrl();
            // The handler throws for /fail and otherwise echoes the requested path.
            using var local = new HttpInterface("127.0.0.1", (uint)new Uri(url).Port)
            {
                onRequest = (path, data) => path == "/fail" ? throw new InvalidOperationException() : new JsonObject { ["path"] = path }
            };
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            System.Net.Http.HttpResponseMessage From(string origin)
            {
                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url + "ok");
                request.Headers.Add("Origin", origin);
                return client.SendAsync(request).Result;
            }

            // the request whose handler fails ends, whatever the client makes of it
            client.GetAsync(url + "fail").ContinueWith(request => request.Exception).Wait();
            // An allowed origin gets the page, and the header echoes that origin back.
            var page = From("https://www.api-server.example");
            Assert.Contains("/ok", page.Content.ReadAsStringAsync().Result);
            Assert.Equal("https://www.api-server.example", page.Headers.GetValues("Access-Control-Allow-Origin").Single());

            // Another origin gets not_found, and the header does not echo it.
            var foreign = From("https://elsewhere.example");
            Assert.Contains("not_found", foreign.Content.ReadAsStringAsync().Result);
            Assert.NotEqual("https://elsewhere.example", foreign.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        /// <summary>
        /// Starts the client as the program does, with this settings.json, and runs the job once it
        /// is connected.
        /// </summary>
        private static void RunClient(string settingsJson, Action<DravaViaAPI> job)
        {
            NewUserFolders();
            File.WriteAllText(Path.Combine(DravaViaProgram.DataFolder, "settings.json"), settingsJson);
            var form = new AboutForm();
            form.Start();
            var api = DravaViaAPI.Instance;
            try
            {
                Pump(() => api.IsConnected, "connected");
                job(api);
            }
            finally
            {
                form.HideTrayIcon();
                api.Dispose();
            }
        }

        /// <summary>
        /// Works like WaitFor but calls Application.DoEvents every 20 ms, so form and tray events
        /// on this thread keep running during the 20 s wait.
        /// </summary>
        private static void Pump(Func<bool> condition, string what)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waited in vain for " + what);
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
