/*
 * Wraps a remote JSON API and its websocket push channel for a desktop telephony client, and also
 * holds static helpers for localized strings, machine identity and worker threads. Most calls go
 * through CallApi, which picks a priority from the URL and enqueues the request in RequestQueue.
 * Its ten worker threads POST form data with a Basic header built from the client key and session
 * key, strip any text before the JSON, send "err" replies through HandleApiErrorResponse, and then
 * run the caller's success delegate. Connecting goes through Register, then auth/startSession,
 * then a websocket. Websocket_OnOpen marks the client Connected, and Websocket_OnMessage turns
 * pushed messages into events, each run on its own thread. The constructor has to run first,
 * because the workers, MakeUrl and SetConnectionState read the static Instance.
 */
using DravaVia.API.Data;
using DravaVia.API.Internal.WebSocket;
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.Serialization;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;

namespace DravaVia.API
{
    /// <summary>
    /// Only the most recently built object is reachable through Instance. The constructor also
    /// calls RequestQueue.Init, which stops the worker threads of any queue created before, so
    /// building a second client stops the first one's request processing.
    /// </summary>
    public class DravaViaAPI: IDisposable
    {
		internal static String PACKET_SEP = ":";
		/// <summary>
		/// ApiServer is only returned by the Server property. ApiUrl is the prefix for every
		/// relative API path, and prepareUrl and DownloadFile compare URLs against it with
		/// StartsWith. GetNotificationUrl and MakeUrl expect it to contain "/api/".
		/// </summary>
		public static String ApiServer = "www.api-server.example";
		public static String ApiUrl = "https://www.api-server.example/api/";
        private RequestQueue requester;
		/// <summary>
		/// Starts as "register", which sends account_uid to auth/register. Register(username,
		/// password) switches it to "login", and no shown code switches it back.
		/// </summary>
		private string registration_mode = "register";

        private string username = "", password="";
        private string account_uid = "";
		private string device_uid = "";
		private string client_key = "";
		private string client_name = "";
		private string api_key = "";
		private string session_key = "";
		/// <summary>
		/// Set once by Dispose. After that, RaiseSignal returns at once and Dispose does nothing
		/// more.
		/// </summary>
		private bool _disposing = false;
		private bool allow_beta = false;
		/// <summary>
		/// Becomes true when the server answers ORPHANCLIENT or UNKNOWNACCOUNT. While true, Connect
		/// and the private Register only log and return. Only Register(username, password) clears
		/// it.
		/// </summary>
		private bool _reachedFatalErrorState = false;
		/// <summary>
		/// Replaced by the integer in "call_ping_time" on each successful auth/startSession.
		/// </summary>
		private int callPingTime = 30;
		private string user_uid = "", user_name="", user_email="";
        /// <summary>
        /// Maps a signal name to one-shot actions, keyed by "target type full name/method name".
        /// RaiseSignal removes the whole entry for a name before it runs the actions, so each
        /// action runs at most once.
        /// </summary>
        private Dictionary<String, Dictionary<String, SignalDelegate>> signalActions = new Dictionary<string, Dictionary<string, SignalDelegate>>();
        /// <summary>
        /// Cleared and refilled from the "commands" object of each successful auth/startSession
        /// reply.
        /// </summary>
        public NameValueCollection SessionCommands = new NameValueCollection();

        public DravaViaSettings Settings;
        public Listing<Source> Sources;
        public Listing<Call> Calls;
        public Listing<Contact> Contacts;
        public Listing<Data.Addon> Addons;

        private static DravaViaAPI _instance;
        public Func<string, string> GetProxy;
        /// <summary>
        /// When set, this hook replaces the built-in lookup of machine id, machine name, user, app
        /// version and temp folder.
        /// </summary>
        public static Func<DeviceInfoIdentifier, string> GetDeviceInfo;
        /// <summary>
        /// Optional factory for websocket clients. When it is null, a WebSocketClient is created
        /// directly.
        /// </summary>
        public static Func<string, IWebSocketClient> GetWebSocketClient;

        internal IWebSocketClient websocket;
        /// <summary>
        /// Pending websocket requests keyed by id. Websocket_OnMessage resolves the matching entry
        /// when a "response" message arrives with that id, then removes it.
        /// </summary>
        internal Dictionary<int, WsRequest> _requests = new Dictionary<int, WsRequest>();
		/// <summary>
		/// Static, so every client object and the static LoadStrings share one connection pool.
		/// Requests go through PMProxy, and server certificates are checked by
		/// ValidateServerCertificate.
		/// </summary>
		private static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { Proxy = new PMProxy(), ServerCertificateCustomValidationCallback = ValidateServerCertificate });
        /// <summary>
        /// Host names whose certificates are accepted even when TLS validation reports errors. The
        /// list is locked because request threads read it while AddHostToSSLWhitelist may write to
        /// it.
        /// </summary>
        private static readonly List<String> ssl_whitelist = new List<string>();
        private static Dictionary<String, JsonObject> _callCache = new Dictionary<string, JsonObject>();

        #region Constructor
        /// <summary>
        /// The keys given here are only stored. No request is sent until Connect, ConnectApp or
        /// another API call runs.
        /// </summary>
        public DravaViaAPI(String api_key, String account_uid, String client_key, String client_name)
		{
            _instance = this;
            // Init stops the previous queue's workers, waiting up to two seconds for each, before
            // it starts ten new ones.
            requester = RequestQueue.Init();

			this.api_key = api_key;
			this.account_uid = account_uid;
			this.client_key = client_key;
			this.client_name = client_name;

			this.Settings = new DravaViaSettings("settings", "", "uid");
			Sources = new Listing<Source>(this, "sources/items?disabled=1");
			Calls = new Listing<Call>(this, "calls/items");
			Contacts = new Listing<Contact>(this, "contacts/items");
			Addons = new Listing<Data.Addon>(this, "addons/items");
			// The handler unsubscribes itself, so EnsureEssentialValues runs only for the first
			// load.
			Settings.Loaded += Settings_Loaded;

			// Each time a page of sources arrives, their settings are initialised against this
			// client. ReportSource does the same for a newly added source.
			Sources.ListingReady += (List<Source> sources, PagingInfo pi) =>
			{
				foreach (Source s in sources) 
					s.Settings.Init(this, false);
			};

            try
            {
                // ReloadStrings writes this file with every registered string, so strings
                // registered in an earlier run are known again before anything is registered.
                // AppVersion is part of the name, so a file written by another app version is not
                // picked up.
                var bufferfile = Path.Combine(Path.GetTempPath(), "DravaVia_strings_"+AppVersion+".pmks");
                if (File.Exists(bufferfile))
                {
                    var data = SimpleJson.DeserializeObject<JsonObject>(File.ReadAllText(bufferfile));
                    foreach (var n in data.Keys)
                    {
                        // Entries from the file are put into _knownStrings next to the built-in
                        // defaults.
                        Generics.Put(_knownStrings, n, data[n].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                RaiseLog(ex);
            }
		}

        /// <summary>
        /// Null until the first client is constructed. Static helpers such as MakeUrl and the queue
        /// workers read it without checking.
        /// </summary>
        public static DravaViaAPI Instance { get { return _instance; } }

        /// <summary>
        /// A certificate without policy errors is accepted. One with errors is accepted only when
        /// its request host was added with AddHostToSSLWhitelist. For example, a self-signed host
        /// added that way passes, and any other host with an error is logged and refused.
        /// </summary>
        private static bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                string hostname = request.RequestUri.Host;
                lock (ssl_whitelist) 
                { 
                    if (ssl_whitelist.Contains(hostname)) 
                        return true;
                }

                _instance?.RaiseLog($"SSL error {sslPolicyErrors}(Host:{hostname})");

                return false;
            }
            return true;
        }

        /// <summary>
        /// A host name that is already listed is not added again. It is compared exactly, so it
        /// must match request.RequestUri.Host as written.
        /// </summary>
        public static void AddHostToSSLWhitelist(String hostname)
        {
            lock (ssl_whitelist)
            { 
                if (!ssl_whitelist.Contains(hostname)) 
                    ssl_whitelist.Add(hostname);
            }
        }

        private void Settings_Loaded()
		{
			Settings.Loaded -= Settings_Loaded;
			Settings.EnsureEssentialValues();
		}
		#endregion

		#region Error handling & Logging
		public event LogDelegate? Log;

        public Errors LastError { get; private set; }
        public string? LastErrorMessage { get; private set; }

        /// <summary>
        /// The queue workers call this for every reply whose state is "err", before the success
        /// delegate runs. It handles three cases: fatal account errors, server-side disconnects,
        /// and FORBIDDEN on a fixed set of endpoints. Any other error is left to the caller's
        /// delegate.
        /// </summary>
        internal void HandleApiErrorResponse(String relative_url, JsonObject jsobj)
        {
            Errors error = ParseCode(jsobj);
            // After this branch the client stays down: the fatal flag makes every later Connect or
            // Register return early.
            if (error == Errors.ORPHANCLIENT || error == Errors.UNKNOWNACCOUNT)
            {
                _reachedFatalErrorState = true;
                RaiseLog("ORPHANCLIENT");
                if (AccountDeleted != null)
                    AccountDeleted();
                Disconnect();
                return;
            }

            // auth/startSession is left out because Connect's own callback handles its failures. A
            // reply with a "disconnected" key reconnects at once. UNKNOWNCLIENT waits a minute
            // first. Connect may still add its own ten-second delay if it was called less than ten
            // seconds ago.
            if (relative_url != "auth/startSession" && (jsobj.Keys.Contains("disconnected") || error == Errors.UNKNOWNCLIENT))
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
                // A one-shot timer: it fires once after 60000 ms, and Timeout.Infinite turns off
                // repeating.
                _connector = new Timer(s => Connect(), null, 60000, Timeout.Infinite);
                return;
            }

            // FORBIDDEN only disconnects for the endpoints listed below, and no reconnect is
            // scheduled. FORBIDDEN on any other URL changes no state here.
            if (error == Errors.FORBIDDEN)
            {
                switch (relative_url)
                {
                    case "notes/notifications":
                    case "settings/set":
                    case "addons/items":
                    case "calls/report":
                    case "calls/import":
                    case "sources/items":
                    case "addons/get":
                        Disconnect();
                        break;
                }
            }
        }

        internal void RaiseApiError(String call, Errors error, String message = "")
        {
            RaiseApiError(call, error, message, null);
        }

        /// <summary>
        /// LastError and LastErrorMessage are updated on every call. After that, only one receiver
        /// gets the error: the per-call handler if one was given, otherwise the ApiError event.
        /// </summary>
        internal void RaiseApiError(String call, Errors error, String message, ApiErrorDelegate? handler)
        {
            this.LastError = error;
            this.LastErrorMessage = message;
            RaiseLog("API Error=" + error.ToString() + ", Call=" + call + ", Message=" + message);
            if (handler != null)
                handler(call, error, message);
            else if (ApiError != null)
                ApiError(call, error, message);
        }

        internal void RaiseApiError(String call, Exception ex, ApiErrorDelegate? handler)
        {
            // The message carries the exception's stack, plus the message and stack of one level
            // of inner exception.
            string info = ex.Message + Environment.NewLine + ex.StackTrace;
            if (ex.InnerException != null)
                info += Environment.NewLine + "InnerException: "+ ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace;
            RaiseApiError(call, Errors.Exception, info, handler);
        }
        /// <summary>
        /// Handlers run on the calling thread, which is often a request worker or websocket thread.
        /// </summary>
        internal void RaiseLog(string message)
		{
			if (Log != null)
				Log(message);
		}

        internal void RaiseLog(Exception ex)
        {
            RaiseLog("Exception: " + ex.Message + Environment.NewLine + "Stack: " + Environment.NewLine + ex.StackTrace);
        }

        #endregion

