/*
 * Exercises the DravaViaAPI client end to end against a local test server. Most tests start an
 * asynchronous call and poll with WaitFor until a callback or event has set a local variable, then
 * assert on what was captured. Several tests read the server's requests.log and count only the
 * lines written after a recorded starting count, so entries from earlier tests cannot match.
 * Connected builds a fresh, connected API under a random account, and the other test classes reuse
 * WaitFor, ServerCall and FreeLocalUrl. The assembly attribute runs tests one after another
 * because they all share one server and its log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DravaVia.API;
using DravaVia.API.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaVia.Tests
{
    /// <summary>
    /// The API's jobs against the server stand-in (stubs/apiserver.sh start), as a caller uses them.
    /// </summary>
    public class ApiServerTests
    {
        /// <summary>
        /// Falls back to a fixed temp folder when APISERVER_DATA is unset. The tests read
        /// requests.log and uploads below this path, so it has to match the folder the server
        /// writes to.
        /// </summary>
        public static readonly string ServerData = Environment.GetEnvironmentVariable("APISERVER_DATA") ?? "/tmp/dravavia-apiserver";

        /// <summary>
        /// Checks the condition first, so a condition that is already true returns at once.
        /// Otherwise it sleeps 50 ms between checks and throws a TimeoutException naming what once
        /// the deadline passes (20 s by default). Conditions usually read variables that callbacks
        /// on other threads set.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waited in vain for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A call to the stand-in's control routes (control/push, control/close, ...).
        /// </summary>
        public static void ServerCall(string path, string body)
        {
            using var client = new System.Net.Http.HttpClient();
            client.PostAsync(DravaViaAPI.ApiUrl.Replace("/api/", "/") + path, new System.Net.Http.StringContent(body)).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// An address on this machine that nothing listens on yet.
        /// </summary>
        public static string FreeLocalUrl()
        {
            // Port 0 lets the operating system choose an unused loopback port. The listener is
            // stopped before returning, so the caller can bind that port itself.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            return url;
        }

        /// <summary>
        /// An empty account is replaced by a unique acc-&lt;guid&gt;, so tests do not share data on
        /// the server. The WhenConnected callback is registered before Connect is called. The
        /// caller owns the returned API and disposes it.
        /// </summary>
        public static DravaViaAPI Connected(string account = "")
        {
            var api = new DravaViaAPI("test-key", account == "" ? "acc-" + Guid.NewGuid().ToString("N") : account, "", "test-pc");
            var connected = false;
            api.WhenConnected(() => connected = true);
            api.Connect();
            WaitFor(() => connected, "connected");
            return api;
        }

        [Fact]
        public void ConnectRegistersStartsASessionAndOpensTheSocket_ThePingsReachTheApi_LoginChecksThePassword()
        {
            // The first block connects with a named account and checks the Registered event, the
            // session key, the user name, the state events and an incoming ping.
            using (var api = new DravaViaAPI("test-key", "acc-connect", "", "test-pc"))
            {
                string registered = null;
                var states = new List<ConnectionState>();
                var connected = false;
                api.Registered += (account, key) => registered = account + "/" + key;
                // The list is locked because the handler adds to it on another thread while
                // WaitFor reads it.
                api.ConnectionStateChanged += (old, now) => { lock (states) states.Add(now); };
                api.WhenConnected(() => connected = true);
                api.Connect();
                WaitFor(() => connected, "connected");
                Assert.Equal("acc-connect/" + api.ClientKey, registered);
                Assert.NotEqual("", api.SessionKey);
                Assert.True(api.IsConnected);
                Assert.Equal("demo", api.UserName);
                WaitFor(() => { lock (states) return states.Contains(ConnectionState.Connected); }, "state Connected");

                // The stand-in pings every --ping seconds (20 unless set); the API counts pings as
                // messages for its watchdog.
                var pinged = false;
                // Wraps the socket's existing OnMessage handler so every message is still passed
                // on, while the wrapper records whether any message was a ping. The 30 s wait
                // covers the 20 s default ping interval.
                var onMessage = api.websocket.OnMessage;
                api.websocket.OnMessage = e => { pinged |= e.IsPing; onMessage(e); };
                WaitFor(() => pinged, "a ping", 30);
            }

            // The second block has no account and registers with a wrong password. It expects the
            // Error state, INVALIDCREDS through ApiError, and no stored client key.
            using (var api = new DravaViaAPI("test-key", "", "", "test-pc"))
            {
                // Starts at Unknown so the assertion can tell a reported INVALIDCREDS apart from
                // no report at all.
                Errors error = Errors.Unknown;
                api.ApiError += (call, code, message) => error = code;
                api.Register("demo", "wrong");
                WaitFor(() => api.ConnectionState == ConnectionState.Error, "state Error");
                Assert.Equal(Errors.INVALIDCREDS, error);
                Assert.Equal("", api.ClientKey);
            }
        }

        [Fact]
        public void ContactsAreImportedAndListedPageByPage()
        {
            using var api = Connected();
            var imported = new List<Contact>();
            // The API runs up to ten requests at once, so each import waits for the one before:
            // the server lists contacts in the order it stored them.
            foreach (var name in new[] { "Ann", "Bob", "Cid" })
            {
                // The callback adds under a lock because it runs on another thread than the
                // WaitFor condition.
                api.ImportContact(c => { lock (imported) imported.Add(c); }, "test", name, "Main St 1", "", "1234", "Town", "DE", "", "+49 30 " + name.Length, "work");
                WaitFor(() => { lock (imported) return imported.Exists(c => c?.Name == name); }, name);
            }
            // Starts non-null, so Assert.Null passes only after the callback for the all-empty
            // import has set it to null.
            Contact empty = new Contact(null, null);
            api.ImportContact(c => empty = c, "test", "", "", "", "", "", "", "");
            WaitFor(() => { lock (imported) return imported.Count == 3; }, "three contacts");
            Assert.Null(empty);
            Assert.All(imported, c => Assert.StartsWith("con", c.Uid));

            PagingInfo paging = null;
            api.Contacts.ListingReady += (items, info) => paging = info;
            // Traced with two rows per page: three contacts give page 1 of 2 with two items, and
            // the next page holds Cid alone.
            api.Contacts.Load(2);
            WaitFor(() => paging != null, "first page");
            Assert.Equal(new[] { 2, 1, 2, 3 }, new[] { api.Contacts.Items.Count, paging.CurrentPage, paging.TotalPages, paging.TotalRows });
            // Cleared so that the wait below ends only on the ListingReady that follows NextPage.
            paging = null;
            api.Contacts.NextPage();
            WaitFor(() => paging != null, "second page");
            Assert.Equal("Cid", Assert.Single(api.Contacts.Items).Name);
            Assert.Equal(2, paging.CurrentPage);

            // a reset drops a refresh that is still pending
            api.Contacts.Refresh(100);
            api.Contacts.Reset();
            // The half second gives the refresh time to complete had Reset not dropped it, so
            // IsLoaded still being false shows that it never loaded.
            Thread.Sleep(500);
            Assert.False(api.Contacts.IsLoaded);
        }

        [Fact]
        public void ReportedCallsArePingedUntilTheServerCallsThemDuplicates()
        {
            using var api = Connected();
            Source source = null;
            // Reports line-1 as a source; its callback receives the stored Source, and the wait
            // below then sees the source in the Sources list.
            api.ReportSource("line-1", "Line 1", "100,101", s => source = s, null);
            WaitFor(() => source != null, "source");
            Assert.True(source.Enabled);
            WaitFor(() => api.Sources.IsLoaded && api.Sources.Items.Count == 1, "source listed");

            var updates = new List<string>();
            // Each update is recorded as "uid:state", so the waits can look for one call in one
            // state.
            api.CallUpdated += (call, state) => { lock (updates) updates.Add(call.Uid + ":" + state); };
            Call reported = null;
            // A call the API has not reported yet cannot be pinged.
            Assert.False(api.PingCall("c-1"));
            api.ReportCall(null, "line-1", "c-1", "+4930123", "100", CallState.Ringing, CallDirection.In, "", c => reported = c);
            WaitFor(() => reported != null, "reported call");
            WaitFor(() => { lock (updates) return updates.Contains(reported.Uid + ":Ringing"); }, "CALL_UPDATED Ringing");

            // Accepts through the generic CallApi with the server's uid; the server then sends the
            // update that moves the call to Connected.
            api.CallApi("calls/accept", DravaViaAPI.MkArgs("uid", reported.Uid));
            WaitFor(() => { lock (updates) return updates.Contains(reported.Uid + ":Connected"); }, "CALL_UPDATED Connected");

            var pinged = false;
            // PingCall returns true for a known call, and its callback runs once the server
            // answers the ping.
            Assert.True(api.PingCall("c-1", c => pinged = true));
            WaitFor(() => pinged, "ping answered");

            // The same state again is a duplicate: the call is then ignored for reports and pings.
            api.ReportCall(null, "line-1", "c-1", "+4930123", "100", CallState.Connected, CallDirection.In);
            // Polled because the duplicate report is processed asynchronously; after it, even the
            // known c-1 returns false.
            WaitFor(() => !api.PingCall("c-1"), "call ignored");
            Assert.False(api.PingCall("c-unknown"));
        }

        [Fact]
        public void SettingsAreLoadedAndSetOnTheServer_StringsAreLoaded()
        {
            using var api = Connected();
            // Polled because country is only filled in once the first settings load has completed.
            WaitFor(() => api.Settings.AsString("country", "") != "", "country set after the first load");
            api.Settings["log_wss_messages"] = true;
            // Both sets run beside other requests: the reload below starts once the server has them.
            WaitFor(() => api.CallApiAsync("settings/get", DravaViaAPI.MkArgs()).Result is JsonObject res && res.TryGetValue("settings", out var held)
                && held is JsonObject onServer && onServer.ContainsKey("country") && onServer.ContainsKey("log_wss_messages"), "both settings on the server");

            // A second settings object loads from the server, so matching values show that the
            // earlier sets were stored there.
            var reloaded = new DravaViaSettings("settings", "", "uid");
            var loaded = false;
            reloaded.Loaded += () => loaded = true;
            reloaded.Init(api, true);
            WaitFor(() => loaded, "settings loaded");
            Assert.True(reloaded.AsBool("log_wss_messages", false));
            Assert.Equal(api.Settings.AsString("country", ""), reloaded.AsString("country", "-"));

            // no buffer from an earlier run: both languages are asked of the server
            foreach (var code in new[] { "xx", "yy" })
                foreach (var buffered in Directory.GetFiles(Path.GetTempPath(), "DravaVia_strings_*_" + code + ".pmsb"))
                    File.Delete(buffered);
            // With the buffered per-language files deleted from the temp folder, LoadStrings has
            // to fetch xx from the server, and the static GetString then answers from the strings
            // it loaded.
            Dictionary<string, string> strings = null;
            var language = "";
            DravaViaAPI.LoadStrings((code, loadedStrings) => { language = code; strings = loadedStrings; }, "xx");
            WaitFor(() => language == "xx", "strings");
            Assert.Equal("not found", strings["ERR_NOTFOUND"]);
            Assert.Equal("not found", DravaViaAPI.GetString("ERR_NOTFOUND"));

            // another language is asked of the server, though its names are all loaded already
            strings = null;
            DravaViaAPI.LoadStrings((code, loadedStrings) => { language = code; strings = loadedStrings; }, "yy");
            WaitFor(() => language == "yy", "strings of another language");
            // The ?. turns a null dictionary into a failed assertion instead of a
            // NullReferenceException.
            Assert.Equal("not found", strings?["ERR_NOTFOUND"]);

            // logging the calls needs no log handler
            api.Settings["log_api_calls"] = true;
            // Wait returns false if the call takes longer than ten seconds and rethrows if the
            // task faulted, so either case fails the test.
            Assert.True(api.CallApiAsync("settings/get", DravaViaAPI.MkArgs()).Wait(10000));
        }

        [Fact]
        public void FilesAreDownloadedAndUploaded_WebsocketRequestsAreAnswered()
        {
            using var api = Connected();
            string downloaded = null;
            // The server answers getsound with a text naming the call and its uid, and the
            // callback receives the local path of the saved file.
            api.DownloadFile(DravaViaAPI.ApiUrl + "downloads/getsound?uid=s5", "", path => downloaded = path);
            WaitFor(() => downloaded != null, "download");
            Assert.Equal("getsound s5\n", File.ReadAllText(downloaded));

            // a file of another host is fetched without the keys
            var otherHost = FreeLocalUrl();
            using var other = new System.Net.HttpListener { Prefixes = { otherHost } };
            other.Start();
            downloaded = null;
            api.DownloadFile(otherHost + "logo.png", "", path => downloaded = path);
            // The test answers the request itself: it checks that no Authorization header arrived
            // and then replies with two bytes, which lets the download complete.
            var context = other.GetContextAsync();
            Assert.True(context.Wait(10000));
            Assert.Null(context.Result.Request.Headers["Authorization"]);
            context.Result.Response.Close(new byte[] { 1, 2 }, false);
            WaitFor(() => downloaded != null, "download from another host");

            var upload = Path.GetTempFileName();
            File.WriteAllText(upload, "log lines");
            JsonObject answer = null;
            // A null result is mapped to an empty object so the wait ends either way; the
            // assertions then fail on an empty answer instead of timing out.
            api.UploadFile("auth/reportlogs?issue=test", upload, res => answer = res ?? new JsonObject());
            WaitFor(() => answer != null, "upload");
            Assert.Equal("ok", answer["state"]);
            // The server keeps the upload under uploads with the file name it returns in the
            // answer.
            Assert.Equal("log lines", File.ReadAllText(Path.Combine(ServerData, "uploads", (string)answer["file"])));

            api.RegisterInstance("instance-1");
            var log = Path.Combine(ServerData, "requests.log");
            // The event is matched as raw JSON text in the server's request log.
            WaitFor(() => File.ReadAllText(log).Contains("\"event\":\"register_instance\",\"identifier\":\"instance-1\""), "request on the socket");
            // _requests holds the websocket requests still waiting for a response, so an empty set
            // means the server's answer arrived.
            WaitFor(() => api._requests.Count == 0, "websocket response");
        }

        [Fact]
        public void NumberLookupDataSendsWhatChangedSinceTheLastSave()
        {
            using var api = Connected();
            // The number's notification data starts with the name Ann, as parsed from the JSON.
            var data = new PhoneNumber(api, SimpleJson.DeserializeObject<JsonObject>("{\"number\":\"+4930555\",\"notificationData\":{\"name\":\"Ann\",\"city\":\"Town\"}}")).NotificationData;
            var log = Path.Combine(ServerData, "requests.log");
            var before = File.ReadAllLines(log).Length;
            // Counts setLookupData lines for this number and name written after the starting
            // count.
            int Sent(string name) => File.ReadAllLines(log).Skip(before).Count(l => l.EndsWith("numbers/setLookupData number=+4930555&origin=test&data[name]=" + name));
            // Trace: Bob differs from the loaded Ann and is sent once; Ann differs from the saved
            // Bob and is sent once; Bob differs from Ann again, which brings its count to 2.
            foreach (var (name, times) in new[] { ("Bob", 1), ("Ann", 1), ("Bob", 2) })
            {
                data.Name = name;
                data.Save("test");
                WaitFor(() => Sent(name) == times, name + " sent");
            }
        }

        [Fact]
        public void ConnectAppIsApprovedInTheBrowser()
        {
            using var api = new DravaViaAPI("test-key", "", "", "test-pc");
            var log = Path.Combine(ServerData, "requests.log");
            // Log lines already present are skipped, so only this test's connect socket line can
            // end the wait.
            var before = File.ReadAllLines(log).Length;
            var pending = api.ConnectApp();

            // Mono cannot hand a URL to the browser (Process.Start throws), so the test fetches
            // the auth_url that the server gave out, as the user's browser does.
            WaitFor(() => Array.FindLastIndex(File.ReadAllLines(log), l => l.Contains(" connect socket ")) >= before, "connect socket");
            // The URL is the third space-separated field of the last auth_url line in the log.
            var authUrl = Array.FindLast(File.ReadAllLines(log), l => l.Contains(" auth_url ")).Split(' ')[2];
            using (var browser = new System.Net.Http.HttpClient())
                Assert.Contains("connected", browser.GetStringAsync(authUrl).Result);

            // Blocks until the approval completes the pending connect. The returned client_uid has
            // to become the API's ClientKey.
            var result = pending.Result;
            Assert.Equal(result["client_uid"], api.ClientKey);
            Assert.Equal("acc-demo", api.AccountUid);
            WaitFor(() => api.IsConnected, "connected");
        }
    }
}
