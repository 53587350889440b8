/*
 * Client for a remote call-handling web API. It keeps a per-process connection, sends HTTP
 * requests and pushes call, source, contact and translation data to the server. Each API request
 * goes into a prioritised queue that worker threads drain by posting form data and parsing the
 * JSON reply. A session starts with auth/startSession, after which a websocket carries server
 * events that are turned into public events on their own threads. Connection state, a reconnect
 * timer and a watchdog tie these steps together. Static helpers handle translated strings (cached
 * in temp files), machine identity, MAC lookup and thread bookkeeping, and several of them reach
 * the live object through the static Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DravaVia.API.Data;
using DravaVia.API;
using Microsoft.Win32;

namespace DravaVia.API
{
    public class DravaViaAPI : IDisposable
    {
        #region variables & constants

        /// <summary>
        /// Internal separator constant; nothing in this class reads it.
        /// </summary>
        internal static string PACKET_SEP = ":";

        /// <summary>
        /// Host name returned by the Server property.
        /// </summary>
        public static string ApiServer = "www.callservice.example";
        public static string ApiUrl = "https://www.callservice.example/api/";

        static Dictionary<string, JsonObject> _callCache = new Dictionary<string, JsonObject>();
        /// <summary>
        /// Language code of the last LoadStrings call, reused by ReloadStrings when it refreshes
        /// strings from the server.
        /// </summary>
        static string _current_language_code = "";
        /// <summary>
        /// Fallback texts for string names, looked up by GetString after the server-loaded strings.
        /// RegisterString and the temp-file load at construction add to it, and LoadStrings posts
        /// all of it to the server.
        /// </summary>
        static NameValueCollection _knownStrings = new NameValueCollection() {
            { "ERR_UNKNOWN", "unknown error" },
            { "ERR_FORBIDDEN", "forbidden" },
            { "ERR_UNKNOWNCLIENT", "unknown client" },
            { "ERR_ORPHANCLIENT", "orphan client" },
            { "ERR_NOTFOUND", "not found" },
            { "ERR_UNKNOWNAPP", "unknown app" },
            { "ERR_UNKNOWNACCOUNT", "unknown account" },
            { "ERR_INVALIDCREDS", "invalid credentials" },
            { "ERR_CREDS_USED_ELSEWHERE", "credentials used elsewhere" },
            { "ERR_ACCOUNTNOTFOUND", "account not found" },
            { "ERR_NOSERVER", "no active server" },
            { "ERR_SHORTENING", "error shortening the url" },
            { "ERR_CONTACTNOTFOUND", "contact not found" },
            { "ERR_INVALIDNUMBER", "invalid number" },
            { "ERR_NUMBERINFONOTFOUND", "no number information found" },
            { "ERR_SOURCENOTFOUND", "source not found" },
            { "ERR_UNKNOWNLANGUAGE", "unknown language" },
            { "ERR_AUTH_CONNECT_DENIED", "authentication denied" },
        };
        /// <summary>
        /// Strings most recently returned by the server for the current language. LoadStrings
        /// replaces the whole dictionary on each load, and GetString checks it first.
        /// </summary>
        static Dictionary<string, string> _loadedStrings = new Dictionary<string, string>();
        /// <summary>
        /// Placeholder-to-value pairs applied to every translated string after the per-call
        /// placeholders. Keys are stored with braces, e.g. "{COUNT}".
        /// </summary>
        static Dictionary<string, string> _globalValues = new Dictionary<string, string>();

        private RequestQueue requester;
        /// <summary>
        /// Either "register", which binds this machine to account_uid, or "login", which sends
        /// username and password. Register(username, password) switches it to "login".
        /// </summary>
        private string registration_mode = "register";
        private string username = "";
        private string password = "";
        private string account_uid = "";
        private string device_uid = "";
        private string client_key = "";
        private string client_name = "";
        private string api_key = "";
        private string session_key = "";
        private bool _disposing = false;
        private bool allow_beta = false;
        /// <summary>
        /// Seconds value from the server's call_ping_time field, exposed through CallPingTime. It
        /// defaults to 30 until a session is started.
        /// </summary>
        private int callPingTime = 30;
        private string user_uid = "";
        private string user_name = "";
        private string user_email = "";
        /// <summary>
        /// WebClients with an async download or upload still in flight. They are added before the
        /// transfer starts and removed in the completion handlers.
        /// </summary>
        private List<WebClient> webclients = new List<WebClient>();
        internal IWebSocketClient websocket = null;
        /// <summary>
        /// One-shot actions per signal name, keyed by the target type name plus the method name.
        /// RaiseSignal removes a signal's whole set before running it, so each action runs at most
        /// once.
        /// </summary>
        private Dictionary<string, Dictionary<string, SignalDelegate>> signalActions = new Dictionary<string, Dictionary<string, SignalDelegate>>();
        ConnectionState _connectionState = ConnectionState.NotConnected;
        /// <summary>
        /// Single reconnect timer. Every code path that re-arms it stops the previous one first, so
        /// only one delayed Connect is pending.
        /// </summary>
        System.Threading.Timer _connector;
        /// <summary>
        /// Watchdog created when the state becomes Connected. It marks the connection as lost when
        /// no websocket message has arrived for more than 60 seconds.
        /// </summary>
        System.Threading.Timer _pinger;
        /// <summary>
        /// Debounce timer for ReloadStrings. Each call restarts it, so a burst of RegisterString
        /// calls causes one write and one reload.
        /// </summary>
        static System.Threading.Timer _stringReloader;
        /// <summary>
        /// Contains commands send along with authentication responses
        /// </summary>
        public NameValueCollection SessionCommands = new NameValueCollection();
        /// <summary>
        /// Cache of MAC addresses keyed by the IP or host name exactly as passed to GetMacFromIP.
        /// </summary>
        static Dictionary<string, string> _ip2Mac = new Dictionary<string, string>();
        /// <summary>
        /// Time of the last real auth/startSession attempt. Connect uses it to postpone calls that
        /// come within 10 seconds of it.
        /// </summary>
        DateTime _lastConnectCall = DateTime.MinValue;
        /// <summary>
        /// Set when the server reports an orphaned client or an unknown account. Once set, Connect
        /// and the private Register refuse to run until Register(username, password) clears it.
        /// </summary>
        bool _reachedFatalErrorState = false;
        /// <summary>
        /// Pending websocket requests keyed by request id. Websocket_OnMessage resolves and removes
        /// an entry when a "response" message with that id arrives.
        /// </summary>
        internal Dictionary<int, WsRequest> _requests = new Dictionary<int, WsRequest>();
        /// <summary>
        /// Time of the last websocket frame of any kind, pings included. The watchdog and the
        /// one-hour restart check both read it.
        /// </summary>
        DateTime lastWebsocketMessage = DateTime.Now;
        /// <summary>
        /// Last report time per "number_state" key, used by AlreadyReported to suppress repeats
        /// within 5 seconds.
        /// </summary>
        Dictionary<string, DateTime> last_reported_caller = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> last_reported_called = new Dictionary<string, DateTime>();
        /// <summary>
        /// Call identifiers mapped to an expiry time (one day ahead) during which reports and pings
        /// for that call are skipped.
        /// </summary>
        Dictionary<string, DateTime> _callsToIgnore = new Dictionary<string, DateTime>();
        /// <summary>
        /// Call identifiers mapped to an expiry time five minutes after their last report or ping.
        /// PingCall only works for calls still in here.
        /// </summary>
        Dictionary<string, DateTime> _reportedCalls = new Dictionary<string, DateTime>();
        /// <summary>
        /// Host names whose certificates are accepted despite SSL policy errors. The list is
        /// created on first construction, which also installs the validation callback.
        /// </summary>
        static List<string> ssl_whitelist;

        public DravaViaSettings Settings;
        public Listing<Source> Sources;
        public Listing<Call> Calls;
        public Listing<Contact> Contacts;
        public Listing<Addon> Addons;
        #endregion

        /// <summary>
        /// This can be tweaked by the Telephone manager tapi connector
        /// </summary>
        public Func<string, string> GetProxy = null;
        /// <summary>
        /// Optional host-supplied provider for machine id, machine name, user id, app version and
        /// temp folder. When it is set, the matching static property returns its value and skips
        /// the local lookup.
        /// </summary>
        public static Func<DeviceInfoIdentifier, string> GetDeviceInfo = null;

        /// <summary>
        /// This can be tweaked by the Telephone manager to make the websocket work
        /// </summary>
        public static Func<string, IWebSocketClient> GetWebSocketClient = null;

        #region events
        public event LogDelegate Log;
        public event RegisteredDelegate Registered;
        public event KeyChangedDelegate KeyChanged;
        public event ConnectionStateDelegate ConnectionStateChanged;
        public event SignalDelegate Connected;
        public event SignalDelegate DisConnected;
        public event SignalDelegate ConnectFailed;
        public event SignalDelegate AccountDeleted;
        public event SignalDelegate RestartProposed;
        public event CallUpdatedDelegate CallUpdated;
        public event CallActionDelegate CallAction;
        public event ApiErrorDelegate ApiError;
        public event AddonActionDelegate AddonAction;
        public event AddonSettingChangedDelegate AddonSettingsChanged;
        public event ClientActionDelegate ClientAction;
        public event InstanceActionDelegate InstanceAction;
        #endregion

        #region ctor

        /// <summary>
        /// ctor
        /// </summary>
        public DravaViaAPI(string api_key, string account_uid, string client_key, string client_name)
        {
            // Static helpers such as MakeUrl, LoadStrings and the request workers reach the object
            // through Instance, so the most recently constructed object becomes the one they use.
            _instance = this;
            // Init stops the worker threads of any earlier queue before starting a new set.
            requester = RequestQueue.Init();

            this.api_key = api_key;
            this.account_uid = account_uid;
            this.client_key = client_key;
            this.client_name = client_name;

            this.Settings = new DravaViaSettings("settings", "", "uid");
            // The "disabled=1" query is part of the listing path as given here, so the listing
            // request carries it.
            this.Sources = new Listing<Source>(this, "sources/items?disabled=1");
            this.Calls = new Listing<Call>(this, "calls/items");
            this.Contacts = new Listing<Contact>(this, "contacts/items");
            this.Addons = new Listing<Addon>(this, "addons/items");

            this.Settings.Loaded += Settings_Loaded;

            // Each source that arrives through the listing gets its settings initialised against
            // this API object, without passing true as the second argument.
            this.Sources.ListingReady += (sources, pi) =>
            {
                foreach (var source in sources)
                    source.Settings.Init(this, false);
            };

            // load the stringlist from a file - this needs to happen on every api start and the loaditem refresh later obviously
            try
            {
                // The string file name includes AppVersion, so each app version keeps its own
                // cached set of known strings.
                string stringfile = Path.Combine(Path.GetTempPath(), "DravaVia_strings_" + AppVersion + ".pmks");
                if (File.Exists(stringfile))
                {
                    var jso = SimpleJson.DeserializeObject<JsonObject>(File.ReadAllText(stringfile));
                    foreach (string key in jso.Keys)
                        _knownStrings.Put(key, jso[key].ToString());
                }
            }
            catch (Exception ex) { RaiseLog(ex); }

            // The static list doubles as a flag, so the certificate callback is added to
            // ServicePointManager only once per process, however many instances are built.
            if (ssl_whitelist == null)
            {
                ssl_whitelist = new List<string>();
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                {
                    // Certificates without policy errors are accepted unchanged. Only failing
                    // certificates are checked against the whitelist.
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                        return true;

                    if (sender is HttpWebRequest)
                    {
                        var hwr = sender as HttpWebRequest;
                        // Only HttpWebRequest senders expose a host, so whitelisting applies just
                        // to them. Other senders with SSL errors are logged and rejected.
                        if (ssl_whitelist.Contains(hwr.Address.Host))
                            return true;
                        RaiseLog("SSL error " + sslPolicyErrors.ToString() + "(Host:" + hwr.Address.Host + ")");
                    }
                    else
                        RaiseLog("SSL error " + sslPolicyErrors.ToString());

                    return false;
                };
            }
        }


        /// <summary>
        /// Needs an instance to have been constructed first, because the list is only created in
        /// the constructor. Adding a host that is already listed has no effect.
        /// </summary>
        public static void AddHostToSSLWhitelist(string hostname)
        {
            if (!ssl_whitelist.Contains(hostname))
                ssl_whitelist.Add(hostname);
        }
        #endregion
        #region core events
        /// <summary>
        /// This handles stuff that has to be initialized when the settings arrived the first time
        /// </summary>
        void Settings_Loaded()
        {
            // Unsubscribing first makes this run only on the first Loaded event.
            Settings.Loaded -= Settings_Loaded;
            Settings.EnsureEssentialValues();
        }
        #endregion
        #region debug-logging, SSL and signals
        internal void RaiseApiError(string call, Errors error, string message = "")
        {
            RaiseApiError(call, error, message, (ApiErrorDelegate)null);
        }

        /// <summary>
        /// Stores the error in LastError and LastErrorMessage and logs it. A handler passed by the
        /// caller replaces the global ApiError event instead of adding to it, so only one of them
        /// is notified.
        /// </summary>
        internal void RaiseApiError(string call, Errors error, string message, ApiErrorDelegate handler)
        {
            LastError = error;
            LastErrorMessage = message;
            RaiseLog("API Error=" + error.ToString() + ", Call=" + call + ", Message=" + message);
            if (handler != null)
                handler(call, error, message);
            else if (ApiError != null)
                ApiError(call, error, message);
        }

        internal void RaiseApiError(string call, Exception ex, ApiErrorDelegate handler)
        {
            // Builds one message from the exception text, its stack trace and, if present, the
            // inner exception's message and stack.
            string message = ex.Message + Environment.NewLine + ex.StackTrace;
            if (ex.InnerException != null)
                message += Environment.NewLine + "InnerException: " + ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
            RaiseApiError(call, Errors.Exception, message, handler);
        }
        internal void RaiseLog(string message)
        {
            if (Log != null)
                Log(message);
        }

        internal void RaiseLog(Exception ex)
        {
            RaiseLog("Exception: " + ex.Message + Environment.NewLine + "Stack: " + Environment.NewLine + ex.StackTrace);
        }

        /// <summary>
        /// This raises a signal. It will call event listeners bound to the event
        /// and call a single method bound by WhenConnected()
        /// </summary>
        /// <param name="signalname">The signal name</param>
        public void RaiseSignal(string signalname)
        {
            if (_disposing)
                return;

            // For a field-like C# event, the compiler stores the handlers in a private field with
            // the event's name. Looking that field up by name gets the handlers of events such as
            // Connected, DisConnected or ConnectFailed.
            FieldInfo v = GetType().GetField(signalname, BindingFlags.NonPublic | BindingFlags.Instance);
            if (v != null)
            {
                MulticastDelegate multicastDelegate = v.GetValue(this) as MulticastDelegate;
                if (multicastDelegate != null)
                {
                    foreach (Delegate del in multicastDelegate.GetInvocationList())
                    {
                        // Handlers are invoked through reflection with no arguments, so this only
                        // suits parameterless delegates such as SignalDelegate.
                        del.Method.Invoke(del.Target, new object[0]);
                    }
                }
            }

            Dictionary<string, SignalDelegate> actions;
            // The one-shot actions are taken out under the lock but run after it is released. An
            // action that registers a new one for the same signal is kept for the next raise.
            lock (signalActions)
                if (signalActions.TryGetValue(signalname, out actions))
                    signalActions.Remove(signalname);
            if (actions != null)
            {
                foreach (SignalDelegate action in actions.Values)
                    action();
            }
        }

        private void AddSignalAction(string signalname, SignalDelegate action)
        {
            lock (signalActions)
            {
                if (!signalActions.ContainsKey(signalname))
                    signalActions.Add(signalname, new Dictionary<string, SignalDelegate>());

                // The key is made from the target's type name and the method name. Registering the
                // same method of the same class twice keeps only the latest delegate, for example
                // the latest closure target.
                string key = action.Target.GetType().FullName + "/" + action.Method.Name;
                if (signalActions[signalname].ContainsKey(key))
                    signalActions[signalname][key] = action;
                else
                    signalActions[signalname].Add(key, action);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Helper to create md5 strings
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string MD5(string data)
        {
            // Hashes the UTF-8 bytes and writes each of the 16 bytes as two lowercase hex digits,
            // giving a 32-character string.
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] hashed = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(data));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashed.Length; ++i)
                builder.Append(hashed[i].ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Absolute URLs outside ApiUrl are returned unchanged. Everything else gets the session
        /// key appended once a session exists. For example, "notify/?uid=7" becomes
        /// "notify/?uid=7&amp;session_key=&lt;key&gt;", and "notify/dial" becomes
        /// "notify/dial?session_key=&lt;key&gt;".
        /// </summary>
        private string prepareUrl(string url)
        {
            if (url.StartsWith("http") && !url.StartsWith(ApiUrl))
                return url;

            if (session_key != "")
            {
                if (url.IndexOf("?") > -1)
                    url += "&session_key=" + session_key;
                else
                    url += "?session_key=" + session_key;
            }

            return url;
        }

        /// <summary>
        /// Adds session_key to the caller's own dictionary, so the argument is changed. The path
        /// goes under "/api/" with doubled slashes collapsed: "contacts/items" and
        /// "/contacts/items" both give "/api/contacts/items". Each value is escaped with
        /// Uri.EscapeDataString. Needs Instance to be set.
        /// </summary>
        public static string MakeUrl(string path, Dictionary<string, string> args)
        {
            if (Instance.session_key != "")
                args["session_key"] = Instance.session_key;

            List<string> sargs = new List<string>();
            foreach (var kvp in args)
                sargs.Add(kvp.Key + "=" + Uri.EscapeDataString(kvp.Value));
            var builder = new UriBuilder(ApiUrl);
            builder.Path = ("/api/" + path).Replace("//", "/");
            builder.Query = string.Join("&", sargs);

            return builder.ToString();
        }

        /// <summary>
        /// Case-insensitive parse of the "code" field into Errors. A missing field, a non-string
        /// value or an unknown name all give Errors.Unknown.
        /// </summary>
        Errors ParseCode(JsonObject json)
        {
            try
            {
                return (Errors)Enum.Parse(typeof(Errors), json["code"].ToString(), true);
            }
            catch { }

            return Errors.Unknown;
        }
        #endregion

        #region public API facade
        /// <summary>
        /// Perform a DravaVia API call
        /// </summary>
        /// <param name="relative_url">URL to call (WITHOUT /api prefix) e.g. "contacts/items"</param>
        /// <param name="data">POST arguments to be attached to the call</param>
        /// <param name="caching">If set true, the request is cached until the applications end. All further calls with this URL will wait until the first request returns</param>
        public void CallApi(string relative_url, NameValueCollection data, bool caching = false)
        {
            CallApi(relative_url, data, (JsonObject res) => { }, null, caching);
        }

        public void CallApi(string relative_url, NameValueCollection data, ApiCallSuccessDelegate success, bool caching = false)
        {
            CallApi(relative_url, data, success, null, caching);
        }

        /// <summary>
        /// The request is queued before the polling task starts. The task checks every 10 ms for up
        /// to 60 seconds and returns null on an API error or a timeout, so callers have to test for
        /// null.
        /// </summary>
        public Task<JsonObject> CallApiAsync(string relative_url, NameValueCollection data, bool caching = false)
        {
            JsonObject result = null;
            bool error = false;
            ApiCallSuccessDelegate success = (JsonObject res) => { result = res; };
            ApiErrorDelegate err = (string c, Errors e, string m) => { error = true; };
            CallApi(relative_url, data, success, err, caching);

            return Task.Run(() =>
            {
                DateTime timeout = DateTime.Now.AddSeconds(60);
                while (result == null && !error && timeout > DateTime.Now)
                    Thread.Sleep(10);

                return result;
            });
        }

        /// <summary>
        /// Picks the queue priority from the lower-cased path; any path not listed stays Normal.
        /// For example, "Calls/Report" still maps to High.
        /// </summary>
        internal void CallApi(string relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate error, bool caching = false)
        {
            ApiCallPriority prio = ApiCallPriority.Normal;
            switch (relative_url.ToLower())
            {
                // High Prio
                case "sources/startcall":
                case "calls/report":
                case "calls/accept":
                case "calls/decline":
                case "calls/forward":
                    prio = ApiCallPriority.High;
                    break;

                // Low Prio
                case "calls/setmetadata":
                case "contacts/assignnumber":
                case "numbers/setlookupdata":
                case "contacts/addmetadata":
                    prio = ApiCallPriority.Low;
                    break;

                // Idle Prio
                case "calls/import":
                case "contacts/import":
                    prio = ApiCallPriority.Idle;
                    break;
            }
            requester.Add(prio, relative_url, data, success, error, caching);
        }

        /// <summary>
        /// Downloads a file to the devices temp folder
        /// </summary>
        /// <param name="url">Relative URL to call</param>
        /// <param name="filename">Filename the file should have afterwards. If omitted the models MD5 is taken as a filename</param>
        /// <param name="ready">Method to call when the file is ready</param>
        public void DownloadFile(string url, string filename, FileReadyDelegate ready)
        {
            // A missing file name defaults to the MD5 hex of the URL, so the same URL always maps
            // to the same temp file. This public overload always asks for caching, so an existing
            // file is returned without downloading.
            filename = string.IsNullOrEmpty(filename) ? DravaViaAPI.MD5(url ?? "") : filename;
            DownloadFile(url ?? "", filename, ready, true);
        }
        internal void DownloadFile(string relative_url, string filename, FileReadyDelegate ready, bool caching = false)
        {
            // TempPath may point to an account-specific folder. When the file name is already an
            // absolute path, Path.Combine returns it unchanged.
            string filepath = Path.Combine(TempPath, filename);
            // With caching, any existing file counts as a hit, whatever it contains or however old
            // it is.
            if (caching && File.Exists(filepath))
            {
                ready(filepath);
                return;
            }

            // Removes a stale copy before downloading. If the delete fails, the error is swallowed
            // and the download overwrites the file.
            try { if (File.Exists(filepath)) File.Delete(filepath); } catch (Exception) { }

            WebClient wc = new WebClient { Proxy = new PMProxy() };
            // Basic auth uses the client key as user name and the session key as password. The
            // same scheme is used for every API request, and the keys go to no other host.
            if (!relative_url.StartsWith("http") || relative_url.StartsWith(ApiUrl))
                wc.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientKey + ":" + SessionKey));
            wc.Encoding = Encoding.UTF8;
            wc.DownloadFileCompleted += wc_DownloadFileCompleted;
            wc.DownloadProgressChanged += wc_DownloadProgressChanged;

            lock (webclients)
                webclients.Add(wc);
            // Revalidate lets a cached HTTP copy be used only after the server confirms it is
            // current.
            wc.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.Revalidate);
            if (!relative_url.StartsWith("http"))
                relative_url = ApiUrl + relative_url;
            // The client, path and callback travel in UserState, so the shared completion handler
            // can match them to this download.
            wc.DownloadFileAsync(new Uri(relative_url), filepath, new object[] { wc, filepath, ready });
        }

        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
        }

        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On failure the error is only logged and the client let go; ready is not called.
            if (e.Error != null)
            {
                RaiseLog(e.Error);
                lock (webclients)
                    webclients.Remove(sender as WebClient);
                return;
            }

            object[] args = e.UserState as object[];
            WebClient wc = args[0] as WebClient;
            string filepath = args[1].ToString();
            FileReadyDelegate ready = args[2] as FileReadyDelegate;

            lock (webclients)
                webclients.Remove(wc);

            // most of our API responses are JSON
            if (File.Exists(filepath) && new FileInfo(filepath).Length < 1024)
            {
                object response;
                if (SimpleJson.TryDeserializeObject(File.ReadAllText(filepath, Encoding.UTF8), out response)
                    && response is JsonObject
                    && Generics.Get<string>(response as JsonObject, "state", "ok") != "ok")
                    File.Delete(filepath);
            }

            if (ready != null)
                ready(filepath);
        }
        #endregion
        #region Upload API
        /// <summary>
        /// Uploads the file as a POST to ApiUrl plus the relative path, using the client and
        /// session keys for Basic auth, and reports the parsed JSON reply to ready asynchronously.
        /// </summary>
        public void UploadFile(string relative_url, string filename, ApiCallSuccessDelegate ready)
        {
            WebClient wc = new WebClient { Proxy = new PMProxy() };
            wc.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientKey + ":" + SessionKey));
            wc.Encoding = Encoding.UTF8;
            wc.UploadFileCompleted += wc_UploadFileCompleted;

            lock (webclients)
                webclients.Add(wc);
            wc.UploadFileAsync(new Uri(ApiUrl + relative_url), "POST", filename, new object[] { wc, ready });
        }

        private void wc_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            // Unlike the download handler, this does not check e.Error first; reading e.Result
            // after a failed upload throws, the catch below turns that into a null result, and
            // ready gets null.
            object[] args = e.UserState as object[];
            WebClient wc = args[0] as WebClient;
            ApiCallSuccessDelegate ready = args[1] as ApiCallSuccessDelegate;

            lock (webclients)
                webclients.Remove(wc);

            if (ready != null)
            {
                JsonObject js = null;
                try
                {
                    // Drops any text before the first '{' or '['. For example,
                    // "OK\n{\"state\":\"ok\"}" is parsed as "{\"state\":\"ok\"}". A top-level
                    // array is not a JsonObject, so ready gets null.
                    Regex regexes = new Regex(@"^[^{\[]*");
                    string result = Encoding.UTF8.GetString(e.Result);
                    js = SimpleJson.DeserializeObject(regexes.Replace(result, "")) as JsonObject;
                }
                catch { }

                ready(js);
            }
        }
        #endregion

        #region Meta info properties
        /// <summary>
        /// Returns a persistent id for this machine, stored as the MID value under a key in the
        /// LocalMachine registry. The view matches the OS bitness, so 32- and 64-bit processes read
        /// the same value.
        /// </summary>
        public static string MachineIdentifier
        {
            get
            {
                if (GetDeviceInfo != null)
                    return GetDeviceInfo(DeviceInfoIdentifier.MachineIdentifier);

                string mid = "";
                try
                {
                    RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    RegistryKey rk = baseKey.OpenSubKey(@"SOFTWARE\Ellatia Software\DravaVia");
                    mid = rk.GetValue("MID", "").ToString();
                    rk.Close();
                    baseKey.Close();
                }
                catch { }

                // When no value could be read, a new GUID is generated before the write is
                // attempted. If the key is missing or not writable, the write fails silently and
                // this call returns a GUID that the next call will not see.
                if (mid == "")
                {
                    try
                    {
                        RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                        mid = Guid.NewGuid().ToString();
                        RegistryKey rk = baseKey.OpenSubKey(@"SOFTWARE\Ellatia Software\DravaVia", true);
                        rk.SetValue("MID", mid, RegistryValueKind.String);
                        rk.Close();
                        baseKey.Close();
                    }
                    catch { }
                }
                return mid;
            }
        }

        /// <summary>
        /// The machine name is decorated with the distinct, lower-cased DNS suffixes of the network
        /// interfaces, ordered by interface id. With host "PC1": no suffix gives "PC1", one suffix
        /// "corp.local" gives "PC1.corp.local", and two give "PC1[a.local|b.local]".
        /// </summary>
        public static string MachineName
        {
            get
            {
                if (GetDeviceInfo != null)
                    return GetDeviceInfo(DeviceInfoIdentifier.MachineName);

                List<string> suffixes = new List<string>();
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.Id))
                {
                    string suffix = ni.GetIPProperties().DnsSuffix.ToLower();
                    if (String.IsNullOrEmpty(suffix))
                        continue;
                    if (!suffixes.Contains(suffix))
                        suffixes.Add(suffix);
                }

                if (suffixes.Count == 0)
                    return Environment.MachineName;
                else if (suffixes.Count == 1)
                    return Environment.MachineName + "." + suffixes[0];
                else
                    return Environment.MachineName + "[" + String.Join("|", suffixes) + "]";
            }
        }

        public static string UserIdentifier
        {
            get
            {
                if (GetDeviceInfo != null)
                    return GetDeviceInfo(DeviceInfoIdentifier.UserIdentifier);

                return Environment.UserName;
            }
        }

        public static string AppVersion
        {
            get
            {
                if (GetDeviceInfo != null)
                    return GetDeviceInfo(DeviceInfoIdentifier.AppVersion);

                // Uses the entry assembly's version. An assembly without a version gives "".
                return Assembly.GetEntryAssembly().GetName().Version?.ToString() ?? "";
            }
        }
        #endregion

        /// <summary>
        /// Disposing the timer cancels pending callbacks. Setting the parameter to null changes
        /// only the local copy, so callers' fields keep pointing at the disposed timer.
        /// </summary>
        public static void StopTimer(System.Threading.Timer timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        #region connectivity & communication part
        /// <summary>
        /// Called by the request workers for every reply whose state is "err". It decides whether
        /// the error ends the session: a deleted or orphaned account is permanent, server-side
        /// disconnects trigger a reconnect, and FORBIDDEN on some core paths disconnects.
        /// </summary>
        internal void HandleApiErrorResponse(string relative_url, JsonObject jsobj)
        {
            Errors code = ParseCode(jsobj);
            if (code == Errors.ORPHANCLIENT || code == Errors.UNKNOWNACCOUNT)
            {
                // Sets the flag before disconnecting, so later Connect and Register calls stop
                // early instead of trying again with the same dead binding.
                _reachedFatalErrorState = true;
                RaiseLog("ORPHANCLIENT");
                if (AccountDeleted != null)
                    AccountDeleted();
                Disconnect();
                return;
            }

            // Failures of auth/startSession itself are excluded here because Connect's own
            // callback handles them. A reply carrying "disconnected" triggers an immediate
            // Connect, which Connect's 10-second guard may postpone. UNKNOWNCLIENT waits a full
            // minute.
            if (relative_url != "auth/startSession" && (jsobj.Keys.Contains("disconnected") || code == Errors.UNKNOWNCLIENT))
            {
                RaiseLog("Disconnected by the server: " + relative_url + " = " + jsobj);
                Disconnect();
                if (jsobj.Keys.Contains("disconnected"))
                {
                    RaiseLog("Trying to reconnect");
                    Connect();
                    return;
                }
                RaiseLog("Trying to reconnect in a minute");
                StopTimer(_connector);
                _connector = new System.Threading.Timer((s) => { Connect(); }, null, 60000, Timeout.Infinite);
                return;
            }

            if (code == Errors.FORBIDDEN)
            {
                // FORBIDDEN only drops the connection for these startup calls. Forbidden replies
                // to other paths are passed on to the caller without changing the connection.
                if (relative_url == "notes/notifications" || relative_url == "settings/set" || relative_url == "sources/items" || relative_url == "addons/items")
                    Disconnect();
            }
        }

        private void SetDisconnected()
        {
            SetConnectionState(DravaVia.API.ConnectionState.NotConnected);
            // Unlike Disconnect, this also raises the DisConnected signal and leaves any websocket
            // in place. The websocket and watchdog callbacks use it.
            RaiseSignal("DisConnected");
        }

        private void SetConnectionError()
        {
            if (websocket != null)
                CloseWebSocketConnection();
            SetConnectionState(DravaVia.API.ConnectionState.Error);
        }

        /// <summary>
        /// The state check and change happen under a lock on the instance, so concurrent callers do
        /// not both report the same change. Setting the current state again does nothing.
        /// </summary>
        private void SetConnectionState(ConnectionState state)
        {
            ConnectionState backup;
            lock (_instance)
            {
                if (state == _connectionState)
                    return;
                backup = _connectionState;
                _connectionState = state;
            }

            // Entering Connected starts a 60-second watchdog, and any other state stops it. The
            // watchdog only compares times; it never pings the server.
            if (_connectionState == ConnectionState.Connected)
                _pinger = new System.Threading.Timer((dummy) =>
                {
                    if (DateTime.Now.Subtract(lastWebsocketMessage).TotalSeconds > 60)
                        SetDisconnected();
                }, null, 60000, 60000);
            else
                StopTimer(_pinger);

            if (ConnectionStateChanged != null)
                foreach (var del in ConnectionStateChanged.GetInvocationList())
                    ((ConnectionStateDelegate)del).BeginInvoke(backup, _connectionState, (iar) =>
                        {
                            ConnectionStateDelegate ad = (ConnectionStateDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)iar).AsyncDelegate;
                            try { ad.EndInvoke(iar); }
                            catch (Exception ex) { RaiseLog(ex); }
                        }
                    , null);
        }

        /// <summary>
        /// Pairs this app with an account through a browser. auth/connect returns a socket URL and
        /// an auth URL. The socket is opened, the auth URL is launched, and the first socket
        /// message is taken as the authorisation result. The wait lasts up to 60 seconds. On
        /// success the new client key and account uid are stored and a normal Connect follows.
        /// </summary>
        public async Task<JsonObject> ConnectApp(string client_uid = "")
        {
            IWebSocketClient ws = null;
            return await Task.Run(() =>
            {
                JsonObject auth_result = null;
                JsonObject err_result = null;
                NameValueCollection data = MkArgs("api_key", api_key)
                    .Put("machine_id", MachineIdentifier)
                    .Put("machine_name", MachineName)
                    .Put("user", UserIdentifier)
                    .Put("version", AppVersion)
                    .Put("client_key", client_uid);

                // This callback runs on a request worker thread while the loop below polls the
                // captured locals from the Task.Run thread.
                CallApi("auth/connect", data, (JsonObject res) =>
                {
                    var socket_url = Generics.Get<string>(res, "socket_url", "");
                    var auth_url = Generics.Get<string>(res, "auth_url", "");
                    if (socket_url == "" || auth_url == "")
                    {
                        err_result = SimpleJson.DeserializeObject<JsonObject>("{\"error\":\"invalid init data\"}");
                        return;
                    }

                    ws = GetWebSocketClient != null ? GetWebSocketClient(socket_url) : new WebSocketClient(socket_url);
                    ws.OnMessage = (MessageEventArgs e) =>
                    {
                        auth_result = SimpleJson.DeserializeObject(e.Data) as JsonObject;
                    };
                    ws.OnClose = (CloseEventArgs e) =>
                    {
                        err_result = new JsonObject();
                        err_result["error"] = (String.Format("Socket closed {0} {1}", e.Code, e.Reason)).Trim();
                        // Close code 1000 is a normal close and is reported as the authentication
                        // denied text. Any other close code is reported with its code and reason.
                        if (e.Code == 1000)
                            err_result["error"] = GetString("ERR_AUTH_CONNECT_DENIED");
                    };
                    ws.OnError = (ErrorEventArgs e) =>
                    {
                        err_result = new JsonObject();
                        err_result["error"] = (String.Format("Socket Error {0}", e.Message)).Trim();
                    };
                    var proxy = new PMProxy();
                    var target = new Uri(DravaViaAPI.ApiUrl);
                    // The socket uses the same system proxy as the HTTP calls, chosen for ApiUrl,
                    // unless that URL is bypassed.
                    if (!proxy.IsBypassed(target))
                    {
                        Uri proxied = proxy.GetProxy(target);
                        if (proxied != null)
                        {
                            RaiseLog("WSS using proxy: " + proxied.AbsoluteUri.TrimEnd('/'));
                            ws.SetProxy(proxied.AbsoluteUri.TrimEnd('/'));
                        }
                    }
                    ws.Connect();
                    // The auth URL is opened with the shell's default handler after the socket is
                    // connected, so the reply cannot arrive before the socket listens.
                    System.Diagnostics.Process.Start(auth_url);
                }, false);

                DateTime timeout = DateTime.Now.AddSeconds(60);
                while (auth_result == null && err_result == null && DateTime.Now < timeout)
                    System.Threading.Thread.Sleep(100);

                // Close code 4000 is the code this class uses for closes it starts itself. The
                // close is wrapped because ws is still null when auth/connect never answered or
                // returned incomplete data.
                try
                {
                    ws.Close(4000);
                }
                catch { }

                // Error results have an "error" field, either from a socket event or "timeout".
                // Callers tell success from failure by looking for that field.
                if (auth_result == null)
                {
                    if (err_result == null)
                        return SimpleJson.DeserializeObject<JsonObject>("{\"error\":\"timeout\"}");

                    return err_result;
                }

                client_key = Generics.Get<string>(auth_result, "client_uid", "");
                account_uid = Generics.Get<string>(auth_result, "account_uid", "");

                Connect();

                return auth_result;
            });
        }

        /// <summary>
        /// Only works while connected. The server is asked to uninstall this client, then the
        /// session is closed and the client key, account uid and session key are cleared, so the
        /// next Connect starts a new registration.
        /// </summary>
        public void RemoveApp()
        {
            if (!IsConnected)
                return;

            CallApi("auth/uninstall", MkArgs(), (JsonObject JsonObject) =>
            {
                Disconnect();
                client_key = "";
                account_uid = "";
                session_key = "";
            }, false);
        }

        /// <summary>
        /// Switches to credential login and clears the fatal flag. This is the only path that
        /// recovers from an orphaned-client state without a restart.
        /// </summary>
        public void Register(string username, string password)
        {
            _reachedFatalErrorState = false;
            this.registration_mode = "login";
            this.username = username;
            this.password = password;
            Register();
        }

        /// <summary>
        /// Gets a client key by registering against account_uid or by logging in with username and
        /// password. On success it stores the key and calls Connect to start the session. On
        /// failure it moves to the Error state.
        /// </summary>
        private void Register()
        {
            if (_reachedFatalErrorState)
            {
                RaiseLog("Reached fatal connetion state. At least application restart needed to resolve this, but most likely there are issues with the account bound.");
                return;
            }

            SetConnectionState(ConnectionState.Connecting);
            string url = "";
            NameValueCollection data = MkArgs("api_key", api_key)
                .Put("machine_id", MachineIdentifier)
                .Put("machine_name", MachineName)
                .Put("user", UserIdentifier);
                
            if (registration_mode == "register")
            {
                url = "auth/register";
                data.Put("account_uid", account_uid);
            }
            else
            {
                url = "auth/login";
                data.Put("username", username);
                data.Put("password", password);
            }
            CallApi(url, data, (JsonObject res) =>
            {
                // A reply without "state" is treated as "error".
                string state = res.Keys.Contains("state") ? res["state"].ToString() : "error";
                if (state == "ok")
                {
                    if (res.Keys.Contains("account_uid"))
                        account_uid = res["account_uid"].ToString();
                    if (res.Keys.Contains("device_uid"))
                        device_uid = res["device_uid"].ToString();
                    // The key is read without checking that it is there. If it is missing, the
                    // exception ends this callback, and the Registered event and Connect do not
                    // run.
                    client_key = res["key"].ToString();

                    if (Registered != null)
                        Registered(account_uid, client_key);

                    Connect();
                }
                else
                {
                    // Anything after a '?' in the URL is cut from the reported call name.
                    RaiseApiError(url.Split('?')[0], ParseCode(res), res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString());
                    SetConnectionError();
                }
            }, (string call, Errors error, string message) =>
            {
                RaiseLog(error.ToString() +": "+ message);
                SetConnectionError();
            }, false );
        }

        /// <summary>
        /// Steps in order: stop on fatal state; retry in a minute without a network; postpone calls
        /// that come within 10 s of the last attempt; register when there is no client key; do
        /// nothing when already connected. Otherwise it starts a session and then opens the
        /// websocket, whose OnOpen handler sets Connected.
        /// </summary>
        public void Connect()
        {
            if (_reachedFatalErrorState)
            {
                RaiseLog("Reached fatal connetion state. At least application restart needed to resolve this, but most likely there are issues with the account bound.");
                return;
            }

            // IsServerReachable only checks that some network interface is up; it does not contact
            // the server.
            if (!IsServerReachable)
            {
                StopTimer(_connector);
                RaiseLog("Server unreachable, trying again in a minute");
                _connector = new System.Threading.Timer((s) => { Connect(); }, null, 60000, Timeout.Infinite);
                SetConnectionError();
                return;
            }

            // For example, a second Connect 3 s after the last attempt is rescheduled 10 s later,
            // not 7 s, and any pending retry is replaced.
            if (DateTime.Now.Subtract(_lastConnectCall).TotalSeconds < 10)
            {
                StopTimer(_connector);
                RaiseLog("Delaying connect...");
                _connector = new System.Threading.Timer((s) => { Connect(); }, null, 10000, Timeout.Infinite);
                return;
            }

            if (String.IsNullOrEmpty(client_key))
            {
                Register();
                return;
            }

            // Connecting and Delayed do not count as connected, so a Connect made in those states
            // starts another session attempt.
            if (IsConnected)
                return;

            SetConnectionState(ConnectionState.Connecting);

            string url = "auth/startSession";
            NameValueCollection data = MkArgs("client_key", client_key)
                .Put("machine_id", MachineIdentifier)
                .Put("machine_name", MachineName)
                .Put("user", UserIdentifier)
                .Put("version", AppVersion);

            StopTimer(_connector);

            // Watchdog: if auth/startSession gets neither a success nor an error reply within five
            // minutes, Connect is tried again. Both callbacks stop it first.
            _connector = new System.Threading.Timer((s) =>
            {
                RaiseLog("Server unreachable, trying again...");
                Connect();
            }, null, 5 * 60 * 1000, -1);

            // The time is recorded only for real attempts, so the postponed paths above do not
            // keep pushing the 10-second window forward.
            _lastConnectCall = DateTime.Now;

            CallApi(url, data, (JsonObject res) =>
            {
                StopTimer(_connector);
                string state = res.Keys.Contains("state") ? res["state"].ToString() : "error";
                if (state == "ok")
                {
                    try
                    {
                        // An older socket is detached and closed with code 4000 before the new one
                        // is built, so its close does not mark the new session as disconnected.
                        if (websocket != null)
                            CloseWebSocketConnection();

                        // The server may rotate the client key. Without a KeyChanged subscriber
                        // the host cannot persist the new key, which is why a warning is logged.
                        if (res.Keys.Contains("new_client_key"))
                        {
                            client_key = res["new_client_key"].ToString();
                            if (KeyChanged != null)
                                KeyChanged(client_key);
                            else
                                RaiseLog("WARNING: New client key received but no KeyChanged handler connected. Potentially client will be unable to connect in the future");
                        }
                        session_key = res["session_key"].ToString();
                        // The session key and ping time are read directly. A missing field or a
                        // ping time that is not a number throws an exception that the
                        // WebSocketException catch below does not handle.
                        callPingTime = int.Parse(res["call_ping_time"].ToString());
                        user_uid = Generics.Get<string>(res, "user_uid", "");
                        user_name = Generics.Get<string>(res, "user_name", "");
                        user_email = Generics.Get<string>(res, "user_email", "");

                        if (Generics.Get<long>(res, "allow_beta", 0) == 1)
                            this.allow_beta = true;
                        if (res.Keys.Contains("device_uid"))
                            device_uid = res["device_uid"].ToString();

                        // The commands replace those of the previous session. Null command values
                        // are stored as "".
                        SessionCommands.Clear();
                        var cmds = Generics.Get<JsonObject>(res, "commands", null);
                        if (cmds != null)
                            foreach (var k in cmds.Keys)
                                SessionCommands.Add(k, cmds[k]?.ToString() ?? "");

                        var serverUrl = "wss://" + ApiUrl.Replace("https://", "").Split('/')[0];
                        websocket = GetWebSocketClient != null ? GetWebSocketClient(serverUrl + "?" + client_key + "=" + session_key) : new WebSocketClient(serverUrl + "?" + client_key + "=" + session_key);
                        websocket.OnOpen = Websocket_OnOpen;
                        websocket.OnClose = Websocket_OnClose;
                        websocket.OnError = Websocket_OnError;
                        websocket.OnMessage = Websocket_OnMessage;
                        var proxy = new PMProxy();
                        var target = new Uri(DravaViaAPI.ApiUrl);
                        if (!proxy.IsBypassed(target))
                        {
                            Uri proxied = proxy.GetProxy(target);
                            if (proxied != null)
                            {
                                RaiseLog("WSS using proxy: " + proxied.AbsoluteUri.TrimEnd('/'));
                                websocket.SetProxy(proxied.AbsoluteUri.TrimEnd('/'));
                            }
                        }
                        websocket.Connect();
                    }
                    catch (WebSocketSharp.WebSocketException wse)
                    {
                        RaiseLog(wse);
                        SetConnectionError();
                        RaiseSignal("ConnectFailed");
                    }
                }
                else
                {
                    Errors err = ParseCode(res);
                    RaiseApiError("auth/startSession", err, res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString());
                    // An "unauthorized" state goes to Unauthorized, INSUFFICIENT_DATA to
                    // NotConnected, and other errors to Error, and all three then raise
                    // ConnectFailed.
                    if (state == "unauthorized")
                        SetConnectionState(ConnectionState.Unauthorized);
                    else if (err == Errors.INSUFFICIENT_DATA)
                    {
                        SetDisconnected();
                    }
                    else if (err == Errors.TRIAL_EXPIRED || err == Errors.CREDS_USED_ELSEWHERE)
                    {
                        // An expired trial or credentials used elsewhere leave the client Delayed.
                        // The Connected signal is raised so that actions queued through
                        // WhenConnected still run, and ConnectFailed is not raised.
                        SetConnectionState(ConnectionState.Delayed);
                        RaiseSignal("Connected");
                        return;
                    }
                    else
                        SetConnectionError();

                    RaiseSignal("ConnectFailed");
                }
            }, (string call, Errors error, string message) =>
            {
                StopTimer(_connector);
                RaiseLog(error.ToString() + ": " + message);
                SetConnectionError();
                RaiseSignal("ConnectFailed");
            }, false);
        }

        /// <summary>
        /// Handlers are removed before closing so the old socket cannot call back into this object.
        /// Code 4000 also marks the close as one this class started.
        /// </summary>
        private void CloseWebSocketConnection()
        {
            websocket.OnOpen = null;
            websocket.OnClose = null;
            websocket.OnError = null;
            websocket.OnMessage = null;
            websocket.Close(4000);
        }

        /// <summary>
        /// Does nothing when already NotConnected. Unlike SetDisconnected, it does not raise the
        /// DisConnected signal.
        /// </summary>
        public void Disconnect()
        {
            if (_connectionState == ConnectionState.NotConnected)
                return;

            if (websocket != null)
                CloseWebSocketConnection();

            StopTimer(_connector);
            SetConnectionState(ConnectionState.NotConnected);
        }

        private void Websocket_OnOpen(EventArgs e)
        {
            // Connected is set and announced before settings and sources start loading. Handlers
            // that run on Connected must not assume Settings or Sources are loaded yet.
            SetConnectionState(ConnectionState.Connected);
            RaiseSignal("Connected");

            Settings.Init(this, true);
            // and load sources as convenience
            Sources.Load(100);
        }

        private void Websocket_OnError(ErrorEventArgs e)
        {
            RaiseLog("Websocket error: " + e.Message);
            SetDisconnected();
        }

        private void Websocket_OnClose(CloseEventArgs e)
        {
            // Code 4000 is only used by this class's own Close calls, so such closes do not cause
            // a disconnect.
            if (e.Code == 4000) // internaly called
                return;

            RaiseLog("Websocket closed [" + e.Code + "] " + e.Reason);
            SetDisconnected();
        }

        /// <summary>
        /// Every incoming frame refreshes the watchdog timestamp. A reply to a websocket request
        /// resolves its pending entry; any other message is dispatched by its "type", and
        /// subscriber handlers run on their own threads.
        /// </summary>
        private void Websocket_OnMessage(MessageEventArgs e)
        {
            DateTime now = DateTime.Now;
            // A gap of more than an hour since the previous frame suggests the process slept or
            // lost the link for a long time, so the host is told to rebuild its state.
            if (now.Subtract(lastWebsocketMessage).TotalHours > 1)
                // Perform what ever is required to restart, e.g. clear all objects, reload data...
                RaiseSignal("RestartProposed");
            lastWebsocketMessage = DateTime.Now;

            // Ping and binary frames only keep the link alive and carry no JSON.
            if (e.IsPing || e.IsBinary)
                return;

            if (Settings.AsBool("log_wss_messages", false))
                RaiseLog("Websocket Message: " + e.Data);

            JsonObject json = SimpleJson.DeserializeObject<JsonObject>(e.Data);
            JsonObject response = Generics.Get<JsonObject>(json, "response", null);
            if (response != null)
            {
                // Ids arrive as JSON longs and are narrowed to int to match the request keys. A
                // reply with no pending request is dropped.
                int resp_id = (int)Generics.Get<long>(response, "id", 0);
                if (_requests.ContainsKey(resp_id))
                {
                    _requests[resp_id].Resolve(response);
                    _requests.Remove(resp_id);
                }
                return;
            }

            string type = Generics.Get<string>(json, "type", "");
            JsonObject jso = Generics.Get<JsonObject>(json, "data", new JsonObject());
            switch (type.ToUpper())
            {
                #region stuff
                case  "UNAUTHORIZED":
                    // The socket is detached and closed with code 4000, so the Unauthorized state
                    // is not replaced by a disconnect from OnClose.
                    SetConnectionState(ConnectionState.Unauthorized);
                    CloseWebSocketConnection();
                    break;
                case "CLIENT_SETTING_CHANGED":
                    Settings.RemotelyChangedValue(jso["name"].ToString(), jso["old_value"], jso["new_value"]);
                    break;
                case "ADDON_SETTING_CHANGED":
                    if (AddonSettingsChanged != null)
                        foreach (var del in AddonSettingsChanged.GetInvocationList())
                        {
                            // Each subscriber gets its own thread from MakeThread, so one slow or
                            // failing handler does not delay the others or the socket thread.
                            MakeThread(() => ((AddonSettingChangedDelegate)del)(jso["identifier"]?.ToString() ?? "", jso["name"]?.ToString() ?? "", jso["old_value"], jso["new_value"])).Start();
                        }
                    break;
                case "SOURCE_SETTING_CHANGED":
                    // Changes that arrive before the sources listing is loaded are ignored. All
                    // loaded sources with a matching uid are updated.
                    if (Sources.IsLoaded)
                    {
                        string uid = jso["uid"].ToString();
                        foreach (var s in Sources.Items)
                            if (s.Uid == uid)
                                s.Settings.RemotelyChangedValue(jso["name"]?.ToString() ?? "", jso["old_value"], jso["new_value"]);
                    }
                    break;
                case "CALL_UPDATED":
                    if (CallUpdated != null)
                    {
                        // A state that cannot be parsed leaves state at its default value. All
                        // subscribers share one Call object built from the message.
                        Enum.TryParse(jso["state"].ToString(), out CallState state);
                        var c = new Call(this, jso["call"] as JsonObject);
                        foreach (var del in CallUpdated.GetInvocationList())
                        {
                            MakeThread(() => ((CallUpdatedDelegate)del)(c, state)).Start();
                        }
                    }
                    break;
                case "CALL_ACTION":
                    if (CallAction != null)
                    {
                        string action = jso["action"].ToString();
                        Call c = new Call(this, jso["call"] as JsonObject);
                        ActionArguments args = new ActionArguments(this, Generics.Get<JsonObject>(jso,"settings", new JsonObject()));
                        foreach (var del in CallAction.GetInvocationList())
                        {
                            MakeThread(() => ((CallActionDelegate)del)(action, c, args)).Start();
                        }
                    }
                    break;
                case "ADDON_ACTION":
                    if (AddonAction != null)
                    {
                        string identifier = Generics.Get<string>(jso, "identifier", "");
                        ActionArguments args = new ActionArguments(this, Generics.Get<JsonObject>(jso, "settings", new JsonObject()));
                        foreach (var del in AddonAction.GetInvocationList())
                        {
                            MakeThread(() => ((AddonActionDelegate)del)(identifier, jso["action"]?.ToString() ?? "", args)).Start();
                        }
                    }
                    break;
                case "CLIENT_ACTION":
                    // Messages without an action are ignored.
                    if (Generics.Get<string>(jso, "action", "") != "" && ClientAction != null)
                    {
                        ActionArguments args = new ActionArguments(this, Generics.Get<JsonObject>(jso, "settings", new JsonObject()));
                        foreach (var del in ClientAction.GetInvocationList())
                        {
                            MakeThread(() => ((ClientActionDelegate)del)(jso["action"]?.ToString() ?? "", args)).Start();
                        }
                    }
                    break;
                case "INSTANCE_ACTION":
                    if (InstanceAction != null)
                    {
                        ActionArguments args = new ActionArguments(this, Generics.Get<JsonObject>(jso, "args", new JsonObject()));
                        foreach (var del in InstanceAction.GetInvocationList())
                        {
                            MakeThread(() => ((InstanceActionDelegate)del)(jso["identifier"]?.ToString() ?? "", jso["action"]?.ToString() ?? "", args)).Start();
                        }
                    }
                    break;
                #endregion
                default:
                    RaiseLog("Unhandled message: " + e.Data);
                    break;
            }
        }
        #endregion

        #region API for event delivery
        /// <summary>
        /// Splits the numbers on commas without trimming; the list overload trims them when it
        /// joins them back.
        /// </summary>
        public void ReportSource(string identifier, string label, string numbers, SignalSourceDelegate ready, DravaViaAddon reporter)
        {
            var nums = numbers.Split(',').ToList();
            ReportSource(identifier, label, nums, ready, reporter);
        }

        /// <summary>
        /// Returns the existing source through ready when one matches the identifier and original
        /// label, and the reporting addon when one is given. Otherwise it registers a new source on
        /// the server and passes it to ready once the server returns a uid.
        /// </summary>
        public void ReportSource(string identifier, string label, List<string> numbers, SignalSourceDelegate ready, DravaViaAddon reporter)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                RaiseLog("Cannot report source without identifier. Label=" + label + ", Numbers=" + string.Join(",", numbers));
                return;
            }
            var source = Sources.FirstOrDefault(s =>
            {
                if (reporter != null && reporter.Identifier != s.AddonIdentifier)
                    return false;

                return s.Identifier == identifier && s.OriginalName == label;
            });
            if (source != null)
            {
                ready?.Invoke(source);
                return;
            }

            var args = MkArgs("identifier", identifier)
                .Put("label", label)
                .Put("location", Environment.MachineName);
            // For example, [" 030123", "040456 "] is sent as "030123,040456".
            if (numbers != null && numbers.Count > 0)
            {
                string nums = numbers.Aggregate((a, b) => a.Trim() + "," + b.Trim());
                // Remove whitespace
                args.Put("numbers", nums);
                RaiseLog("ReportSource " + identifier + " / " + label + " / " + nums);
            }
            else
                RaiseLog("ReportSource " + identifier + " / " + label);

            if (reporter != null)
                args.Put("addon_identifier", reporter.Identifier);

            CallApi("sources/add", args, (JsonObject res) =>
            {
                // A reply without a uid is treated as a failure, and ready is never called.
                if (!res.Keys.Contains("uid"))
                    return;

                // The shared listing is refreshed in the background, while ready gets a Source
                // built directly from the reply.
                Sources.Refresh();
                if (ready != null)
                {
                    Source s = new Source(this, res);
                    s.Settings.Init(this, false);
                    ready(s);
                }
            }, false);
        }
        /// <summary>
        /// Values are expiry times; entries whose expiry has passed are removed. The keys are
        /// copied first because the dictionary is changed inside the loop.
        /// </summary>
        void CleanupBuffer(Dictionary<string, DateTime> buf)
        {
            foreach (string key in buf.Keys.ToArray())
            {
                if (buf[key] >= DateTime.Now)
                    continue;
                buf.Remove(key);
            }
        }

        /// <summary>
        /// Clears expired entries under the lock before checking, so an ignore lasts exactly until
        /// its expiry time.
        /// </summary>
        bool IsCallIgnored(string call_identifier)
        {
            lock (_callsToIgnore)
            {
                CleanupBuffer(_callsToIgnore);
                if (_callsToIgnore.ContainsKey(call_identifier))
                {
                    RaiseLog("Call ignored: " + call_identifier);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Marks the call as ignored for one day from now, extending the time if it is already
        /// marked.
        /// </summary>
        void SetCallIgnored(string call_identifier, JsonObject api_response)
        {
            RaiseLog("Ignoring call because of API reponse: " + api_response);
            lock (_callsToIgnore)
            {
                CleanupBuffer(_callsToIgnore);
                if (_callsToIgnore.ContainsKey(call_identifier))
                    _callsToIgnore[call_identifier] = DateTime.Now.AddDays(1);
                else
                    _callsToIgnore.Add(call_identifier, DateTime.Now.AddDays(1));
            }
        }

        /// <summary>
        /// True while the call was reported or pinged within the last five minutes.
        /// </summary>
        bool IsCallReported(string call_identifier)
        {
            lock (_reportedCalls)
            {
                CleanupBuffer(_reportedCalls);
                if (_reportedCalls.ContainsKey(call_identifier))
                    return true;

                RaiseLog("Call not reported: " + call_identifier);
                return false;
            }
        }

        /// <summary>
        /// Starts or restarts the five-minute window for the call.
        /// </summary>
        void SetReportedCall(string call_identifier)
        {
            lock (_reportedCalls)
            {
                CleanupBuffer(_reportedCalls);
                if (_reportedCalls.ContainsKey(call_identifier))
                    _reportedCalls[call_identifier] = DateTime.Now.AddMinutes(5);
                else
                    _reportedCalls.Add(call_identifier, DateTime.Now.AddMinutes(5));
            }
        }

        /// <summary>
        /// Suppresses a repeat report of the same number in the same call state within 5 seconds.
        /// Spaces and zeros are trimmed from both ends: "0301230" becomes "30123", and the key is
        /// "30123_" plus the state name. Numbers of two or fewer characters after trimming are not
        /// tracked.
        /// </summary>
        bool AlreadyReported(string caller, string called, CallState state)
        {
            caller = String.IsNullOrEmpty(caller) ? "" : caller.Trim(new char[] { ' ', '0' });
            called = String.IsNullOrEmpty(called) ? "" : called.Trim(new char[] { ' ', '0' });

            string cc = caller + "_" + state.ToString();
            string cd = called + "_" + state.ToString();
            DateTime now = DateTime.Now;
            DateTime def = DateTime.MinValue;

            // When both numbers are valid, a match on both within 5 seconds is a repeat. The
            // single-number checks that follow catch the other cases.
            if (caller.Length > 2 && called.Length > 2)
                // both are there - check for both numbers and timeframe of 5 seconds
                if (now.Subtract(last_reported_caller.Get<string, DateTime>(cc, def)).TotalSeconds < 5)
                    if (now.Subtract(last_reported_called.Get<string, DateTime>(cd, def)).TotalSeconds < 5)
                        return true;

            if (caller.Length > 2)
                if (now.Subtract(last_reported_caller.Get<string, DateTime>(cc, def)).TotalSeconds < 5)
                    return true;
            if (called.Length > 2)
                if (now.Subtract(last_reported_called.Get<string, DateTime>(cd, def)).TotalSeconds < 5)
                    return true;

            // Times are recorded only when no repeat was found, so a stream of reports spaced 4
            // seconds apart is always suppressed after the first.
            if (caller.Length > 2)
                last_reported_caller.Set(cc, now);

            if (called.Length > 2)
                last_reported_called.Set(cd, now);

            return false;
        }

        /// <summary>
        /// A source counts as disabled only when the listing is loaded, the source is found and its
        /// "enabled" setting is not true. An unknown or not-yet-loaded source is treated as
        /// enabled.
        /// </summary>
        bool SourceDisabled(string source_identifier)
        {
            if (Sources == null || !Sources.IsLoaded)
                return false;

            var si = Sources.FirstOrDefault(s => s.Identifier == source_identifier);
            if (si == null)
                return false;

            return !si.Settings.AsBool("enabled", false);
        }

        public void ReportCall(DravaViaAddon reporter, string source_identifier, string call_identifier, string caller, string called, CallState state, CallDirection direction)
        {
            ReportCall(reporter, source_identifier, call_identifier, caller, called, state, direction, "");
        }

        public void ReportCall(DravaViaAddon reporter, string source_identifier, string call_identifier, string caller, string called, CallState state, CallDirection direction, string source_label)
        {
            ReportCall(reporter, source_identifier, call_identifier, caller, called, state, direction, source_label, null);
        }

        /// <summary>
        /// Reports a call state to the server with high priority. Calls from disabled sources and
        /// calls marked ignored are dropped. A reply flagged "duplicate" marks the call as ignored
        /// for a day, and onready only gets replies that carry an identifier.
        /// </summary>
        public void ReportCall(DravaViaAddon reporter, string source_identifier, string call_identifier, string caller, string called, CallState state, CallDirection direction, string source_label, CallDelegate onready)
        {
            if (SourceDisabled(source_identifier))
                return;

            if (IsCallIgnored(call_identifier))
                return;

            // when caller and called missing it could be a missed call or the user has caller-id disabled
            if((caller + called == "") && !IsCallReported(call_identifier))
                return;

            // The five-minute window is refreshed before the request is sent, so PingCall can
            // follow right away.
            SetReportedCall(call_identifier);

            var args = MkArgs("addon_identifier", reporter == null ? "" : reporter.Identifier)
                .Put("source_identifier", source_identifier)
                .Put("call_identifier", call_identifier)
                .Put("caller", caller)
                .Put("called", called)
                .Put("state", (int)state)
                .Put("direction", (int)direction);
            if (source_label != "")
                args.Put("source_label", source_label);

            CallApi("calls/report", args, (JsonObject res) =>
            {
                if (res.ContainsKey("duplicate"))
                {
                    SetCallIgnored(call_identifier, res);
                    return;
                }
                if (!res.ContainsKey("identifier"))
                    return;

                if (onready != null)
                    onready(new Data.Call(this, res));
            }, false);
        }

        public bool PingCall(string call_identifier)
        {
            return PingCall(call_identifier, null);
        }

        /// <summary>
        /// Returns false without any request when the call is ignored or was not reported in the
        /// last five minutes. Otherwise it extends the window and sends a ping. A reply whose state
        /// is not "ok" stops further pings for a day, and onready is still called with that reply.
        /// </summary>
        public bool PingCall(string call_identifier, CallDelegate onready)
        {
            if (IsCallIgnored(call_identifier))
                return false;

            if (!IsCallReported(call_identifier))
                return false;
            SetReportedCall(call_identifier);

            CallApi("calls/ping", MkArgs("call_identifier", call_identifier), (JsonObject res) =>
            {
                if (Generics.Get<string>(res, "state", "ok") != "ok")
                    SetCallIgnored(call_identifier, res);

                if (onready != null)
                    onready(new Data.Call(this, res));
            }, false);

            return true;
        }

        internal void DeclineCall(Call call)
        {
            CallApi("calls/decline", MkArgs("uid", call.Uid), false);
        }

        /// <summary>
        /// Calls onsuccess when the reply's state is "ok" or missing and onerror otherwise.
        /// Transport failures go to the global ApiError event, because no error handler is passed
        /// to CallApi.
        /// </summary>
        internal void DeclineCall(Call call, ApiCallSuccessDelegate onsuccess, ApiErrorDelegate onerror)
        {
            CallApi("calls/decline", MkArgs("uid", call.Uid), (JsonObject res) =>
            {
                if (Generics.Get<string>(res, "state", "ok") == "ok")
                {
                    if (onsuccess != null)
                        onsuccess(res);
                }
                else
                {
                    if (onerror != null)
                        onerror("calls/decline", ParseCode(res), res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString());
                }
            }, false);
        }

        /// <summary>
        /// Only reports failures, and only to the given handler. A null onerror means failures are
        /// not reported at all.
        /// </summary>
        internal void AcceptCall(Call call, ApiErrorDelegate onerror)
        {
            CallApi("calls/accept", MkArgs("uid", call.Uid), (JsonObject res) =>
            {
                if (Generics.Get<string>(res, "state", "ok") != "ok" && onerror != null)
                    onerror("calls/accept", ParseCode(res), res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString());
            }, false);
        }

        /// <summary>
        /// Unlike the overload above, only a state of exactly "err" is sent to the global ApiError
        /// event.
        /// </summary>
        internal void AcceptCall(Call call)
        {
            CallApi("calls/accept", MkArgs("uid", call.Uid), (JsonObject res) =>
            {
                if (Generics.Get<string>(res, "state", "ok") == "err")
                    RaiseApiError("calls/accept", ParseCode(res), res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString());
            }, false);
        }

        internal void ForwardCall(Call call, string target)
        {
            CallApi("calls/forward", MkArgs("uid", call.Uid).Put("target", target), false);
        }

        public void ImportCall(DravaViaAddon reporter, string source_identifier, string call_identifier, DateTime calldate, string caller, string called, CallDirection direction, TimeSpan duration)
        {
            // The duration is cut to whole seconds: 90.7 s is sent as 90.
            ImportCall(reporter, source_identifier, call_identifier, calldate, caller, called, direction, (int)duration.TotalSeconds);
        }
        public void ImportCall(DravaViaAddon reporter, string source_identifier, string call_identifier, DateTime calldate, string caller, string called, CallDirection direction, int duration)
        {
            ImportCall(reporter, MkArgs("addon_identifier", reporter == null ? "" : reporter.Identifier)
                .Put("source_identifier", source_identifier)
                .Put("call_identifier", call_identifier)
                .Put("calldate", calldate)
                .Put("caller", caller)
                .Put("called", called)
                .Put("direction", (int)direction)
                .Put("duration", duration));
        }

        /// <summary>
        /// Imports go to the lowest-named queue, Idle. A request without a source_identifier, or
        /// for a disabled source, is not sent.
        /// </summary>
        public void ImportCall(DravaViaAddon reporter, NameValueCollection args)
        {
            string si = args.GetD("source_identifier", "");
            if (si == "" || SourceDisabled(si))
                return;

            CallApi("calls/import", args, false);
        }
        #endregion
        #region import contacts
        public void ImportContact(DataReadyDelegate<Contact> onready,
            string origin, string name, string address1, string address2, string zip, string city, string country, string description,
            string number = "", string number_role = "", string contact_id = "")
        {
            var args = MkArgs("origin", origin)
                .Put("name", name)
                .Put("address1", address1)
                .Put("address2", address2)
                .Put("zip", zip)
                .Put("city", city)
                .Put("country", country)
                .Put("description", description)
                .Put("number", number)
                .Put("number_role", number_role);
            // contact_id is only sent when given, while the other fields are always sent, possibly
            // empty.
            if (!string.IsNullOrEmpty(contact_id))
                args.Put("contact_id", contact_id);
            ImportContact(onready, args);
        }
        /// <summary>
        /// Once the server reports CONTACTLIMITREACHED, every later ImportContact on this instance
        /// returns at once and its callback is never called.
        /// </summary>
        bool contact_limit_reached = false;
        public void ImportContact(DataReadyDelegate<Contact> onready, NameValueCollection data)
        {
            if (contact_limit_reached)
                return;
            // A contact needs at least one of name, lastname, firstname or company. Otherwise
            // onready is called with null and nothing is sent.
            if ("" == (data.GetD("name", "") + data.GetD("lastname", "") + data.GetD("firstname", "") + data.GetD("company", "")))
            {
                if (onready != null)
                    onready(null);
                return;
            }
            CallApi("contacts/import", data, (JsonObject res) =>
            {
                if (Generics.Get<string>(res, "state", "ok") == "err" && Generics.Get<string>(res, "code", "").ToUpper() == "CONTACTLIMITREACHED")
                    contact_limit_reached = true;

                if (onready == null)
                    return;

                Contact c = null;
                // Contact construction failures are logged, and onready still runs, with null.
                try
                {
                    c = new Contact(this, res);
                }
                catch (Exception ex)
                {
                    RaiseLog(ex);
                }
                onready(c);
            }, false);
        }
        #endregion

        public void GetSound(string uid, string filename, FileReadyDelegate ready)
        {
            // Cached: once a sound file exists in the temp folder it is reused without
            // downloading.
            DownloadFile("downloads/getsound?uid=" + uid, filename, ready, true);
        }

        public void GetSetup(string filename, FileReadyDelegate ready)
        {
            // Not cached, so every call downloads the setup again.
            DownloadFile("downloads/getsetup?identifier=" + api_key, filename, ready, false);
        }

        public void GetUserAvatar(FileReadyDelegate ready)
        {
            // The full path is passed as the file name; Path.Combine in DownloadFile keeps it
            // because it is absolute.
            var filepath = Path.Combine(TempPath, "avatar_self.png");
            DownloadFile("downloads/getUserAvatar?uid=self", filepath, ready, true);
        }

        /// <summary>
        /// Asks the server for a one-use authenticated short URL valid for one minute, then opens
        /// it with the shell's default handler. Nothing is opened when the request fails.
        /// </summary>
        public void OpenUrl(string target_url)
        {
            var args = MkArgs("target", target_url)
                .Put("authenticated", 1)
                .Put("ttl", 1)
                .Put("ttl_unit", "m")
                .Put("max_uses", 1);
            this.CallApi("auth/createShortUrl", args, (JsonObject res) =>
            {
                Process.Start(res["url"].ToString());
            }, false);
        }

        internal string GetNotificationUrl(Call call)
        {
            // Outgoing-call uids starting with "calling_" are split on '_': the third part is the
            // source and the fourth the number. For "calling_x_SRC_0301234" this gives source
            // "SRC" and number "0301234". Any other uid gets a plain notify URL.
            if (call.Uid.StartsWith("calling_"))
            {
                var parts = call.Uid.Split('_');
                var args = MkArgs("number", parts[3])
                    .Put("source", parts[2])
                    .Put("start", 0);
                if (call.Origin != null)
                    args.Put("metadata", call.Origin);

                string query = "notify/dial/?" + String.Join("&", args.AllKeys.Select(a => Uri.EscapeDataString(a) + "=" + Uri.EscapeDataString(args[a])));
                // Replacing "/api/" with "/" in ApiUrl gives the site root, so the notify pages
                // sit beside the API, and the session key is appended.
                return ApiUrl.Replace("/api/", "/") + prepareUrl(query);
            }
            return ApiUrl.Replace("/api/", "/") + prepareUrl("notify/?uid=" + Uri.EscapeUriString(call.Uid));
        }

        public void OpenPortal()
        {
            OpenUrl("portal://");
        }

        public void OpenSettings()
        {
            OpenUrl("settings://?uid=" + Uri.EscapeUriString(client_key));
        }

        public void OpenNumberInfo(NumberDetails details)
        {
            OpenUrl("number://?number=" + Uri.EscapeUriString(details.International));
        }

        public void OpenNumberInfo(PhoneNumber number)
        {
            OpenUrl("number://?number=" + Uri.EscapeUriString(number.Number));
        }

        public void OpenContact(Contact contact)
        {
            OpenUrl("contact://?uid=" + Uri.EscapeUriString(contact.Uid));
        }

        public void OpenCall(Call call, bool start_adding_note)
        {
            OpenUrl("call://?uid=" + Uri.EscapeUriString(call.Uid) + (start_adding_note ? "&addnote=1" : ""));
        }

        public void OpenStartCall(string number)
        {
            OpenUrl("portal://dashboard/initcall/?number=" + Uri.EscapeUriString(number));
        }

        public void OpenNotes()
        {
            OpenUrl("portal://notes");
        }

        #region translation related stuff
        /// <summary>
        /// Helper method to verify if a variable name starts with a known prefix
        /// </summary>
        /// <param name="name">The string to check</param>
        /// <returns>True if name is a valid term name, False otherwise</returns>
        public static bool isValidConstant(string name)
        {
            // String names must start with TXT_, BTN_, TITLE_, WINDOW_ or ERR_, and the check is
            // case-sensitive.
            if (!name.StartsWith("TXT_") && !name.StartsWith("BTN_") && !name.StartsWith("TITLE_") && !name.StartsWith("WINDOW_") && !name.StartsWith("ERR_"))
                return false;

            return true;
        }

        /// <summary>
        /// Registers a string for translation
        /// </summary>
        /// <param name="name">Place to display the string</param>
        /// <param name="default_value">The default translation</param>
        /// <remarks>the name is internally converted to upper case. Any name will be prefixed with TXT_ if it is not</remarks>
        /// <remarks>Those registrations are buffered by the API to string files and loaded asynchronously.</remarks>
        public static void RegisterString(string name, string default_value)
        {
            // For example, "hello" becomes "HELLO" and then "TXT_HELLO", while "err_x" becomes
            // "ERR_X" and keeps that name.
            name = name.ToUpper();
            if (!isValidConstant(name))
                name = "TXT_" + name;

            _knownStrings.Put(name, default_value);
            // Each registration restarts the 2-second debounce, which saves the known strings and
            // asks the server for fresh translations.
            ReloadStrings();
        }

        /// <summary>
        /// This sets a 'global value' which is a named value that is available in all translations.
        /// </summary>
        /// <param name="placeholder">The placeholder (e.g. {COUNT})</param>
        /// <param name="value">The value</param>
        public static void SetTranslationValue(string placeholder, string value)
        {
            // Brackets are added only where missing: "COUNT", "{COUNT" and "COUNT}" all become
            // "{COUNT}".
            if (!placeholder.StartsWith("{")) placeholder = "{" + placeholder;
            if (!placeholder.EndsWith("}")) placeholder = placeholder + "}";

            if (_globalValues.ContainsKey(placeholder))
                _globalValues.Set<string, string>(placeholder, value);
            else
                _globalValues.Add(placeholder, value);
        }

        /// <summary>
        /// Loads available translated strings
        /// </summary>
        /// <param name="ready">Called when the language strings are fetched from the API</param>
        public static void LoadStrings(StringsReadyDelegate ready)
        {
            LoadStrings(ready, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        }
        /// <summary>
        /// Loads available translated strings
        /// </summary>
        /// <param name="language_code">ISO language code to use</param>
        /// <param name="ready">Called when the language strings are fetched from the API</param>
        public static void LoadStrings(StringsReadyDelegate ready, string language_code)
        {
            LoadStrings(ready, language_code, false);
        }
        /// <summary>
        /// Loads translations for a language from a buffer file younger than 7 days or, with
        /// skip_buffer or no fresh buffer, from the server. The request also sends every known name
        /// and default text. The result replaces _loadedStrings and is passed to ready. Any pending
        /// debounced reload is cancelled first.
        /// </summary>
        static void LoadStrings(StringsReadyDelegate ready, string language_code, bool skip_buffer)
        {
            Trace.WriteLine("LoadStrings " + language_code + "," + (skip_buffer ? "true" : "false"));
            StopTimer(_stringReloader);
            if (language_code == "")
                language_code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            _current_language_code = language_code;

            // The buffer file is per app version and language, for example
            // "..._strings_<version>_de.pmsb" in the system temp folder.
            string bufferfile = Path.Combine(Path.GetTempPath(), "DravaVia_strings_" + AppVersion + "_" + language_code + ".pmsb");

            DataReadyDelegate<JsonObject> loaded = new DataReadyDelegate<JsonObject>((JsonObject res) =>
            {
                _loadedStrings = new Dictionary<string, string>();
                if (res.ContainsKey("items"))
                {
                    foreach (object row in res["items"] as JsonArray)
                    {
                        JsonObject dic = row as JsonObject;
                        _loadedStrings.Add(dic["name"].ToString(), dic["value"].ToString());
                    }
                }

                if (ready != null)
                    ready(language_code, _loadedStrings);
            });

            // when the file is newer than 7 days, we load the strings from there without calling the API
            if (!skip_buffer && File.Exists(bufferfile))
                if (DateTime.Now.Subtract(File.GetLastWriteTime(bufferfile)).TotalDays < 7)
                {
                    var jso = SimpleJson.DeserializeObject(File.ReadAllText(bufferfile)) as JsonObject;
                    loaded(jso);
                    return;
                }

            string stringUrl = ApiUrl + "strings/getstrings/?language_code=" + language_code;
            WebClient wc = new WebClient { Proxy = new PMProxy() };
            try
            {
                // Adding the header is wrapped because Instance may still be null when strings are
                // loaded before the API object exists. The request then goes out without
                // credentials.
                wc.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Instance.ClientKey + ":" + Instance.SessionKey));
            }
            catch (Exception) { }
            // Known strings are sent as indexed pairs: names[0]/values[0], names[1]/values[1], and
            // so on.
            NameValueCollection data = new NameValueCollection();
            int i = 0;
            foreach (string name in _knownStrings.Keys)
            {
                data.Add("names[" + i + "]", name);
                data.Add("values[" + i + "]", _knownStrings[name]);
                ++i;
            }
            wc.UploadValuesCompleted += new UploadValuesCompletedEventHandler((object sender, UploadValuesCompletedEventArgs e) =>
            {
                try
                {
                    Trace.WriteLine("LoadStrings: new strings arrived");
                    Regex regexes = new Regex(@"^[^{\[]*");
                    string result = Encoding.UTF8.GetString(e.Result);
                    string sjson = regexes.Replace(result, "");
                    JsonObject jso = SimpleJson.DeserializeObject(sjson) as JsonObject;

                    loaded(jso);

                    // just a little check against file corruption - we do not want to buffer partial strings
                    if (_loadedStrings.Count >= data.Count / 3)
                    {
                        try
                        {
                            File.Delete(bufferfile);
                            File.WriteAllText(bufferfile, sjson);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Unable to buffer strings: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    if (ready != null)
                        ready(language_code, null);
                }
            });
            wc.UploadValuesAsync(new Uri(stringUrl), data);
        }

        /// <summary>
        /// This re-writes the stringsfile
        /// </summary>
        public static void ReloadStrings()
        {
            StopTimer(_stringReloader);
            _stringReloader = new System.Threading.Timer((state) =>
            {
                try
                {
                    if (_instance != null)
                        _instance.RaiseLog("Reloading strings");
                    else
                        Trace.Write("Reloading strings");

                    JsonObject jso = new JsonObject();
                    lock (_knownStrings)
                    {
                        foreach (string s in _knownStrings.Keys)
                            jso.Set(s, _knownStrings[s]);
                    }
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "DravaVia_strings_" + AppVersion + ".pmks"), jso is null ? "" : jso.ToString());

                    // and load them from the API
                    LoadStrings(null, _current_language_code, true);
                }
                catch (Exception ex)
                {
                    if (_instance != null)
                        _instance.RaiseLog(ex);
                    else
                        Trace.Write(ex);
                }
            }, null, 2000, -1);
        }

        /// <summary>
        /// Adds {APPNAME} to the given dictionary, so the caller's dictionary is changed, then
        /// replaces every key with its value by plain text replacement in enumeration order.
        /// </summary>
        static string ProcessPlaceholders(string text, Dictionary<string, string> data)
        {
            data["{APPNAME}"] = "DravaVia";

            foreach (string key in data.Keys)
                text = text.Replace(key, data[key]);
            return text;
        }

        /// <summary>
        /// Returns the language string for a given name
        /// </summary>
        /// <param name="name">The string name</param>
        /// <returns>The translated string or the name if translation not found</returns>
        public static string GetString(string name)
        {
            return GetString(name, new Dictionary<string, string>());
        }

        /// <summary>
        /// Returns the language string for a given name
        /// </summary>
        /// <param name="name">The string name</param>
        /// <param name="placeholder">Named placeholder for replacement e.g. greeting will contain "{NAME}" which will be replaced with the string given here</param>
        /// <param name="value">The replacement value</param>
        /// <returns>The translated string or the name if translation not found</returns>
        public static string GetString(string name, string placeholder, string value)
        {
            return GetString(name, new Dictionary<string, string> { { placeholder, value } });
        }

        /// <summary>
        /// Returns the language string for a given name
        /// </summary>
        /// <param name="name">The string name</param>
        /// <param name="data">A Dictionary with values to replace in the string</param>
        /// <returns>The translated string or the name if translation not found</returns>
        public static string GetString(string name, Dictionary<string, string> data)
        {
            // A name without a known prefix is returned unchanged, with no placeholder processing.
            if (!isValidConstant(name))	// looks wrong so we return it as it is
                return name;

            string txt = "";
            if (_loadedStrings.ContainsKey(name))
                txt = _loadedStrings[name];
            else if (_knownStrings.AllKeys.Contains(name))
                txt = _knownStrings[name];
            else
                txt = name;

            // Per-call placeholders go first and global values second. For example, with "{COUNT}
            // calls" and {"{COUNT}": "3"} the result is "3 calls", and any {COUNT} left by the
            // first pass would get the global value.
            txt = ProcessPlaceholders(txt, data);
            return ProcessPlaceholders(txt, _globalValues);
        }
        #endregion

        /// <summary>
        /// This registers an action to be performed when the API is connected to the DravaVia servers
        /// </summary>
        /// <param name="action">The action to perform</param>
        public void WhenConnected(SignalDelegate action)
        {
            if (IsConnected || IsDelayed)
                action();
            else
                AddSignalAction("Connected", action);
        }

        #region conveniance functions
        /// <summary>
        /// Shortcut to NameValueCollection constructor
        /// </summary>
        /// <returns>An empty NameValueCollection</returns>
        public static NameValueCollection MkArgs()
        {
            return new NameValueCollection();
        }
        /// <summary>
        /// Shortcut to NameValueCollection constructor with a fluent putter built in
        /// </summary>
        /// <param name="name">The keyname</param>
        /// <param name="value">The value</param>
        /// <returns>A NameValueCollection containing a single entry with the given name and value</returns>
        public static NameValueCollection MkArgs(string name, object value)
        {
            var arr = new NameValueCollection();
            arr.Put(name, value);
            return arr;
        }
        #endregion

        /// <summary>
        /// Only reports whether any network interface is available; no request is made to the
        /// server.
        /// </summary>
        public static bool IsServerReachable
        {
            get
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;
                return true;
            }
        }

        public static string GetMacFromIP(IPAddress ip)
        {
            return GetMacFromIP(ip.ToString());
        }

        /// <summary>
        /// Resolves a MAC address through the system ARP table and caches it by the original
        /// argument. A host name is first pinged once over IPv4, which resolves it and fills the
        /// ARP table, and the first dotted address in the ping output is used. An empty string
        /// means no MAC was found.
        /// </summary>
        public static string GetMacFromIP(string ip)
        {
            // using ping.exe to fill arp table
            try
            {
                if (_ip2Mac.ContainsKey(ip))
                    return _ip2Mac[ip];

                string origIp = ip;
                // Only inputs made of letters, digits, dots and hyphens, and not starting with a
                // dot or hyphen, are handed to ping.exe.
                if (!IPAddress.TryParse(ip, out IPAddress address) && Regex.IsMatch(ip, @"^[A-Za-z0-9][A-Za-z0-9.\-]*$"))
                {
                    var pingProcess = Process.Start(new ProcessStartInfo("ping.exe", "-4 -n 1 " + ip)
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    var pingOutput = pingProcess.StandardOutput.ReadToEnd();
                    Match m = Regex.Match(pingOutput, @"([0-9]+.[0-9]+.[0-9]+.[0-9]+)");
                    if (m.Success)
                        ip = m.Groups[1].Value;
                }

                if (IPAddress.TryParse(ip, out address))
                {
                    var arpProcess = Process.Start(new ProcessStartInfo("arp.exe", "-a " + ip)
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    var arpOutput = arpProcess.StandardOutput.ReadToEnd();
                    Match macMatch = Regex.Match(arpOutput, Regex.Escape(ip) + @"\s+([^\s]+)\s");
                    if (macMatch.Success)
                    {
                        _ip2Mac[origIp] = macMatch.Groups[1].Value;
                        return _ip2Mac[origIp];
                    }
                }
            }
            catch { }

            if (_instance != null)
                _instance.RaiseLog("Unable to get MAC from ip " + ip);
            else
                Trace.Write("Unable to get MAC from ip " + ip);

            return "";
        }

        /// <summary>
        /// Returns the local temp folder as path string
        /// </summary>
        /// <returns></returns>
        public static string SysTempDir()
        {
            // Returns the temp folder under the Windows directory. This is not the per-user temp
            // path used elsewhere in this class.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "temp");
        }
        /// <summary>
        /// Finalizer
        /// </summary>
        ~DravaViaAPI()
        {
            // The finalizer runs the same shutdown as Dispose.
            Dispose();
        }
        /// <summary>
        /// Disposer function
        /// </summary>
        public void Dispose()
        {
            if (_disposing)
                return;

            _disposing = true;
            Disconnect();
            requester.Stop();
        }


        public string ClientKey
        {
            get { return client_key; }
        }

        public string SessionKey
        {
            get { return session_key; }
        }

        public string AccountUid
        {
            get { return account_uid; }
        }

        public string DeviceUid
        {
            get { return device_uid; }
        }

        public string ApiKey
        {
            get { return api_key; }
        }

        /// <summary>
        /// The account binding decides whether TempPath uses a per-account folder.
        /// </summary>
        public bool IsAccountBound => !String.IsNullOrEmpty(account_uid);

        /// <summary>
        /// Only Connected counts; Delayed has its own property, and WhenConnected accepts both.
        /// </summary>
        public bool IsConnected
        {
            get { return _connectionState == ConnectionState.Connected; }
        }

        public bool IsDelayed
        {
            get { return _connectionState == ConnectionState.Delayed; }
        }

        public ConnectionState ConnectionState => _connectionState;

        public int CallPingTime
        {
            get { return callPingTime; }
        }

        public bool ReachedFatalErrorState
        {
            get { return _reachedFatalErrorState; }
        }

        /// <summary>
        /// Returns a folder usable for temporary files
        /// </summary>
        public string TempPath
        {
            // Order: the host-supplied folder, if any; otherwise the system temp path while no
            // account is bound; otherwise a sub-folder named after the account uid. The chosen
            // folder is created if it does not exist.
            get
            {
                string folder_path = "";
                if (GetDeviceInfo != null)
                    folder_path = GetDeviceInfo(DeviceInfoIdentifier.TempFolder);

                if (folder_path == "" && !IsAccountBound)
                    return Path.GetTempPath();

                if (folder_path == "")
                    folder_path = Path.Combine(Path.GetTempPath(), AccountUid);

                if (!Directory.Exists(folder_path))
                    Directory.CreateDirectory(folder_path);

                return folder_path;
            }
        }
        
        #region non-cloned properties
        static DravaViaAPI _instance;
        public static DravaViaAPI Instance
        {
            get { return _instance; }
        }

        public string UserUid
        {
            get { return user_uid; }
        }

        public string UserName
        {
            get { return user_name; }
        }

        public string UserEmail
        {
            get { return user_email; }
        }

        public User User
        {
            // Builds a new User on every access, passing null as its second argument.
            get { return new Data.User(this, null); }
        }

        public bool Allow_Beta
        {
            get { return this.allow_beta; }
        }

        /// <summary>
        /// Returns the Server Url
        /// </summary>
        public string Server
        {
            get { return ApiServer; }
        }

        public Errors LastError { get; private set; }
        public string LastErrorMessage { get; private set; }
        #endregion
        #region additional api methods

        /// <summary>
        /// Converts the reply's "versions" and "md5" objects into two NameValueCollections, which
        /// are empty when the fields are missing.
        /// </summary>
        public void Ping(bool get_versions, PingReadyDelegate onready)
        {
            CallApi("auth/ping", MkArgs("get_versions", get_versions), (JsonObject json) =>
            {
                if (onready == null)
                    return;

                JsonObject versions = Generics.Get<JsonObject>(json, "versions", null);
                if (versions == null)
                    versions = new JsonObject();
                NameValueCollection v = new NameValueCollection();
                foreach (string key in versions.Keys)
                    v.Put(key, versions[key].ToString());

                versions = Generics.Get<JsonObject>(json, "md5", null);
                if (versions == null)
                    versions = new JsonObject();
                NameValueCollection m = new NameValueCollection();
                foreach (string key in versions.Keys)
                    m.Put(key, versions[key].ToString());

                onready(v, m);
            }, false);
        }

        public void GetNumberInfo(string potential_number, DataReadyDelegate<PhoneNumber> onready)
        {
            if (onready == null)
                return;

            // Cached for the life of the process: a repeat lookup of the same number and country
            // returns the first successful reply without a request. onready gets null on a request
            // error or when parsing fails.
            CallApi("numbers/info", MkArgs("number", potential_number).Put("country", Settings.AsString("country", "")), (JsonObject json) =>
            {
                PhoneNumber number = null;
                try
                {
                    number = new PhoneNumber(this, json);
                }
                catch { }
                onready(number);
            }, (string call, Errors error, string message) =>
            {
                onready(null);
            }, true);
        }

        public void GetNotifications(int due_in_minutes, DataReadyDelegate<Notifications> onready)
        {
            if (onready == null)
                return;

            CallApi("notes/notifications", MkArgs("due_in_minutes", due_in_minutes), (JsonObject json) =>
            {
                Notifications notes = null;
                try
                {
                    notes = new Data.Notifications(this, json);
                }
                catch { }
                onready(notes);
            }, (string call, Errors error, string message) => { onready(null); }, false);
        }

        public Listing<Note> GetNotesListing(bool only_unseen = true)
        {
            // The listing starts loading before it is returned, so callers should subscribe to its
            // events at once.
            var listing = new Listing<Note>(this, only_unseen ? "notes/unseen" : "notes/items");
            listing.Load(10);
            return listing;
        }

        public void ReportLogs(string issue, string filename)
        {
            // The escaped issue text goes into the query string, and only the part before the
            // first '|' is logged.
            issue = Uri.EscapeUriString(issue);
            UploadFile("auth/reportlogs?issue=" + issue, filename, (JsonObject res) => { RaiseLog("Logs reported for issue " + issue.Split('|').First()); });
        }

        public void RegisterInstance(string identifier)
        {
            // Sent over the websocket as a register_instance event, with no reply handler.
            var req = WsRequest.Make()
                .put("event", "register_instance")
                .put("identifier", identifier);
            req.Send(this, null);
        }

        /// <summary>
        /// Waits up to 15 seconds, polling every 100 ms. It returns null on a timeout or an API
        /// error, and the Call is built with a null API object.
        /// </summary>
        public async Task<Call> GetCallDetails(string uid)
        {

            return await Task.Run(() =>
            {
                Call call = null;
                CallApi("calls/get", MkArgs("uid", uid), (JsonObject res) =>
                {
                    call = new Call(null, res);
                }, false);
                DateTime timeout = DateTime.Now.AddSeconds(15);
                while (call == null && DateTime.Now < timeout)
                    Thread.Sleep(100);

                RaiseLog("Call ready " + call);
                return call;
            });
        }

        /// <summary>
        /// Wraps the provider name in a JSON object stored under "context".
        /// </summary>
        public NameValueCollection CreateOriginateMetadata(string provider)
        {
            var data = new JsonObject();
            data["provider"] = provider;
            return new NameValueCollection().Put("context", data);
        }

        public NameValueCollection CreateOriginateMetadata(JsonObject context)
        {
            return new NameValueCollection().Put("context", context);
        }
        #endregion
        #region thread stuff
        private static Dictionary<string, int> _threadCounter = new Dictionary<string, int>();

        public static Dictionary<string, int> ThreadCounter { get { return _threadCounter; } }

        /// <summary>
        /// Frame 1 is the method that called MakeThread. The resulting name, "Type.Method
        /// (file:line)", becomes the thread name and the counter key. File and line are only filled
        /// in when debug symbols are available.
        /// </summary>
        private static string _increaseThreadCounter(StackTrace st)
        {
            var sf = st.GetFrame(1);
            string trc = sf.GetMethod().ReflectedType + "." + sf.GetMethod().Name + " (" + sf.GetFileName() + ":" + sf.GetFileLineNumber() + ")";

            lock (_threadCounter)
            {
                if (!_threadCounter.ContainsKey(trc))
                    _threadCounter[trc] = 1;
                else
                    _threadCounter[trc]++;
            }
            return trc;
        }
        /// <summary>
        /// Wraps the method so the counter for its call site drops again when the method ends,
        /// normally or by exception. Other exceptions go to Trace, and aborts are swallowed without
        /// logging. The counter rises here even if the thread is never started.
        /// </summary>
        public static Thread MakeThread(ThreadStart method)
        {
            string name = _increaseThreadCounter(new StackTrace());
            var thread = new Thread(() =>
            {
                try
                {
                    method();
                    lock (_threadCounter)
                        _threadCounter[Thread.CurrentThread.Name]--;

                }
                catch (Exception ex)
                {
                    lock (_threadCounter)
                        _threadCounter[name]--;

                    if (!(ex is ThreadAbortException))
                    {
                        Trace.WriteLine(ex, "MakeThread Exception");
                        if (ex.InnerException != null)
                            Trace.WriteLine(ex.InnerException, "MakeThread InnerException");
                    }
                }
            })
            { IsBackground = true, Name = name };
            // Threads run in STA mode, which COM and UI code run inside handlers may need.
            // IsBackground means they do not keep the process alive.
            thread.SetApartmentState(ApartmentState.STA);
            return thread;
        }

        /// <summary>
        /// Same as the overload above, for a method that takes one object argument.
        /// </summary>
        public static Thread MakeThread(ParameterizedThreadStart method)
        {
            string name = _increaseThreadCounter(new StackTrace());

            Thread t = new Thread((object o) =>
            {
                try
                {
                    method(o);
                    lock (_threadCounter)
                        _threadCounter[Thread.CurrentThread.Name]--;

                }
                catch (Exception ex)
                {
                    lock (_threadCounter)
                        _threadCounter[name]--;

                    if (!(ex is ThreadAbortException))
                    {
                        Trace.WriteLine(ex, "MakeThreadP Exception");
                        if (ex.InnerException != null)
                            Trace.WriteLine(ex.InnerException, "MakeThreadP InnerException");
                    }
                }
            })
            { IsBackground = true, Name = name };
            t.SetApartmentState(ApartmentState.STA);
            return t;
        }
        #endregion
        #region RequestQueue and WebResponse

        /// <summary>
        /// Prioritised request queue drained by ten worker threads. Each worker takes the first
        /// item in ApiCallPriority key order, posts its form data to ApiUrl with Basic auth, parses
        /// the JSON reply and calls the item's success callback. Errors go to the item's error
        /// handler or the global ApiError event.
        /// </summary>
        class RequestQueue
        {
            class RqItem
            {
                public string Url { get; set; }
                public NameValueCollection Data { get; set; }
                public ApiCallSuccessDelegate Success { get; set; }
                public ApiErrorDelegate Error { get; set; }
                public bool Caching { get; set; }
                /// <summary>
                /// Empty unless caching is on. Only items with a key have successful replies
                /// stored.
                /// </summary>
                public string CacheKey { get; set; } = "";
            }

            List<Thread> worker = new List<Thread>();
            /// <summary>
            /// SortedDictionary keeps the priorities in ascending key order, so workers always
            /// empty lower-valued priorities first.
            /// </summary>
            SortedDictionary<ApiCallPriority, Queue<RqItem>> queues = new SortedDictionary<ApiCallPriority, Queue<RqItem>>();
            /// <summary>
            /// Reply cache shared by all queues and kept for the life of the process. Entries are
            /// never removed.
            /// </summary>
            static Dictionary<string, JsonObject> cache = new Dictionary<string, JsonObject>();
            static RequestQueue Instance;

            private RequestQueue()
            {
                for (int i = 0; i < 10; i++)
                {
                    var thread = DravaViaAddon.MakeThread(Work);
                    thread.Start();
                    worker.Add(thread);
                }
            }

            /// <summary>
            /// Replaces the previous queue's workers with new ones. Items still waiting in the old
            /// queue are not moved over.
            /// </summary>
            public static RequestQueue Init()
            {
                if (Instance != null)
                {
                    Instance.Stop();
                }
                Instance = new RequestQueue();
                return Instance;
            }

            /// <summary>
            /// Aborts every worker; each worker catches the abort and its loop ends.
            /// </summary>
            public void Stop()
            {
                foreach (var t in worker)
                    t.Abort();
            }

            public void Add(ApiCallPriority prio, string relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate error, bool caching = false)
            {
                lock (queues)
                {
                    if (!queues.ContainsKey(prio))
                        queues[prio] = new Queue<RqItem>();
                    queues[prio].Enqueue(new RqItem() { Url = relative_url, Data = data, Success = success, Error = error, Caching = caching });
                }
            }
            public void Add(string relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate error, bool caching = false)
            {
                Add(ApiCallPriority.Normal, relative_url, data, success, error, caching);
            }

            /// <summary>
            /// Each pass takes one item under the queue lock and handles it outside the lock. When
            /// all queues are empty it sleeps 50 ms, so new items start within about that time.
            /// </summary>
            private void Work()
            {
                try
                {
                    while (true)
                    {
                        RqItem item = null;
                        lock (queues)
                        {
                            foreach (var prio in queues.Keys)
                                if (queues[prio].Count > 0)
                                {
                                    item = queues[prio].Dequeue();
                                    break;
                                }
                        }
                        if (item != null)
                        {
                            if (item.Caching)
                            {
                                // The key is the URL followed by every key and value with no
                                // separator. For example, numbers/info with number=123 and
                                // country=de gives "numbers/infonumber123countryde".
                                item.CacheKey = item.Url;
                                foreach (string key in item.Data.Keys)
                                    item.CacheKey += key + item.Data[key];
                                JsonObject cached;
                                lock (cache)
                                    cache.TryGetValue(item.CacheKey, out cached);
                                if (cached != null)
                                {
                                    // A cache hit calls Success synchronously with the stored
                                    // object and sends no request.
                                    item.Success(cached);
                                    continue;
                                }
                            }

                            WebClient wc = new WebClient { Proxy = new PMProxy() };
                            // Credentials are read from the current Instance when the item runs,
                            // not when it was queued, so requests queued before a reconnect use
                            // the new session key.
                            wc.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(DravaViaAPI.Instance.ClientKey + ":" + DravaViaAPI.Instance.SessionKey));
                            if (DravaViaAPI.Instance.Settings.AsBool("log_api_calls", false))
                                DravaViaAPI.Instance.RaiseLog("URL: " + item.Url + ", Data: " + string.Join(", ", item.Data.AllKeys.Select(key => key + "=" + item.Data[key])));
                            string result = "";
                            try
                            {
                                byte[] resp = wc.UploadValues(new Uri(DravaViaAPI.ApiUrl + item.Url), "POST", item.Data);
                                Regex regexes = new Regex(@"^[^{\[]*");

                                result = Encoding.UTF8.GetString(resp);
                                // Drops any text before the first '{' or '[' in the reply.
                                result = regexes.Replace(result, "");
                                JsonObject js = SimpleJson.DeserializeObject(result) as JsonObject;
                                if (DravaViaAPI.Instance.Settings.AsBool("log_api_calls", false))
                                    DravaViaAPI.Instance.RaiseLog("Response to " + item.Url + ": " + js);

                                if (js != null)
                                {
                                    // Error replies are passed to the connection logic and never
                                    // cached, but Success still receives them and has to check the
                                    // state itself.
                                    if (Generics.Get<string>(js, "state", "ok") == "err")
                                        DravaViaAPI.Instance.HandleApiErrorResponse(item.Url, js);
                                    else if (item.CacheKey != "")
                                        lock (cache)
                                            cache[item.CacheKey] = js;
                                }

                                // Success also runs for null, when the reply was a JSON array or a
                                // plain value. Any exception thrown inside Success is caught below
                                // and reported as an API error for this URL.
                                item.Success(js);
                            }
                            catch (SerializationException se)
                            {
                                // Parse failures log the raw body before the error goes to the
                                // item's handler, or to the global event.
                                DravaViaAPI.Instance.RaiseLog("Invalid JSON: "+result);
                                DravaViaAPI.Instance.RaiseApiError(item.Url, se, item.Error);
                            }
                            catch (Exception ex)
                            {
                                DravaViaAPI.Instance.RaiseApiError(item.Url, ex, item.Error);
                            }
                        }
                        else
                            Thread.Sleep(50);
                    }
                }
                catch (ThreadAbortException) { }
            }
        }
        #endregion
    }
}