        #region Events
        /// <summary>
        /// Actions whose targets have the same type and method name count as one: a later
        /// registration replaces the earlier one instead of being added.
        /// </summary>
        private void AddSignalAction(string signalname, SignalDelegate action)
        {
            lock (signalActions)
            {
                if (!signalActions.ContainsKey(signalname))
                    signalActions.Add(signalname, new Dictionary<string, SignalDelegate>());

                var hash = action.Target.GetType().FullName + "/" + action.Method.Name;
                if (signalActions[signalname].ContainsKey(hash))
                    signalActions[signalname][hash] = action;
                else
                    signalActions[signalname].Add(hash, action);
                }
            }
            
        /// <summary>
        /// The name is first looked up as a private instance field. An event declared in this class
        /// has a backing field with the event's name, so "Connected" reaches the Connected
        /// subscribers, which are invoked by reflection without arguments. Then the one-shot
        /// actions queued under the same name are taken out and run. For example, WhenConnected(a)
        /// while offline stores a, and the next "Connected" signal runs a once and drops it.
        /// </summary>
        public void RaiseSignal(String signalname)
        {
            if (_disposing) return;

            var myFieldInfo = GetType().GetField(signalname, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (myFieldInfo != null)
            {
                var signalHandlers = myFieldInfo.GetValue(this) as MulticastDelegate;
                if (signalHandlers != null)
                    foreach (var handler in signalHandlers.GetInvocationList())
                        handler.Method.Invoke(handler.Target, new object[0]);
            }
            Dictionary<string, SignalDelegate>? actions;
            // The actions are removed inside the lock and run outside it, so an action that
            // registers a new action does not block. The new action waits for the next signal.
            lock (signalActions)
                if (signalActions.TryGetValue(signalname, out actions))
                    signalActions.Remove(signalname);
            if (actions != null)
            {
                foreach (var action in actions.Values)
                    action();
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Returns the 32-character lowercase hex digest of the UTF-8 bytes. DownloadFile uses it
        /// to name cache files after their URL.
        /// </summary>
        public static String MD5(String data)
		{
			using (MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < hashBytes.Length; i++)
					sb.Append(hashBytes[i].ToString("x2"));
				return sb.ToString();
			}
		}

		/// <summary>
		/// An absolute URL that does not start with ApiUrl is returned unchanged. Other URLs get
		/// the session key appended when one exists: "notify/?uid=5" with session "s1" becomes
		/// "notify/?uid=5&amp;session_key=s1", and "notify" becomes "notify?session_key=s1".
		/// </summary>
		private String prepareUrl(String url)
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
		/// The session key is written into the dictionary the caller passed in. Values are escaped,
		/// keys are not. The path is "/api/" plus path with "//" collapsed, so "/calls/x" gives
		/// "/api/calls/x". Scheme and host come from ApiUrl.
		/// </summary>
		public static string MakeUrl(String path, Dictionary<String, String> args)
		{
			if (Instance.session_key != "")
				args["session_key"] = Instance.session_key;
			List<String> lst = new List<string>();
			foreach (var kp in args)
				lst.Add(kp.Key + "=" + Uri.EscapeDataString(kp.Value));

            var builder = new UriBuilder(ApiUrl)
            {
                Path = ("/api/" + path).Replace("//", "/"),
                Query = String.Join("&", lst),
            };
            return builder.ToString();
        }
		/// <summary>
		/// The "code" value is matched to an Errors name, ignoring case. A missing key or an
		/// unknown name throws inside the try and gives Errors.Unknown. A numeric string parses to
		/// the member with that value.
		/// </summary>
		private Errors ParseCode(JsonObject json)
		{
			try
			{
				return (Errors)Enum.Parse(typeof(Errors), json["code"].ToString(), true);
            }
			catch { }
            return Errors.Unknown;
        }
        #endregion

        #region API Calls
        public void CallApi(String relative_url, NameValueCollection data, bool caching = false)
        {
            CallApi(relative_url, data, (JsonObject res) => { }, null, caching);
        }
        public void CallApi(String relative_url, NameValueCollection data, ApiCallSuccessDelegate success, bool caching = false)
        {
            CallApi(relative_url, data, success, null, caching);
        }
        /// <summary>
        /// Enqueues the call, then polls every 10 ms for up to 60 seconds. The task returns null
        /// after an error, after a timeout, or when the success delegate received null.
        /// </summary>
        public Task<JsonObject?> CallApiAsync(String relative_url, NameValueCollection data, bool caching = false)
        {
            JsonObject? result = null;
            bool err = false;
            ApiCallSuccessDelegate success = (JsonObject res) =>
            {
                result = res;
            };
            ApiErrorDelegate error = (String call, Errors code, String message) =>
            {
                err = true;
            };

            CallApi(relative_url, data, success, error, caching);

            return Task.Run(() =>
            {
                var timeout = DateTime.Now.AddSeconds(60);
                while (result == null && ! err && timeout > DateTime.Now)
                    Thread.Sleep(10);
                return result;
            });

        }

		/// <summary>
		/// The URL is lower-cased before the switch, so the endpoint names below match regardless
		/// of case. Every unlisted endpoint gets Normal priority.
		/// </summary>
		internal void CallApi(String relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate? error, bool caching = false)
		{
			ApiCallPriority prio;
			switch (relative_url.ToLower())
			{
				case "sources/startcall":
				case "calls/report":
				case "calls/accept":
				case "calls/decline":
				case "calls/forward":
					prio = ApiCallPriority.High;
					break;

				case "calls/setmetadata":
				case "contacts/assignnumber":
				case "numbers/setlookupdata":
				case "contacts/addmetadata":
					prio = ApiCallPriority.Low;
					break;

				case "calls/import":
				case "contacts/import":
					prio = ApiCallPriority.Idle;
					break;

				default:
					prio = ApiCallPriority.Normal;
					break;
			}

            // Workers take the first non-empty queue in the sort order of ApiCallPriority values,
            // and within one priority they go first in, first out.
            requester.Add(prio, relative_url, data, success, error, caching);
		}

        /// <summary>
        /// Disposing stops further callbacks. Only the parameter is set to null, so the caller's
        /// field still refers to the disposed timer until it is given a new one.
        /// </summary>
        public static void StopTimer(Timer? timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Builds the header value from "client_key:session_key" encoded as ASCII and then Base64.
        /// The queue workers build the same header inline.
        /// </summary>
        private void AddAuthorization(HttpRequestMessage request)
        {
            string auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientKey + ":" + SessionKey));
            request.Headers.TryAddWithoutValidation("Authorization", "Basic " + auth);
        }

        /// <summary>
        /// Each value of a key becomes its own pair, so a key with values x and y is sent as two
        /// fields named after that key. A key with no values, or a null value, is sent as an empty
        /// field.
        /// </summary>
        private static FormUrlEncodedContent CreateFormContent(NameValueCollection data)
        {
            return new FormUrlEncodedContent(data.AllKeys.SelectMany(key =>
                (data.GetValues(key) ?? new string[] { "" }).Select(value => new KeyValuePair<string, string>(key, value ?? ""))));
        }

        #endregion

        #region File handling

        /// <summary>
        /// The folder is chosen in this order: the GetDeviceInfo hook, then the system temp folder
        /// while no account is bound, then a subfolder of the system temp folder named after
        /// AccountUid. The chosen folder is created if it is missing, except in the unbound case.
        /// </summary>
        public String TempPath
        {
            get
            {
                String result = "";
                if (GetDeviceInfo != null)
                {
                    result = GetDeviceInfo(DeviceInfoIdentifier.TempFolder);
                }
                if (result == "" && !IsAccountBound)
                    return Path.GetTempPath(); // default
                if (result == "")
                    result = Path.Combine(Path.GetTempPath(), AccountUid);
                if (!Directory.Exists(result))
                    Directory.CreateDirectory(result);
                return result;
            }
        }

        /// <summary>
        /// An empty file name is replaced by the MD5 of the URL, and caching is always on, so
        /// downloading the same URL again returns the file already saved.
        /// </summary>
        public void DownloadFile(String url, String filename, FileReadyDelegate ready)
        {
            filename = filename == "" ? MD5(url ?? "") : filename;
            DownloadFile((url ?? ""), filename, ready, true);
        }

        /// <summary>
        /// With caching on, an existing file is handed to ready at once on the caller's thread.
        /// Otherwise the old file is deleted and the download runs on the thread pool. ready is
        /// then called from that pool thread, and it is not called at all when the request throws.
        /// </summary>
        internal void DownloadFile(String relative_url, String filename, FileReadyDelegate ready, bool caching = false)
        {
            var filepath = Path.Combine(TempPath, filename);
            if (caching && File.Exists(filepath))
            {
                ready(filepath);
                return;
            }

            try
            {
                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
            catch (Exception ex)
            {
                RaiseLog(ex);
            }

            // Anything that does not start with "http" is treated as a path under ApiUrl.
            if (!relative_url.StartsWith("http"))
                relative_url = ApiUrl + relative_url;

            Task.Run(async () => {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, relative_url))
                    {
                        // The keys go only to the API, never to another host.
                        if (relative_url.StartsWith(ApiUrl))
                            AddAuthorization(request);
                        using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            File.WriteAllBytes(filepath, content);
                        }
                    }

                    // what about errors returned as json?
                    object parsed;
                    // A reply under 1024 bytes that parses as a JSON object with a "state" other
                    // than "ok" is treated as an API error and deleted. ready still receives the
                    // path, which then no longer exists. Small JSON without a "state" key counts
                    // as "ok" and is kept.
                    if (File.Exists(filepath) && new FileInfo(filepath).Length < 1024 && SimpleJson.TryDeserializeObject(File.ReadAllText(filepath, Encoding.UTF8), out parsed) && parsed is JsonObject && Generics.Get<string>((JsonObject)parsed , "state", "ok") != "ok")
                        File.Delete(filepath);

                    if (ready != null) 
                        ready(filepath);
                }
                catch (Exception ex)
                {
                    RaiseLog(ex);
                }
            });
        }

        /// <summary>
        /// The file is posted as a multipart part named "file" with type application/octet-stream.
        /// ready is always invoked, with null when the request, the upload or the parsing fails, or
        /// when the reply is not a JSON object.
        /// </summary>
        public void UploadFile(String relative_url, String filename, ApiCallSuccessDelegate ready)
        {
            Task.Run(async () =>
            {
                JsonObject result = null;
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + relative_url))
                    using (var content = new MultipartFormDataContent())
                    using (FileStream file = File.OpenRead(filename))
                    {
                        AddAuthorization(request);
                        var streamContent = new StreamContent(file);
                        streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(streamContent, "file", Path.GetFileName(filename));
                        request.Content = content;
                        using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Drops any text before the first "{" or "[" so that the deserializer
                            // starts at the JSON body.
                            var regex = new Regex("^[^{\\[]*");
                            result = SimpleJson.DeserializeObject(regex.Replace(raw, "")) as JsonObject;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RaiseLog(ex);
                }

                ready?.Invoke(result);
            });
        }

		#endregion

		#region Connect
		public event RegisteredDelegate? Registered;
		public event KeyChangedDelegate? KeyChanged;
		public event ConnectionStateDelegate? ConnectionStateChanged;
		public event SignalDelegate? Connected;
        public event SignalDelegate? DisConnected;
        public event SignalDelegate? ConnectFailed;
		public event SignalDelegate? AccountDeleted;
		public event SignalDelegate? RestartProposed;
		public event CallUpdatedDelegate? CallUpdated;
		public event CallActionDelegate? CallAction;
        public event ApiErrorDelegate? ApiError;
		public event AddonActionDelegate? AddonAction;
		public event AddonSettingChangedDelegate? AddonSettingsChanged;
		public event ClientActionDelegate ClientAction;
        public event InstanceActionDelegate? InstanceAction;

        public string ClientKey { get { return client_key; } }
        public string SessionKey { get { return session_key; } }
		public string AccountUid { get { return account_uid; } }
        public string DeviceUid { get { return device_uid; } }
        public string ApiKey { get { return api_key; } }
        /// <summary>
        /// True as soon as an account uid is set, which happens in the constructor, in ConnectApp
        /// or through a register/login reply.
        /// </summary>
        public bool IsAccountBound { get { return !String.IsNullOrEmpty(account_uid); } }
		public bool IsConnected { get { return _connectionState == ConnectionState.Connected; } }
		public bool IsDelayed { get { return _connectionState == ConnectionState.Delayed; } }
		public ConnectionState ConnectionState => _connectionState;
		public bool ReachedFatalErrorState { get { return _reachedFatalErrorState; } }
		public string UserUid { get { return user_uid; } }
		public string UserName { get { return user_name; } }
		public string UserEmail { get { return user_email; } }
		public string Server { get { return ApiServer; } }
		
        public int CallPingTime { get { return callPingTime; } }

        /// <summary>
        /// Pairs this machine through a browser: auth/connect must return socket_url and auth_url.
        /// A websocket to socket_url waits for the result while auth_url opens in the default
        /// handler. The first message ends the wait with success, and a close or an error ends it
        /// with failure. The 60-second wait starts when the request is queued, so it also covers
        /// the auth/connect round trip.
        /// </summary>
        public async Task<JsonObject?> ConnectApp(String client_uid = "")
        {
            return await Task.Run(() =>
            {
                JsonObject? auth_result = null;
                JsonObject? err_result = null;
                var args = MkArgs("api_key", api_key)
                            .Put("machine_id", MachineIdentifier)
                            .Put("machine_name", MachineName)
                            .Put("user", UserIdentifier)
                            .Put("version", AppVersion)
                            .Put("client_key", client_uid);

                IWebSocketClient? ws = null;
                CallApi("auth/connect", args, (res) =>
                {
                    var socket_url = Generics.Get<String>(res, "socket_url", "");
                    var auth_url = Generics.Get<String>(res, "auth_url", "");
                    if (socket_url == "" || auth_url == "")
                    {
                        err_result = SimpleJson.DeserializeObject<JsonObject>("{\"error\":\"invalid init data\"}");
                        return;
                    }

                    // The first message received is taken as the whole authentication result. The
                    // close and error handlers below fill err_result instead.
                    ws = GetWebSocketClient == null ? new WebSocketClient(socket_url) : GetWebSocketClient(socket_url);
                    ws.OnMessage = e => auth_result = SimpleJson.DeserializeObject(e.Data) as JsonObject;
                    ws.OnClose = e =>
                    {
                        err_result = new JsonObject();
                        err_result["error"] = ("Socket closed " + e.Code.ToString() + " " + e.Reason).Trim();
                        // Close code 1000 is shown as the localized ERR_AUTH_CONNECT_DENIED text
                        // instead of the raw close reason.
                        if (e.Code == 1000)
                            err_result["error"] = DravaViaAPI.GetString("ERR_AUTH_CONNECT_DENIED");
                    };
                    ws.OnError = e =>
                    {
                        err_result = new JsonObject();
                        err_result["error"] = ("Socket Error " + e.Message).Trim();
                    };

                    // The same proxy decision as for HTTP: PMProxy is used unless ApiUrl is on its
                    // bypass list, and the trailing slash is removed from the proxy URI.
                    var proxy = new PMProxy();
                    if (!proxy.IsBypassed(new Uri(ApiUrl)))
                    {
                        var px = proxy.GetProxy(new Uri(ApiUrl));
                        if (px != null)
                        {
                            RaiseLog($"WSS using proxy: {px.AbsoluteUri.TrimEnd('/')}");
                            ws.SetProxy(px.AbsoluteUri.TrimEnd('/'));
                        }
                    }

                    ws.Connect();

                    // UseShellExecute makes the OS open the URL with its default handler, usually
                    // a browser.
                    Process.Start(new ProcessStartInfo { FileName = auth_url, UseShellExecute = true });
                }, false);

                // timeout after 60 seconds to prevent orphan threads
                DateTime timeout = DateTime.Now.AddSeconds(60);
                while (auth_result == null && err_result == null && DateTime.Now < timeout)
                    Thread.Sleep(100);

                try
                {
                    // Closes with 4000, the code this class uses for closes it starts itself.
                    // Exceptions from closing are ignored.
                    ws.Close(4000);
                }
                catch { }

                if (auth_result == null)
                    return err_result ?? SimpleJson.DeserializeObject<JsonObject>("{\"error\":\"timeout\"}");

                // The "client_uid" from the result becomes the client key that Connect sends to
                // auth/startSession.
                client_key = Generics.Get<String>(auth_result, "client_uid", "");
                account_uid = Generics.Get<String>(auth_result, "account_uid", "");
                this.Connect();
                return auth_result;
            }
            );
        }

		/// <summary>
		/// Only sent while connected. After any reply the client disconnects and forgets its client
		/// key, account uid and session key, so a later Connect first registers again.
		/// </summary>
		public void RemoveApp()
		{
			if (!IsConnected) return;
			CallApi("auth/uninstall", MkArgs(), (res) =>
			{
				this.Disconnect();
				client_key = "";
				account_uid = "";
				session_key = "";
			}, false);
		}

		/// <summary>
		/// Clears the fatal flag, so this is the only shown path out of the fatal error state.
		/// Login mode stays on for the rest of this object's life.
		/// </summary>
		public void Register(string username, string password)
		{
			this._reachedFatalErrorState = false;
			this.registration_mode = "login";
			this.username = username;
			this.password = password;
			Register();
		}

		/// <summary>
		/// Reports Connecting and sends either the stored account uid (register) or the credentials
		/// (login). A missing "key" in an ok reply throws inside the success delegate. The queue
		/// worker catches that exception and passes it to the error delegate below, which sets the
		/// Error state.
		/// </summary>
		private void Register()
		{
			if (this._reachedFatalErrorState)
			{
				this.RaiseLog($"Reached fatal connetion state. At least application restart needed to resolve this, but most likely there are issues with the account bound.");
				return;
			}
			SetConnectionState(ConnectionState.Connecting);
			String url = "";
			var args = MkArgs("api_key", api_key)
				.Put("machine_id", MachineIdentifier)
				.Put("machine_name", MachineName)
				.Put("user", UserIdentifier);
			if (registration_mode == "register")
			{
				url = "auth/register";
				args.Put("account_uid", account_uid);
			}
			else
			{
				url = "auth/login";
				args
					.Put("username", username)
					.Put("password", password);
			}
			CallApi(url, args, (res) =>
			{
				// A reply without "state" is handled as "error".
				String state = (res.Keys.Contains("state")?res["state"].ToString():"error");
				if (state == "ok")
				{
					if (res.Keys.Contains("account_uid"))
						account_uid = res["account_uid"].ToString();
                    if (res.Keys.Contains("device_uid"))
                        device_uid = res["device_uid"].ToString();
                    client_key = res["key"].ToString();
                    if (Registered != null)
                        Registered(account_uid, client_key);
                    // Connect runs again with the new client key and continues with
                    // auth/startSession.
                    Connect();
				}
				else
				{
					RaiseApiError(url.Split('?')[0], ParseCode(res), (res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString()));
					SetConnectionError();
				}
			}, (call, error, message) =>
			{
				RaiseLog(error.ToString() + ": " + message);
				SetConnectionError();
			}, false);
		}


		/// <summary>
		/// Changed only through SetConnectionState, which compares and assigns it under a lock.
		/// </summary>
		private ConnectionState _connectionState = ConnectionState.NotConnected;

        /// <summary>
        /// Starting at DateTime.MinValue means the first Connect is never held back by the
        /// ten-second rule.
        /// </summary>
        private DateTime _lastConnectCall = DateTime.MinValue;

		/// <summary>
		/// The checks run in this order: fatal flag, network available, ten seconds since the last
		/// attempt, client key present, already connected. Only after all of them does it start a
		/// session: auth/startSession, then a websocket whose opening sets the Connected state.
		/// </summary>
		public void Connect()
		{
			if (this._reachedFatalErrorState)
			{
				this.RaiseLog($"Reached fatal connetion state. At least application restart needed to resolve this, but most likely there are issues with the account bound.");
				return;
			}

			if (!IsServerReachable)
			{
				StopTimer(_connector);
				RaiseLog("Server unreachable, trying again in a minute");
				_connector = new Timer(s => Connect(), null, 60000, Timeout.Infinite);
				SetConnectionError();
				return;
			}

			// A call less than ten seconds after the last attempt schedules a retry ten seconds
			// from now. For example, attempts at t=0 and t=4 lead to a new try at t=14.
			if (DateTime.Now.Subtract(_lastConnectCall).TotalSeconds < 10)
			{
				StopTimer(_connector);
				RaiseLog("Delaying connect...");
				_connector = new Timer(s => Connect(), null, 10000, Timeout.Infinite);
				return;
			}

			// Register calls Connect again after a successful reply, and the session starts then.
			if (String.IsNullOrEmpty(client_key))
			{
				// client needs to register first
				Register();
				return;
			}

			if (IsConnected) return;
			SetConnectionState(ConnectionState.Connecting);

			var url = "auth/startSession";
			var args = MkArgs("client_key", client_key)
				.Put("machine_id", MachineIdentifier)
				.Put("machine_name", MachineName)
				.Put("user", UserIdentifier)
				.Put("version", AppVersion);

            // A five-minute watchdog starts Connect again when no reply of either kind arrives.
            // Both callbacks below stop it.
            StopTimer(_connector);
            _connector = new Timer(s =>
            {
                RaiseLog("Server unreachable, trying again...");
                Connect();
            }, null, 300000, Timeout.Infinite);
            _lastConnectCall = DateTime.Now;

            this.CallApi(url, args, (res) =>
			{
                StopTimer(_connector);
				var state = (res.Keys.Contains("state") ? res["state"].ToString() : "error");
				if (state == "ok")
				{
					try
					{
                        // The old socket's handlers are cleared before it closes, so its close
                        // does not mark the new session as disconnected.
                        if (websocket != null)
                        {
                            CloseWebSocketConnection();
                        }

                        // The server may rotate the key. Only KeyChanged subscribers learn of the
                        // new key, so they are expected to store it for later runs.
                        var new_client_key = (res.Keys.Contains("new_client_key") ? res["new_client_key"].ToString() : null);
						if (new_client_key != null)
						{
							client_key = new_client_key;
                            if (KeyChanged != null)
                                KeyChanged(client_key);
                            else
                                RaiseLog("WARNING: New client key received but no KeyChanged handler connected. Potentially client will be unable to connect in the future");
						}
						
						// "session_key" and an integer "call_ping_time" are required. If either is
						// missing or malformed, the catch below sets the Error state and raises
						// ConnectFailed.
						this.session_key = res["session_key"].ToString();
						this.callPingTime = int.Parse(res["call_ping_time"].ToString());
						user_uid = Generics.Get<String>(res, "user_uid", "");
						user_name = Generics.Get<String>(res, "user_name", "");
						user_email = Generics.Get<String>(res, "user_email", "");
						// Beta access is only ever switched on here and never back off for this
						// object.
						if (Generics.Get<long>(res, "allow_beta", 0L) == 1)
							this.allow_beta = true;
						if (res.Keys.Contains("device_uid"))
							this.device_uid = res["device_uid"].ToString();
						this.SessionCommands.Clear();
						JsonObject? commands = Generics.Get<JsonObject?>(res, "commands", null);
						if (commands != null)
						{
							foreach (String cmd in commands.Keys)
							{
								this.SessionCommands.Add(cmd, commands[cmd]?.ToString() ?? "");
							}
						}
						
						var api = "wss://" + ApiUrl.Replace("https://", "").Split('/')[0];

                        websocket = GetWebSocketClient == null ? new WebSocketClient($"{api}?{client_key}={session_key}") : GetWebSocketClient($"{api}?{client_key}={session_key}");

						websocket.OnOpen = Websocket_OnOpen;
						websocket.OnClose = Websocket_OnClose;
						websocket.OnError = Websocket_OnError;
						websocket.OnMessage = Websocket_OnMessage;

						var proxy = new PMProxy();
						if (!proxy.IsBypassed(new Uri(ApiUrl)))
						{
							var px = proxy.GetProxy(new Uri(ApiUrl));
							if (px != null)
							{
								RaiseLog($"WSS using proxy: {px.AbsoluteUri.TrimEnd('/')}");
								websocket.SetProxy(px.AbsoluteUri.TrimEnd('/'));
							}
						}

						// The state stays Connecting until Websocket_OnOpen runs.
						websocket.Connect();
                    }
                    catch (Exception ex)
					{
                        RaiseLog(ex);
                        SetConnectionError();
                        RaiseSignal("ConnectFailed");
					}
                }
				else
				{
					// On a failed startSession, "unauthorized" leads to the Unauthorized state and
					// INSUFFICIENT_DATA to NotConnected with a DisConnected signal. TRIAL_EXPIRED
					// and CREDS_USED_ELSEWHERE lead to Delayed and raise "Connected", so
					// WhenConnected actions still run. Every other failure sets Error. All cases
					// except Delayed end with ConnectFailed.
					Errors error = ParseCode(res);
					RaiseApiError("auth/startSession", error, (res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString()));
					if (state == "unauthorized")
					{
						SetConnectionState(ConnectionState.Unauthorized);
					}
					else if (error == Errors.INSUFFICIENT_DATA)
                    {
						SetDisconnected();
					}
                    else if (error == Errors.TRIAL_EXPIRED || error == Errors.CREDS_USED_ELSEWHERE)
                    {
						SetConnectionState(ConnectionState.Delayed);
						RaiseSignal("Connected");
						return;
					}
					else
					{
						SetConnectionError();
					}
					
					RaiseSignal("ConnectFailed");
				}
			}, (call, error, message) =>
			{
				StopTimer(_connector);
				RaiseLog(error.ToString() + ": " + message);
				SetConnectionError();
                RaiseSignal("ConnectFailed");
            }, false);
		}

		/// <summary>
		/// The handlers are detached before closing, so this close never reaches Websocket_OnClose
		/// or Websocket_OnError. Code 4000 marks closes that this class starts itself. Callers
		/// check that websocket is not null first.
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
		/// Does nothing when already NotConnected. Unlike SetDisconnected, it raises no
		/// DisConnected signal, and the websocket field keeps its closed client.
		/// </summary>
		public void Disconnect()
		{
			if (_connectionState == ConnectionState.NotConnected) return;
			if (websocket != null)
				CloseWebSocketConnection();
			StopTimer(_connector);
            SetConnectionState(ConnectionState.NotConnected);
		}

		/// <summary>
		/// Used when the connection drops by itself, such as a socket error, an unexpected close or
		/// a silent pinger interval. The DisConnected signal lets subscribers react.
		/// </summary>
		private void SetDisconnected()
		{
			SetConnectionState(ConnectionState.NotConnected);
			RaiseSignal("DisConnected");
        }

        private void SetConnectionError()
		{
			if (websocket != null)
				CloseWebSocketConnection();
			SetConnectionState(ConnectionState.Error);
		}

        /// <summary>
        /// The compare and assign happen under a lock, so only the thread that actually changes the
        /// state goes on. Setting the current state again returns early, without events and without
        /// a second pinger. Entering Connected starts the pinger, and any other state stops it.
        /// </summary>
        private void SetConnectionState(ConnectionState state)
        {
            ConnectionState old;
            lock (_instance)
            {
                if (state == _connectionState) return;
                old = _connectionState;
                _connectionState = state;
            }

            // Every 60 seconds the pinger compares the time since the last websocket message with
            // 60 seconds. For example, with a last message at t=0 and a check at t=65, the
            // connection is marked disconnected.
            if (_connectionState == ConnectionState.Connected)
            {
                _pinger = new Timer(dummy =>
                {
                    if (DateTime.Now.Subtract(lastWebsocketMessage).TotalSeconds > 60)
                        SetDisconnected();
                }, null, 60000, 60000);
            }
            else
                StopTimer(_pinger);

            // Each listener runs in its own task with the old and new state. Exceptions are
            // logged, and the order in which listeners run is not fixed.
            if (this.ConnectionStateChanged != null)
                foreach (ConnectionStateDelegate listener in ConnectionStateChanged.GetInvocationList())
                    Task.Run(() => {
                        try { listener(old, state); }
                        catch (Exception ex) { RaiseLog(ex); }
                    });
        }

        Timer? _connector;
        Timer? _pinger;

        /// <summary>
        /// Starts at construction time, so the first pinger check counts from then until a message
        /// arrives.
        /// </summary>
        DateTime lastWebsocketMessage = DateTime.Now;

        /// <summary>
        /// Opening the socket is what makes the client Connected. Settings and the first page of
        /// sources are loaded only after that.
        /// </summary>
        private void Websocket_OnOpen(EventArgs e)
		{
			SetConnectionState(ConnectionState.Connected);
			RaiseSignal("Connected");
			Settings.Init(this, true);
			Sources.Load(100);
		}

		private void Websocket_OnError(ErrorEventArgs e)
		{
			RaiseLog("Websocket error: " + e.Message);
			SetDisconnected();
		}

		private void Websocket_OnClose(CloseEventArgs e)
		{
            // Code 4000 is the code this class uses for its own closes, so those are not treated
            // as a dropped connection.
            if (e.Code == 4000) return;
			RaiseLog("Websocket closed [" + e.Code.ToString() + "] " + e.Reason);
			SetDisconnected();
		}

		/// <summary>
		/// The gap is measured before the timestamp is updated. Pings and binary frames also
		/// refresh the timestamp, so the pinger treats them as activity even though they are not
		/// processed further.
		/// </summary>
		private void Websocket_OnMessage(MessageEventArgs e)
		{
            DateTime now = DateTime.Now;
            var diff = now.Subtract(lastWebsocketMessage);
            // Raising RestartProposed does not stop this message from being handled normally.
            if (diff.TotalHours > 1)
            {
                // no message for at least one hour means our network connection most likely died
                RaiseSignal("RestartProposed");
            }
            lastWebsocketMessage = DateTime.Now;

            if (e.IsPing || e.IsBinary) return;

			// Raw frames are logged only when the client setting "log_wss_messages" is true.
			if (Settings.AsBool("log_wss_messages", false))
				RaiseLog("Websocket Message: " + e.Data);

			var js = SimpleJson.DeserializeObject<JsonObject>(e.Data);

			// A "response" message answers a WsRequest. Its id is matched against _requests, and a
			// reply whose id is unknown is dropped.
			var resp = Generics.Get<JsonObject?>(js, "response", null);
			if (resp != null)
			{
				var idx = (int)Generics.Get<long>(resp, "id", 0L);
				if (_requests.ContainsKey(idx))
				{
					_requests[idx].Resolve(resp);
					_requests.Remove(idx);
				}
				return;
			}

			String type = Generics.Get<String>(js, "type", "");
			var data = Generics.Get<JsonObject>(js, "data", new JsonObject());

			// Message types are compared in upper case, so the server may send them in any case.
			switch (type.ToUpper())
			{
				// The state changes first, then the socket closes. The handlers are detached
				// before the close, so it does not also report a disconnect.
				case "UNAUTHORIZED":
					SetConnectionState(ConnectionState.Unauthorized);
					CloseWebSocketConnection();
					break;
                case "CLIENT_SETTING_CHANGED":
                    // The message must contain "name", "old_value" and "new_value".
                    Settings.RemotelyChangedValue(data["name"].ToString(), data["old_value"], data["new_value"]);
                    break;
                case "ADDON_SETTING_CHANGED":
					// Each subscriber runs on its own background thread from MakeThread, so one
					// slow handler does not hold up the socket or the other handlers.
					if(this.AddonSettingsChanged != null)
						foreach (AddonSettingChangedDelegate h in AddonSettingsChanged?.GetInvocationList())
							MakeThread(() => h(data["identifier"]?.ToString() ?? "", data["name"]?.ToString() ?? "", data["old_value"], data["new_value"])).Start();
					break;
                case "SOURCE_SETTING_CHANGED":
                    // Ignored until the sources listing has loaded. Every loaded source whose uid
                    // matches receives the change.
                    if (Sources.IsLoaded)
                    {
                        var sid = data["uid"].ToString();
                        foreach (var si in Sources.Items)
                        {
                            if (si.Uid == sid)
                                si.Settings.RemotelyChangedValue(data["name"]?.ToString() ?? "", data["old_value"], data["new_value"]);
                        }
                    }
                    break;
                case "CALL_UPDATED":
					if (CallUpdated != null)
					{
						CallState state;
						// The parse result is not checked, so an unknown state string leaves state
						// at the enum's default value. All handlers share the same Call object.
						Enum.TryParse(data["state"].ToString(), out state);
						Call c = new Call(this, data["call"] as JsonObject);
						foreach (CallUpdatedDelegate h in CallUpdated.GetInvocationList())
							MakeThread(() => h(c, state)).Start();
					}
					break;
				case "CALL_ACTION":
					if (CallAction != null)
					{
						string action = data["action"].ToString();
						Call call = new Call(this, data["call"] as JsonObject);
						var args = new ActionArguments(this, Generics.Get<JsonObject>(data, "settings", new JsonObject()));
						foreach (CallActionDelegate h in CallAction.GetInvocationList())
							MakeThread(() => h(action, call, args)).Start();
					}
					break;
				case "ADDON_ACTION":
					if (AddonAction != null)
					{
						string identifier = Generics.Get<String>(data, "identifier", "");
						string action = Generics.Get<String>(data, "action", "");
						var args = new ActionArguments(this, Generics.Get<JsonObject>(data, "settings", new JsonObject()));
						foreach (AddonActionDelegate h in AddonAction.GetInvocationList())
							MakeThread(() => h(identifier, action, args)).Start();
					}
					break;
				// An action without a name is dropped without a log entry.
				case "CLIENT_ACTION":
                    string name = Generics.Get<String>(data, "action", "");
                    if (name != "" && ClientAction != null)
                    {
						var args = new ActionArguments(this, Generics.Get<JsonObject>(data, "settings", new JsonObject()));
						foreach (ClientActionDelegate h in ClientAction.GetInvocationList())
							MakeThread(() => h(name, args)).Start();
					}
					break;
				case "INSTANCE_ACTION":
					if (InstanceAction != null)
					{
						string identifier = Generics.Get<String>(data, "identifier", "");
						string action = Generics.Get<String>(data, "action", "");
						// Unlike the other action messages, the arguments are read from "args"
						// rather than "settings".
						var args = new ActionArguments(this, Generics.Get<JsonObject>(data, "args", new JsonObject()));
						foreach (InstanceActionDelegate h in InstanceAction.GetInvocationList())
							MakeThread(() => h(identifier, action, args)).Start();
					}
					break;
				default:
					RaiseLog("Unhandled message: " + e.Data);
					break;
			}
		}
		#endregion

		#region Reporting
        /// <summary>
        /// The string is split on commas without trimming. The list overload trims the parts when
        /// it joins them.
        /// </summary>
        public void ReportSource(String identifier, String label, String numbers, SignalSourceDelegate ready, DravaViaAddon? reporter)
        {
            List<String> lstnumbers = numbers.Split(',').ToList<String>();
            ReportSource(identifier, label, lstnumbers, ready, reporter);
        }
		/// <summary>
		/// Answers from the loaded Sources when a source with this identifier and original name
		/// exists; a given reporter must also match the source's addon identifier. Only otherwise
		/// is sources/add called, with the machine name as location.
		/// </summary>
		public void ReportSource(String identifier, String label, List<String> numbers, SignalSourceDelegate ready, DravaViaAddon? reporter)
		{
			if (String.IsNullOrEmpty(identifier))
			{
				// no source identifier ... nothing to report
				RaiseLog("Cannot report source without identifier. Label=" + label + ", Numbers=" + String.Join(",", numbers));
				return;
			}

			// fast check if source already exists ... 
			Source source = Sources.Where(s => {
                if (reporter != null && reporter.Identifier != s.AddonIdentifier)
                    return false;
                return s.Identifier == identifier && s.OriginalName == label; }).FirstOrDefault();
            if (source != null)
            {
				ready(source);
				return;
            }

            var args = MkArgs("identifier", identifier)
                .Put("label", label)
                .Put("location", Environment.MachineName);

            if (numbers != null && numbers.Count > 0)
            {
				// Aggregate trims each part as it joins: ["030 ", " 040"] gives "030,040". A
				// single-element list is returned untouched, so " 030" stays " 030".
				String numbersx = numbers.Aggregate((string a, String b) => { return a.Trim() + "," + b.Trim(); });
				args.Put("numbers", numbersx);
				RaiseLog("ReportSource " + identifier + " / " + label + " / " + numbersx);
			} else
				RaiseLog("ReportSource " + identifier + " / " + label);

			if(reporter!=null)
				args.Put("addon_identifier", reporter.Identifier);

			// A reply without "uid" never calls ready. Otherwise the listing is refreshed and
			// ready receives a Source built from the reply, without waiting for the refresh.
			CallApi("sources/add", args, (res) =>
			{
				if (!res.Keys.Contains("uid"))
					return;
                Sources.Refresh();
                if (ready != null)
				{
					Source? src = new Source(this, res);
					src.Settings.Init(this, false);
                    ready(src);
                }
            }, false);
		}
		#endregion

		#region Report Call
		/// <summary>
		/// These two hold the time each number and state was last seen, for AlreadyReported.
		/// </summary>
		private Dictionary<String, DateTime> last_reported_caller = new Dictionary<string, DateTime>();
		private Dictionary<String, DateTime> last_reported_called = new Dictionary<string, DateTime>();
		/// <summary>
		/// These two hold expiry times rather than timestamps. CleanupBuffer removes entries whose
		/// expiry has passed.
		/// </summary>
		private Dictionary<String, DateTime> _callsToIgnore = new Dictionary<String, DateTime>();
		private Dictionary<String, DateTime> _reportedCalls = new Dictionary<String, DateTime>();

        public void ReportCall(DravaViaAddon reporter, String source_identifier, String call_identifier, String caller, String called, CallState state, CallDirection direction)
        {
            ReportCall(reporter, source_identifier, call_identifier, caller, called, state, direction, "", null);
        }
        public void ReportCall(DravaViaAddon reporter, String source_identifier, String call_identifier, String caller, String called, CallState state, CallDirection direction, String source_label)
        {
            ReportCall(reporter, source_identifier, call_identifier, caller, called, state, direction, source_label, null);
        }
        /// <summary>
        /// A report is dropped when its source is disabled or its call is ignored. With caller and
        /// called both empty it is sent only as a follow-up to a report made in the last five
        /// minutes. Each report that is sent extends that five-minute window. A "duplicate" reply
        /// puts the call on the ignore list for a day.
        /// </summary>
        public void ReportCall(DravaViaAddon reporter, String source_identifier, String call_identifier, String caller, String called, CallState state, CallDirection direction, String source_label, CallDelegate? onready)
        {
			if (SourceDisabled(source_identifier))
				return;

            if (IsCallIgnored(call_identifier))
                return;

            // For example, a new call id with two empty numbers is dropped. The same empty report
            // one minute after a report with numbers is sent.
            if (caller + called == "" && !IsCallReported(call_identifier)) 
                return;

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

            CallApi("calls/report", args, (res) =>
            {
                if (res.ContainsKey("duplicate"))
                {
                    SetCallIgnored(call_identifier, res);
                    return;
                }
                if (!res.ContainsKey("identifier"))
                    return;
                if (onready != null)
                    onready(new Call(this, res));
            }, false);
        }

        public bool PingCall(String call_identifier)
        {
            return PingCall(call_identifier, null);
        }

		/// <summary>
		/// Sends a ping only for a call that was reported in the last five minutes and is not
		/// ignored, and renews that window. A non-ok state puts the call on the ignore list for a
		/// day, but onready is still called. Returns whether a ping was queued.
		/// </summary>
		public bool PingCall(String call_identifier, CallDelegate? onready)
		{
            if (IsCallIgnored(call_identifier))
                return false;
            
            if (!IsCallReported(call_identifier)) 
                return false;

            SetReportedCall(call_identifier);

            CallApi("calls/ping", MkArgs("call_identifier", call_identifier), (res) =>
            {
                if (Generics.Get<String>(res, "state", "ok") != "ok")
                {
                    SetCallIgnored(call_identifier, res);
                }
                if (onready != null)
                    onready(new Call(this, res));
            }, false);

            return true;
        }

        /// <summary>
        /// The keys are copied to an array first, so entries can be removed during the loop.
        /// Callers hold the lock on the dictionary they pass.
        /// </summary>
        private void CleanupBuffer(Dictionary<String, DateTime> buf)
        {
            foreach (String key in buf.Keys.ToArray())
            {
                if (buf[key] < DateTime.Now)
                    buf.Remove(key);
            }
        }

		private bool IsCallIgnored(string call_identifier)
		{
			lock (_callsToIgnore)
			{
				CleanupBuffer(_callsToIgnore);
				if (_callsToIgnore.ContainsKey(call_identifier))
				{
					RaiseLog("Call ignored: " + call_identifier);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Ignoring lasts one day from the latest call. Calling it again for the same id resets the
		/// day.
		/// </summary>
		private void SetCallIgnored(String call_identifier, JsonObject? api_response)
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

		private bool IsCallReported(String call_identifier)
		{
			lock (_reportedCalls)
			{
				CleanupBuffer(_reportedCalls);
				if (_reportedCalls.ContainsKey(call_identifier))
					return true;

                RaiseLog("Call not reported: " + call_identifier);
			}
			return false;
		}

		/// <summary>
		/// Sliding window: every report or ping pushes the expiry to five minutes from now.
		/// </summary>
		private void SetReportedCall(String call_identifier)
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
		/// Numbers are trimmed of spaces and zeros at both ends, so "0301200" becomes "3012". Only
		/// numbers longer than two characters count. A number seen with the same state within five
		/// seconds gives true. Otherwise the numbers are stamped with the current time and the
		/// result is false.
		/// </summary>
		private bool AlreadyReported(string caller, string called, CallState state)
        {
			caller = String.IsNullOrEmpty(caller) ? "" : caller.Trim(' ', '0');
			called = String.IsNullOrEmpty(called) ? "" : called.Trim(' ', '0');
            var cn = caller + "_" + state.ToString();
            var cd = called + "_" + state.ToString();
            DateTime now = DateTime.Now;
            var zero = DateTime.MinValue;
			if (caller.Length > 2 && called.Length > 2)
            {
                if(now.Subtract(last_reported_caller.Get(cn, zero)).TotalSeconds < 5)
                    if(now.Subtract(last_reported_called.Get(cd, zero)).TotalSeconds < 5)
                        return true;
            }
            if (caller.Length > 2)
            {
                if (now.Subtract(last_reported_caller.Get(cn, zero)).TotalSeconds < 5)
                    return true;
            }
            if (called.Length > 2)
            {
                if (now.Subtract(last_reported_called.Get(cd, zero)).TotalSeconds < 5)
                    return true;
            }

            if (caller.Length > 2)
			    last_reported_caller.Set(cn, now);
            if(called.Length > 2)
			    last_reported_called.Set(cd, now);
			return false;
		}

		/// <summary>
		/// Unknown sources, or an unloaded listing, count as enabled. A known source counts as
		/// enabled only when its "enabled" setting is true, and a missing setting counts as
		/// disabled.
		/// </summary>
		private bool SourceDisabled(String source_identifier)
		{
			if (Sources == null || !Sources.IsLoaded) return false;

			var source = Sources.FirstOrDefault(si => si.Identifier == source_identifier);
			if (source == null) return false;
			return !source.Settings.AsBool("enabled", false);
		}
		#endregion

		#region Calls
		public bool Allow_Beta { get { return allow_beta; } }

		internal void DeclineCall(Call call)
		{
			CallApi("calls/decline", MkArgs("uid", call.Uid), false);
		}

        internal void DeclineCall(Call call, ApiCallSuccessDelegate? onsuccess, ApiErrorDelegate? onerror)
        {
            // A reply without "state" counts as success. Any other state goes to onerror with the
            // parsed code and the "msg" text, or the whole reply when there is no "msg".
            CallApi("calls/decline", MkArgs("uid", call.Uid), (res) =>
            {
                var state = Generics.Get<String>(res, "state", "ok");
                if (state == "ok")
                {
                    if (onsuccess != null)
                        onsuccess(res);
                }
                else
                {
                    if (onerror != null)
                        onerror("calls/decline", ParseCode(res), (res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString()));
                }
            }, false);
        }

        internal void AcceptCall(Call call, ApiErrorDelegate? onerror)
        {
            // Success is silent here. Only a state other than "ok" reaches onerror.
            CallApi("calls/accept", MkArgs("uid", call.Uid), (res) =>
            {
                var state = Generics.Get<String>(res, "state", "ok");
                if (state != "ok")
                {
                    if (onerror != null)
                        onerror("calls/accept", ParseCode(res), (res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString()));
                }
            }, false);
        }
        /// <summary>
        /// accepts the given call
        /// </summary>
        /// <param name="call">the call to accept</param>
        internal void AcceptCall(Call call)
		{
			// Unlike the overload above, only the state "err" is reported, and it goes through
			// RaiseApiError, so ApiError subscribers see it. Any other non-ok state passes
			// silently.
			CallApi("calls/accept", MkArgs("uid", call.Uid), (res) =>
			{
				var state = Generics.Get<String>(res, "state", "ok");
				if (state == "err")
				{
					this.RaiseApiError("calls/accept", ParseCode(res), (res.Keys.Contains("msg") ? res["msg"].ToString() : res.ToString()));
				}
			}, false);
		}

		internal void ForwardCall(Call call, String target)
		{
			CallApi("calls/forward", MkArgs("uid", call.Uid).Put("target", target), false);
		}

		/// <summary>
		/// Send a call description and information to DravaVia.
		/// </summary>
		/// <param name="reporter">the addon in charge</param>
		/// <param name="source_identifier">the sources identifier</param>
		/// <param name="call_identifier">the calls identifier</param>
		/// <param name="calldate">the date and time of the call</param>
		/// <param name="caller">the callers number</param>
		/// <param name="called">the called/affected number</param>
		/// <param name="direction">the direction of the call (in/out)</param>
        /// <param name="duration">length of the call in seconds</param>
        public void ImportCall(DravaViaAddon reporter, String source_identifier, String call_identifier, DateTime calldate, String caller, String called, CallDirection direction, TimeSpan duration)
		{
            // Fractional seconds are dropped: a duration of 90.9 seconds is sent as 90.
            ImportCall(reporter, source_identifier, call_identifier, calldate, caller, called, direction, (int)duration.TotalSeconds);
		}

        /// <summary>
        /// Send a call description and information to DravaVia.
        /// </summary>
        /// <param name="reporter">the addon in charge</param>
        /// <param name="source_identifier">the sources identifier</param>
        /// <param name="call_identifier">the calls identifier</param>
        /// <param name="calldate">the date and time of the call</param>
        /// <param name="caller">the callers number</param>
        /// <param name="called">the called/affected number</param>
        /// <param name="direction">the direction of the call (in/out)</param>
        /// <param name="duration">length of the call in seconds</param>
        public void ImportCall(DravaViaAddon reporter, String source_identifier, String call_identifier, DateTime calldate, String caller, String called, CallDirection direction, int duration)
		{
			ImportCall(reporter, MkArgs("addon_identifier", reporter == null ? "" : reporter.Identifier)
					.Put("source_identifier", source_identifier)
					.Put("call_identifier", call_identifier)
					.Put("calldate", calldate)
					.Put("caller", caller)
					.Put("called", called)
					.Put("direction", (int)direction)
					.Put("duration", duration)
				);
		}

		/// <summary>
		/// Calls without a source identifier, or for a disabled source, are dropped. Imports use
		/// Idle priority, so every waiting request of a higher priority goes first.
		/// </summary>
		public void ImportCall(DravaViaAddon reporter, NameValueCollection args)
		{
			var source_identifier = Generics.GetD(args, "source_identifier", "");
			if (source_identifier == "" || SourceDisabled(source_identifier)) return;
            CallApi("calls/import", args, false);
		}

        public void ImportContact(DataReadyDelegate<Contact>? onready, String origin, String name, String address1, String address2, String zip, String city, String country, String description, String number = "", String number_role="", String contact_id="")
        {
            // Every field is sent even when it is empty. Only contact_id is left out when it is
            // empty.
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
            if (!string.IsNullOrEmpty(contact_id))
                args.Put("contact_id", contact_id);
            ImportContact(onready, args);
        }

		/// <summary>
		/// Once the server answers CONTACTLIMITREACHED, every later import on this object is
		/// dropped and onready is not called.
		/// </summary>
		private bool contact_limit_reached = false;
        public void ImportContact(DataReadyDelegate<Contact>? onready, NameValueCollection data)
        {
			if (contact_limit_reached)
				return;

            // check if empty
            if ("" == Generics.GetD(data, "name", "") +
                Generics.GetD(data, "lastname", "") +
                Generics.GetD(data, "firstname", "") + 
                Generics.GetD(data, "company", ""))
            {
                if (onready != null) onready(null);
                return;
            }
            CallApi("contacts/import", data, (res) =>
			{
				// onready runs for error replies too. It receives null only when the Contact
				// constructor throws on the reply.
				var state = Generics.Get<String>(res, "state", "ok");
				if (state == "err")
				{
					var err = Generics.Get<String>(res, "code", "").ToUpper();
					if (err == "CONTACTLIMITREACHED") 
						contact_limit_reached = true;
				}
                if (onready == null) return;
                Contact c = null;
                try
                {
                    c = new Contact(this, res);
                }
                catch (Exception ex) { RaiseLog(ex); }
                onready(c);
            }, false);
        }
		#endregion

		#region File handling
		public void GetSound(String uid, String filename, FileReadyDelegate ready)
		{
			// Cached by file name, so once the file exists a later call with the same name returns
			// it without downloading.
			DownloadFile("downloads/getsound?uid=" + uid, filename, ready, true);
		}

		public void GetSetup(string filename, FileReadyDelegate ready)
		{
			// Caching is off, so every call downloads the file again.
			DownloadFile("downloads/getsetup?identifier=" + api_key, filename, ready, false);
		}

		public void GetUserAvatar(FileReadyDelegate ready)
		{
			// DownloadFile combines TempPath with this value again. Path.Combine keeps a rooted
			// second path unchanged, so the file lands at this full path.
			String filepath = Path.Combine(TempPath, "avatar_self.png");
			DownloadFile("downloads/getUserAvatar?uid=self", filepath, ready, true);
		}
		#endregion

		#region Open URLs
		public void OpenUrl(String target_url)
		{
			// Asks the server for a short URL that needs authentication, is valid for one minute
			// and can be used once, then opens it with the shell. A reply without "url" throws in
			// the worker and is reported through ApiError.
			CallApi("auth/createShortUrl", MkArgs("target", target_url)
				.Put("authenticated", 1)
				.Put("ttl", 1)
				.Put("ttl_unit", "m")
				.Put("max_uses", 1),
			(res) => Process.Start(new ProcessStartInfo { FileName = res["url"].ToString(), UseShellExecute = true })
				, false);
		}

        /// <summary>
        /// Uids of the form "calling_a_src_123" are split on "_": the fourth part is the number and
        /// the third is the source, so "123" and "src". Such uids need at least four parts. The
        /// base is ApiUrl with "/api/" replaced by "/", and prepareUrl appends the session key.
        /// </summary>
        internal String GetNotificationUrl(Call call)
        {
			if(call.Uid.StartsWith("calling_"))
			{
				var parts = call.Uid.Split('_');
				NameValueCollection args = MkArgs("number", parts[3])
					.Put("source", parts[2])
					.Put("start", 0);
				if (call.Origin != null)
					args.Put("metadata", call.Origin);
                string url = "notify/dial/?" +
                    string.Join("&", args.AllKeys.Select(a => Uri.EscapeDataString(a) + "=" + Uri.EscapeDataString(args[a])));
                return ApiUrl.Replace("/api/", "/") + prepareUrl(url);
            }
			return ApiUrl.Replace("/api/", "/") + prepareUrl("notify/?uid=" + Uri.EscapeUriString(call.Uid));
        }
		public void OpenPortal()
		{
			// The scheme-style targets used here and below are only passed to the server, which
			// turns them into a short URL.
			this.OpenUrl("portal://");
		}

		public void OpenSettings()
		{
			this.OpenUrl("settings://?uid=" + Uri.EscapeUriString(client_key));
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
			OpenUrl("call://?uid=" + Uri.EscapeUriString(call.Uid) + (start_adding_note?"&addnote=1":""));
		}

		public void OpenStartCall(string number)
		{
			this.OpenUrl("portal://dashboard/initcall/?number=" + Uri.EscapeUriString(number));
		}

		public void OpenNotes()
		{
			this.OpenUrl("portal://notes");
        }
		#endregion

		#region Global (known) strings
		/// <summary>
		/// Remembers the last language asked for. LoadStrings compares against it to decide whether
		/// the server must be asked.
		/// </summary>
		private static String _current_language_code = ""; 
		/// <summary>
		/// Built-in defaults. RegisterString and the buffer file read in the constructor add to
		/// them. Each entry is sent to the server as a name/value pair so that it can return
		/// translations.
		/// </summary>
		private static System.Collections.Specialized.NameValueCollection _knownStrings = new System.Collections.Specialized.NameValueCollection()
        {
            {"ERR_UNKNOWN", "unknown error"},
            {"ERR_FORBIDDEN", "forbidden"},
            {"ERR_UNKNOWNCLIENT", "unknown client"},
            {"ERR_ORPHANCLIENT", "orphan client"},
            {"ERR_NOTFOUND", "not found"},
            {"ERR_UNKNOWNAPP", "unknown app"},
            {"ERR_UNKNOWNACCOUNT", "unknown account"},
            {"ERR_INVALIDCREDS", "invalid credentials"},
            {"ERR_CREDS_USED_ELSEWHERE", "credentials used elsewhere"},
            {"ERR_ACCOUNTNOTFOUND", "account not found"},
            {"ERR_NOSERVER", "no active server"},
            {"ERR_SHORTENING", "error shortening the url"},
            {"ERR_CONTACTNOTFOUND", "contact not found"},
            {"ERR_INVALIDNUMBER", "invalid number"},
            {"ERR_NUMBERINFONOTFOUND", "no number information found"},
            {"ERR_SOURCENOTFOUND", "source not found"},
			{"ERR_UNKNOWNLANGUAGE", "unknown language"},
			{"ERR_AUTH_CONNECT_DENIED", "authentication denied"},
		};
		/// <summary>
		/// Replaced by a new dictionary on each load, never merged, so names missing from the
		/// newest reply fall back to _knownStrings.
		/// </summary>
		private static Dictionary<String, String> _loadedStrings = new Dictionary<string, string>();
		/// <summary>
		/// Keys include their braces, such as "{USER}". GetString applies them after the
		/// call-specific placeholders.
		/// </summary>
		private static Dictionary<String, String> _globalValues = new Dictionary<string, string>();

		/// <summary>
		/// Only names starting with one of these five prefixes, matched by case, are treated as
		/// string constants.
		/// </summary>
		public static bool isValidConstant(String name)
		{
			if (!name.StartsWith("TXT_") && !name.StartsWith("BTN_") && !name.StartsWith("TITLE_") && !name.StartsWith("WINDOW_") && !name.StartsWith("ERR_"))
				return false;
			return true;
		}

		/// <summary>
		/// The name is upper-cased, and "TXT_" is added unless it already has a known prefix:
		/// "hello" becomes "TXT_HELLO", while "err_x" becomes "ERR_X". A reload is then scheduled.
		/// </summary>
		public static void RegisterString(String name, String default_value)
		{
			name = name.ToUpper();
			if (!isValidConstant(name))
				name = "TXT_" + name;
			Generics.Put(_knownStrings, name, default_value);
			ReloadStrings();
		}

		/// <summary>
		/// Sets a translation value.
		/// </summary>
		/// <param name="placeholder">placeholder name. The parther {} is added if not given in the name already.</param>
		/// <param name="value">the value to set</param>
		public static void SetTranslationValue(String placeholder, String value)
		{
			// "USER" and "{USER}" both end up as the key "{USER}".
			if (!placeholder.StartsWith("{")) placeholder = "{" + placeholder;
			if (!placeholder.EndsWith("}")) placeholder = placeholder + "}";
			if (_globalValues.ContainsKey(placeholder))
				Generics.Set(_globalValues, placeholder, value);
			else
				_globalValues.Add(placeholder, value);
		}

		public static void LoadStrings(StringsReadyDelegate? ready)
		{
			LoadStrings(ready, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		}

		public static void LoadStrings(StringsReadyDelegate? ready, String language_code)
		{
			LoadStrings(ready, language_code, false);
		}

		/// <summary>
		/// A buffer file younger than seven days is used unless skip_buffer is set, and then the
		/// server is not asked. Otherwise the server is asked only when the language changed or a
		/// known name is missing. When it is not asked, ready receives null.
		/// </summary>
		private static void LoadStrings(StringsReadyDelegate? ready, String language_code, bool skip_buffer)
        {
			Trace.WriteLine("LoadStrings " + language_code + (skip_buffer ? ",skip buffer":"") + (ready!=null?",onready":""));
			StopTimer(_stringReloader);
			if (language_code == "")
				language_code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// Strings loaded for another language are no answer for this one.
			bool ask_server = _current_language_code != language_code;
			_current_language_code = language_code;

			// The buffer file name holds the app version and the language, so each combination has
			// its own cache.
			var bufferfile = Path.Combine(Path.GetTempPath(), "DravaVia_strings_" + AppVersion+"_"+language_code+".pmsb");
			DataReadyDelegate<JsonObject> loaded = (JsonObject res) =>
			{
                // The reply must hold "items" as an array of objects, each with "name" and
                // "value".
                _loadedStrings = new Dictionary<string, string>();
                if (res.ContainsKey("items"))
				{
					foreach (JsonObject jso in (JsonArray)res["items"])
						_loadedStrings.Add(jso["name"].ToString(), jso["value"].ToString());
				}
				if (ready != null)
					ready(language_code, _loadedStrings);
			};

			if (!skip_buffer && File.Exists(bufferfile))
			{
				if (DateTime.Now.Subtract(File.GetLastWriteTime(bufferfile)).TotalDays < 7)
				{
					var raw = File.ReadAllText(bufferfile);
					loaded(SimpleJson.DeserializeObject(raw) as JsonObject);
					return;
				}
			}
            
			String url = "strings/getstrings/?language_code=" + language_code;
			NameValueCollection data = new NameValueCollection();
			int idx = 0;
			foreach (String key in _knownStrings.Keys)
			{
				data.Add("names[" + idx.ToString() + "]", key);
                data.Add("values[" + idx.ToString() + "]", _knownStrings[key]);
				idx++;
                // The server is asked for a new language or when a known name is missing from the
                // loaded strings. Otherwise ready receives null.
                if(!_loadedStrings.ContainsKey(key))
                    ask_server = true;
            }

            if (!ask_server)
            {
                if (ready != null)
                    ready(language_code, null);
                return;
            }

			// May be null when strings load before a client exists. The request then goes out
			// without an Authorization header.
			var client = DravaViaAPI.Instance;
			Task.Run(async () => {
                try
				{
					using (var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + url))
					{
						if (client != null)
							client.AddAuthorization(request);
						request.Content = CreateFormContent(data);
						if (client != null && client.Settings.AsBool("log_api_calls", false))
							client.RaiseLog("URL: " + url);
						using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
						{
							response.EnsureSuccessStatusCode();
							Trace.WriteLine("LoadStrings: new strings arrived" + (ready != null ? ",onready" : ""));
							Regex regex = new Regex("^[^{\\[]*");
							var raw = regex.Replace(await response.Content.ReadAsStringAsync().ConfigureAwait(false), "");
							loaded(SimpleJson.DeserializeObject(raw) as JsonObject);
							// Two form fields are sent per known name, so the threshold is two
							// thirds of the known names. For example, 18 known names make 36
							// fields, and at least 12 loaded strings are needed before the reply
							// is buffered.
							if (_loadedStrings.Count >= data.Count / 3)
							{
								try
								{
									File.Delete(bufferfile);
									File.WriteAllText(bufferfile, raw);
								}
								catch (Exception ex)
								{
									Trace.WriteLine("Unable to buffer strings: " + ex.Message);
								}
							}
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

		}

		private static Timer? _stringReloader;
		/// <summary>
		/// Each call restarts a two-second timer, so a burst of RegisterString calls leads to a
		/// single reload. The reload writes the known strings to the file the constructor reads,
		/// then asks the server again, skipping the language buffer.
		/// </summary>
		public static void ReloadStrings()
        {
			StopTimer(_stringReloader);
			_stringReloader = new Timer((state) =>
			{
				try
				{
					if (_instance != null) _instance.RaiseLog("Reloading strings"); else Trace.Write("Reloading strings");
					var cache = new JsonObject();
					lock (_knownStrings)
					{
						foreach(String key in _knownStrings.Keys)
							cache.Set(key, _knownStrings[key]);
					}
					System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DravaVia_strings_" + AppVersion + ".pmks"), cache?.ToString() ?? "");
					LoadStrings(null, _current_language_code, true);
				}
				catch (Exception ex)
				{
					if (_instance != null) _instance.RaiseLog(ex); else Trace.Write(ex);
				}
			}, null, 2000, Timeout.Infinite);
        }

		/// <summary>
		/// Adds an "{APPNAME}" entry to the dictionary passed in, so the caller's dictionary,
		/// including _globalValues, is changed. Each key is replaced as plain text: "Hi {USER}"
		/// with {"{USER}": "x"} gives "Hi x".
		/// </summary>
		private static string ProcessPlaceholders(string text, Dictionary<String, String> data)
		{
			data["{APPNAME}"] = "DravaVia";
			foreach (String key in data.Keys)
				text = text.Replace(key, data[key]);
			return text;
		}

		public static string GetString(String name)
		{
			return GetString(name, new Dictionary<String, String>());
		}

		public static string GetString(String name, String placeholder, String value)
		{
			return GetString(name, new Dictionary<String, String>() { { placeholder, value } });
		}

		/// <summary>
		/// Names without a known prefix are returned as given, without placeholder processing.
		/// Otherwise the lookup order is loaded strings, then known defaults, then the name itself,
		/// followed by call-specific placeholders and then global ones.
		/// </summary>
		public static string GetString(String name, Dictionary<String, String> data)
		{
			if (!isValidConstant(name))
				return name;
			String result = "";
			if (_loadedStrings.ContainsKey(name))
				result = _loadedStrings[name];
			else if (_knownStrings.AllKeys.Contains(name))
				result = _knownStrings[name];
			else
				result = name;
			result = ProcessPlaceholders(result, data);
			return ProcessPlaceholders(result, _globalValues);
		}

        /// <summary>
        /// Keyed by the address or host name as given. Only successful lookups are stored.
        /// </summary>
        private static Dictionary<String, String> _ip2Mac = new Dictionary<string, string>();

        /// <summary>
        /// returns a persistent identifier for this machine
        /// </summary>
        public static string MachineIdentifier
        {
            // The hook wins when it is set. Otherwise the value comes from the "MID" entry under a
            // local-machine key, read in the registry view that matches the OS bitness. If it is
            // missing, a new GUID is created and stored there. If storing fails, the new GUID is
            // still returned but not kept, so the next call creates another.
            get
            {
                if (GetDeviceInfo != null)
                {
                    return GetDeviceInfo(DeviceInfoIdentifier.MachineIdentifier);
                }

                string result = "";
                try
                {
                    var keyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    var key = keyLocalMachine.OpenSubKey(@"SOFTWARE\Ellatia Software\DravaVia", false);
                    result = key.GetValue("MID", "").ToString();
                    key.Close();
                    keyLocalMachine.Close();
                }
                catch { }

                if (result == "")
                {
                    try
                    {
                        var keyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                        result = Guid.NewGuid().ToString();
                        var key = keyLocalMachine.OpenSubKey(@"SOFTWARE\Ellatia Software\DravaVia", true);
                        if (key == null)
                            key = keyLocalMachine.CreateSubKey(@"SOFTWARE\Ellatia Software\DravaVia", true);
                        key.SetValue("MID", result, RegistryValueKind.String);
                        key.Close();
                        keyLocalMachine.Close();
                    }
                    catch { }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns a string in the form '{HOSTNAME}[{NICNAMES}]'
        /// </summary>
        public static string MachineName
        {
            // Collects the distinct lower-case DNS suffixes of all network adapters, ordered by
            // adapter id. No suffix gives "HOST", one gives "HOST.lan", and several give
            // "HOST[lan|corp]".
            get
            {
                if (GetDeviceInfo != null)
                {
                    return GetDeviceInfo(DeviceInfoIdentifier.MachineName);
                }

                List<string> names = new List<string>();
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.Id).ToList())
                {
                    String domain = adapter.GetIPProperties().DnsSuffix.ToLower();
                    if (!String.IsNullOrEmpty(domain) && !names.Contains(domain)) names.Add(domain);
                }
                if (names.Count == 0) 
                    return Environment.MachineName;
                if (names.Count == 1) 
                    return Environment.MachineName + "." + names[0];
                return Environment.MachineName + "[" + String.Join("|", names) + "]";
            }
        }

        public static string UserIdentifier
        {
            get
            {
                if (GetDeviceInfo != null)
                {
                    return GetDeviceInfo(DeviceInfoIdentifier.UserIdentifier);
                }

                return Environment.UserName;
            }
        }

        public static string AppVersion
        {
            get
            {
                if (GetDeviceInfo != null)
                {
                    return GetDeviceInfo(DeviceInfoIdentifier.AppVersion);
                }

				// Empty when there is no entry assembly or it has no version. Buffer file names
				// then contain an empty version.
				return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
            }
        }

		/// <summary>
		/// Runs the action at once on the caller's thread when Connected or Delayed. Otherwise it
		/// is kept as a one-shot action for the next "Connected" signal.
		/// </summary>
		public void WhenConnected(SignalDelegate action)
		{
			if(IsConnected || IsDelayed)
			{
				action();
				return;
			}
			AddSignalAction("Connected", action);
		}
		#endregion

		#region Get
		/// <summary>
		/// Each access creates a new User object.
		/// </summary>
		public User User => new User(this, null);

		/// <summary>
		/// Retrieves a Listing of notifications.
		/// </summary>
		/// <param name="due_in_minutes">take all notes that are due in x minutes. 0=all unseen notifications</param>
		/// <param name="onready">delegate that is called when API result arrives</param>
		public void GetNotifications(int due_in_minutes, DataReadyDelegate<Notifications>? onready)
		{
			// Without onready no request is sent. A failed call or a reply that does not parse
			// gives onready(null).
			if (onready == null) return;
			CallApi("notes/notifications", MkArgs("due_in_minutes", due_in_minutes), (res) =>
			{
				Notifications? notifications = null;
				try { notifications = new Notifications(this, res); }catch{ }
				onready(notifications);
			}, (call, error, message) =>
			{
				onready(null);
			}, false);
		}

		/// <summary>
		/// Retrieves a potential phone number and resolves name, type etc
		/// </summary>
		/// <param name="potential_number">the number to look up</param>
		/// <param name="onready">delegate that is called when API result arrives</param>
		public void GetNumberInfo(string potential_number, DataReadyDelegate<PhoneNumber>? onready)
        {
            if (onready == null) return;
			// Caching is on, so after the first successful reply the same number and country
			// setting are answered from the queue's in-memory cache.
			CallApi("numbers/info", MkArgs("number", potential_number).Put("country", Settings.AsString("country", "")), (res) =>
            {
                PhoneNumber? number = null;
                try { number = new PhoneNumber(this, res); } catch { }
                onready(number);
            }, (call, error, message) =>
            {
                onready(null);
            }, true);
        }

        /// <summary>
        /// Retrieves a listing of personal or public notes
        /// </summary>
        /// <param name="only_unseen">..if true only unseen notes are returned, otherwise all notes</param>
        /// <returns>the notes list</returns>
        public Listing<Note> GetNotesListing(Boolean only_unseen = true)
        {
            // Loading starts at once, so the returned listing fills in later.
            var lst = new Listing<Note>(this, only_unseen ? "notes/unseen" : "notes/items");
            lst.Load(10);
            return lst;
        }
        #endregion

        #region Report logs
        public void ReportLogs(String issue, String filename)
        {
            // The issue text is escaped before it goes into the query string of the upload URL.
            issue = Uri.EscapeDataString(issue);
            UploadFile("auth/reportlogs?issue=" + issue, filename, (res) =>
                {
                    RaiseLog("Logs reported for issue " + issue.Split('|').First());
                });
        }

        public void RegisterInstance(String identifier)
        {
            WsRequest.Make().put("event", "register_instance").put("identifier", identifier).Send(this, null);
        }

		/// <summary>
		/// Gets call details.
		/// </summary>
		/// <remarks>
		/// <para>This can be be used for fetching a call that needs to be updated from a short-lived child process.</para>
		/// </remarks>
		/// <param name="uid">the calls identifier</param>
		/// <returns>the call (or null)</returns>
		public async Task<Call?> GetCallDetails(string uid)
        {
            // Polls every 100 ms for up to 15 seconds and returns null if no reply arrives in that
            // time. The Call is built without a client reference.
            return await Task.Run(() =>
            {
                Call? c = null;
                CallApi("calls/get", MkArgs("uid", uid), (res) =>
                {
                    c = new Call(null, res);
                }, false);

                var timeout = DateTime.Now.AddSeconds(15);
                while (c == null && DateTime.Now < timeout) Thread.Sleep(100);

                RaiseLog("Call ready " + c);
                return c;
            });
        }

        /// <summary>
        /// Creates an originate metadata object
        /// </summary>
        /// <param name="provider">name of the provider</param>
        /// <returns>the object for usage in some calls/report API calls</returns>
        public static NameValueCollection CreateOriginateMetadata(String provider)
        {
            // The provider name is wrapped as {"provider": ...} under the "context" entry.
            var context = new JsonObject();
            context["provider"] = provider;

            NameValueCollection origin = new NameValueCollection();
            origin.Put("context", context);
            return origin;
        }

        /// <summary>
        /// Creates an originate metadata object
        /// </summary>
        /// <param name="context">a context object for origination with e.g. provider, username and password</param>
        /// <returns>the object for usage in some calls/report API calls</returns>
        public static NameValueCollection CreateOriginateMetadata(JsonObject context)
        {
            var origin = new NameValueCollection();
            origin.Put("context", context);
            return origin;
        }

        #endregion

        /// <summary>
        /// Starting points for the fluent Put chains used to build request arguments.
        /// </summary>
        public static NameValueCollection MkArgs()
        {
            return new NameValueCollection();
        }

        public static NameValueCollection MkArgs(String name, Object value)
        {
            var result = new NameValueCollection();
            result.Put(name, value);
            return result;
        }

        public static bool IsServerReachable
        {
            get
            {
                // Only checks that some network interface is available. The server itself is not
                // contacted.
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;
                return true;
            }
        }

        public static String GetMacFromIP(System.Net.IPAddress ip)
        {
            return GetMacFromIP(ip.ToString());
        }

        /// <summary>
        /// An IP address is looked up directly. A host name is first resolved by one IPv4 ping,
        /// taking the first address-like match in its output. The MAC is then taken from the token
        /// after the address in the output of arp -a. Failures are logged, return "" and are not
        /// cached.
        /// </summary>
        public static String GetMacFromIP(String ip)
        {
            try
            {
                if (_ip2Mac.ContainsKey(ip))
                    return _ip2Mac[ip];

                String original_ip = ip;

                IPAddress temp;
                if (!IPAddress.TryParse(ip, out temp))
                {
                    // this seems to be a domain name so we need to ping it to get the IP
                    var process = Process.Start(new ProcessStartInfo("ping.exe") { Arguments = "-4 -n 1 " + ip, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
                    var result = process.StandardOutput.ReadToEnd();
                    var m = System.Text.RegularExpressions.Regex.Match(result, "([0-9]+.[0-9]+.[0-9]+.[0-9]+)");
                    if (m.Success)
                        ip = m.Groups[1].Value;
                }

                var arpProcess = Process.Start(new ProcessStartInfo("arp.exe") { Arguments = "-a " + ip, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
                var arpOutput = arpProcess.StandardOutput.ReadToEnd();
                var macMatch = System.Text.RegularExpressions.Regex.Match(arpOutput, ip + @"\s+([^\s]+)\s");
                if (macMatch.Success)
                {
                    _ip2Mac[original_ip] = macMatch.Groups[1].Value;
                    return _ip2Mac[original_ip];
                }
            }
            catch { }
            if (_instance != null)
                _instance.RaiseLog("Unable to get MAC from ip " + ip);
            else
                Trace.Write("Unable to get MAC from ip " + ip);
            return "";
        }

		public static string SysTempDir()
		{
			// The "temp" folder inside the Windows folder, not the user's temp path.
			return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "temp");
        }

        /// <summary>
        /// Dispose is idempotent, so running it from the finalizer after an explicit Dispose does
        /// nothing.
        /// </summary>
        ~DravaViaAPI()
        {
            Dispose();
        }
        public void Dispose()
        {
            // _disposing also silences RaiseSignal, so no signals are raised after this point.
            if (_disposing) return;
            _disposing = true;

            Disconnect();
            // Stops this client's request queue, waiting up to two seconds for each worker thread.
            requester.Stop();
        }

		/// <summary>
		/// The "versions" and "md5" objects are turned into NameValueCollections, and an empty
		/// collection stands in for a missing one. Without onready the reply is ignored.
		/// </summary>
		public void Ping(bool get_versions, PingReadyDelegate onready)
		{
			CallApi("auth/ping", MkArgs("get_versions", get_versions), (json) =>
			{
				if (onready == null) return;
				var rawVersions = Generics.Get<JsonObject?>(json, "versions", null);
                if (rawVersions == null) rawVersions = new JsonObject();
				var versions = new NameValueCollection();
				foreach (var key in rawVersions.Keys)
					versions.Put(key, rawVersions[key].ToString());

				var rawMd5 = Generics.Get<JsonObject?>(json, "md5", null);
				if(rawMd5 == null) rawMd5 = new JsonObject();
				var md5 = new NameValueCollection();
				foreach (var key in rawMd5.Keys)
					md5.Put(key, rawMd5[key].ToString());

				onready(versions, md5);
			}, false);
		}

		/// <summary>
		/// Counts live threads per creation site, keyed by the name that _increaseThreadCounter
		/// builds.
		/// </summary>
		private static Dictionary<String, int> _threadCounter = new Dictionary<string, int>();
		public static Dictionary<String, int> ThreadCounter  { get { return _threadCounter; } }
        private static String _increaseThreadCounter(StackTrace st)
        {
            // Frame 1 is the method that called MakeThread. The StackTrace is created without file
            // information, so the name always ends in " (:0)".
            var frame = st.GetFrame(1);
            var name = frame.GetMethod()!.ReflectedType?.ToString() + "." + frame.GetMethod()!.Name + " (" + frame.GetFileName() + ":" + frame.GetFileLineNumber() + ")";
            lock (_threadCounter)
            {
                if (_threadCounter.ContainsKey(name))
                    _threadCounter[name]++;
                else
                    _threadCounter[name] = 1;
            }
            return name;
        }
        /// <summary>
        /// The count goes up when the thread is created, even if it is never started, and down when
        /// its method ends either way. Threads are background threads, so they do not keep the
        /// process alive. Exceptions are traced and not rethrown.
        /// </summary>
        public static Thread MakeThread(ThreadStart method)
        {
            String name = _increaseThreadCounter(new StackTrace());
            Thread t = new Thread(() =>
            {
                try
                {
                    method();
                    lock (_threadCounter) // no Get/Set/... here for performance reasons
                        _threadCounter[Thread.CurrentThread.Name]--;
                }
                catch (Exception ex)
                {
                    lock (_threadCounter) _threadCounter[name]--; 
                    if (!(ex is ThreadAbortException))
                    {
                        Trace.WriteLine(ex, "MakeThread Exception");
                        if (ex.InnerException != null)
                            Trace.WriteLine(ex.InnerException, "MakeThread InnerException");
                    }
                }
            });
            t.IsBackground = true;
            t.Name = name;
            t.SetApartmentState(ApartmentState.STA);
            return t;
        }

        /// <summary>
        /// Same counting and exception handling as the ThreadStart overload. The argument passed to
        /// Start is handed on to method.
        /// </summary>
        public static Thread MakeThread(ParameterizedThreadStart method)
        {
            String name = _increaseThreadCounter(new StackTrace());
            Thread t = new Thread(o =>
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
            });
            t.IsBackground = true;
            t.Name = name;
            t.SetApartmentState(ApartmentState.STA);
            return t;
        }

        #region Internal request queue

        /// <summary>
        /// Priority queues of pending API requests served by ten polling worker threads. A static
        /// field keeps the current queue, and Init replaces it.
        /// </summary>
        private class RequestQueue
        {
            private static RequestQueue Instance;
            private CancellationTokenSource? cancellationTokenSource;

            #region Priorityqueue
            private class RqItem
            {
                public String Url { get; set; }
                public NameValueCollection Data { get; set; }
                public ApiCallSuccessDelegate Success { get; set; }
                public ApiErrorDelegate? Error { get; set; }
                public bool Caching { get; set; } = false;
                /// <summary>
                /// Stays empty unless caching is on. The worker fills it before the lookup and uses
                /// it again to store the reply.
                /// </summary>
                public string CacheKey { get; set; } = "";
            }

            /// <summary>
            /// Each priority gets its queue on first use. Adding locks the same dictionary that the
            /// workers lock while taking items.
            /// </summary>
            public void Add(ApiCallPriority prio, String relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate? error, bool caching = false)
            {
                lock(queues)
                {
                    if (!queues.ContainsKey(prio))
                        queues[prio] = new Queue<RqItem>();
                    queues[prio].Enqueue(new RqItem() { Url = relative_url, Data = data, Success = success, Error = error, Caching = caching });
                }
            }
			public void Add(String relative_url, NameValueCollection data, ApiCallSuccessDelegate success, ApiErrorDelegate? error, bool caching = false)
			{
                Add(ApiCallPriority.Normal, relative_url, data, success, error, caching);
			}

			private List<Thread> worker = new List<Thread>();
            /// <summary>
            /// A SortedDictionary enumerates keys in ascending order, so workers always check
            /// lower-valued priorities first.
            /// </summary>
            private SortedDictionary<ApiCallPriority, Queue<RqItem>> queues = new SortedDictionary<ApiCallPriority, Queue<RqItem>>();

            
            #endregion
            /// <summary>
            /// Ten workers start at once, all sharing one cancellation token source that Stop
            /// cancels.
            /// </summary>
            private RequestQueue()
            {
                cancellationTokenSource = new CancellationTokenSource();
                for (int i = 0; i < 10; i++)
                {
                    var t = DravaViaAddon.MakeThread(Work);
                    t.Start();
                    worker.Add(t);
                }
            }

            /// <summary>
            /// Static and shared by every queue. Replies are kept for the life of the process,
            /// since nothing shown removes them.
            /// </summary>
            private static Dictionary<string, JsonObject> cache = new Dictionary<string, JsonObject>();
			public static RequestQueue Init()
            {
                if (Instance != null)
                    Instance.Stop();
                Instance = new RequestQueue();
                return Instance;
            }

            /// <summary>
            /// Cancels the token, waits up to two seconds for each worker, logs the ones that are
            /// still running, and then disposes the token source.
            /// </summary>
            public void Stop()
            {
                cancellationTokenSource?.Cancel();
                foreach (var t in worker)
                {
					if (!t.Join(TimeSpan.FromSeconds(2)))
						DravaViaAPI.Instance?.RaiseLog($"Worker-Thread {t.ManagedThreadId} konnte nicht sauber beendet werden.");
				}
				worker.Clear();
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
			}

            private void Work()
            {
                try
                {
                    // Each pass takes one item from the first non-empty priority. When nothing is
                    // queued, the worker waits 50 ms, or less if the token is cancelled.
                    while (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        RqItem? item = null;
                        lock (queues)
                        {
                            foreach (var key in queues.Keys)
                            {
                                if (queues[key].Count > 0)
                                {
                                    item = queues[key].Dequeue();
                                    break;
                                }
                            }
                        }

                        if (item == null)
                        {
                            try
                            {
                                cancellationTokenSource.Token.WaitHandle.WaitOne(50);
                                continue;

                            }
                            catch (ObjectDisposedException)
                            {
                                // The token source is disposed by Stop, so a worker that outlives
                                // the join ends here.
                                break;
                            }
                        }

						if (item.Caching)
                        {
                            // The key is the URL followed by each key and value pair, without
                            // separators. For example, numbers/info with number=123 and country=de
                            // gives "numbers/infonumber123countryde".
                            item.CacheKey = item.Url;
                            foreach (String key in item.Data.Keys)
                            {
                                item.CacheKey += key + item.Data[key];
                            }

                            JsonObject? cached;
                            lock (cache)
                                cache.TryGetValue(item.CacheKey, out cached);
                            if (cached != null)
                            {
                                // A cached reply skips the request entirely. If the success
                                // delegate throws on it, the request is sent normally.
                                try
                                {
                                    item.Success(cached);
                                    continue;
                                }
                                catch { }
                            }
                        }

                        // The "log_api_calls" setting logs each request with the password value
                        // masked.
                        if (DravaViaAPI.Instance.Settings.AsBool("log_api_calls", false))
							DravaViaAPI.Instance.RaiseLog("URL: " + item.Url + ", Data: " + String.Join(", ", item.Data.AllKeys.Select(key => key + "=" + (key == "password" ? "***" : item.Data[key]))));

						var content = "";
						try
						{
							using (var request = new HttpRequestMessage(HttpMethod.Post, DravaViaAPI.ApiUrl + item.Url))
							{
								string auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(DravaViaAPI.Instance.ClientKey + ":" +  DravaViaAPI.Instance.SessionKey));
								request.Headers.TryAddWithoutValidation("Authorization", "Basic " + auth);

								request.Content = DravaViaAPI.CreateFormContent(item.Data);

                                String raw;
                                // The request runs synchronously on this worker thread, so each
                                // worker handles one call at a time.
                                using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                                {
									response.EnsureSuccessStatusCode();
									var rawBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
									raw = Encoding.UTF8.GetString(rawBytes);
                                }

                                var regex = new Regex("^[^{\\[]*");
							    content = regex.Replace(raw, "");
							    var json = SimpleJson.DeserializeObject(content) as JsonObject;
							    if (DravaViaAPI.Instance.Settings.AsBool("log_api_calls", false))
								    DravaViaAPI.Instance.RaiseLog("Response to " + item.Url + ": " + json);

							    if (json != null)
							    {
								    // Error replies go to HandleApiErrorResponse and are never
								    // cached. Other replies are cached only when a cache key was
								    // set.
								    if (Generics.Get<String>(json, "state", "ok") == "err")
                                    {
									    DravaViaAPI.Instance.HandleApiErrorResponse(item.Url, json);
                                    }
                                    else
                                    {
                                        if (item.CacheKey != "")
                                            lock (cache)
                                                cache[item.CacheKey] = json;
								    }
							    }
							    // The success delegate also receives error replies, and null when
							    // the body is not a JSON object, so callbacks check "state"
							    // themselves.
							    item.Success(json);
							}
						}
                        catch (SerializationException ex)
                        {
                            DravaViaAPI.Instance.RaiseLog("Invalid JSON: " + content);
                            DravaViaAPI.Instance.RaiseApiError(item.Url, ex, item.Error);
                        }
						catch (Exception ex)
						{
							DravaViaAPI.Instance.RaiseApiError(item.Url, ex, item.Error);
                        }
					}
                }
                catch (OperationCanceledException) { }
            }
        }
        #endregion
    }
}
