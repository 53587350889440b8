/*
 * Base class for add-ons, covering their identity, lifecycle and helpers. InitStage1 reads the
 * identifier, title and version from the add-on assembly, and InitStage2 must follow because it
 * relies on those values. Once the API is connected, InitStage2 fetches the add-on's record,
 * builds its settings, works out whether it was just installed or updated, and runs the first-run
 * or update hook and then OnInit on a background thread. It raises Initialized at the end, or
 * Invalid if the server returns no settings. Start, Stop and Uninstall wrap the abstract hooks and
 * track isRunning. Other helpers keep a per-user data folder, moving files into it from the
 * assembly folder, and create threads that are counted by the place that created them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Collections.Specialized;
using System.Security.Cryptography;

namespace DravaVia.API
{
    public abstract class DravaViaAddon
    {
        /// <summary>
        /// Holds "i" after a fresh install and "u" after an update, both set in the InitStage2
        /// callback; otherwise it stays "" and both IsFresh flags are false.
        /// </summary>
        string actuality = "";
        private bool isInitialized = false;
        private bool isRunning = false;
        private DravaViaAPI _api;
        private string identifier;
        private Version version;
        private Version onlineVersion = null;
        private string name;
        /// <summary>
        /// Set by InitStage2 and cancelled by Stop; the thread checks the token only before and
        /// after the first-run/update hook, so a hook already running is not interrupted.
        /// </summary>
        private Thread initializer = null;
        private CancellationTokenSource initializerCts = null;
        private string _avatar;
        protected DravaViaSettings settings = null;
        private bool isUpdateReady = true;
        private Dictionary<string, bool> stateBuffer = new Dictionary<string, bool>();

        public event SignalDravaViaAddonDelegate Initialized;
        public event SignalDravaViaAddonDelegate Invalid;
        public event SignalDravaViaAddonDelegate UpdateReady;
        public event CallNotifyInfoDelegate CallNotifyInfo;
        public event StartCallDelegate OnStartCall;

        public abstract void OnInit();
        public abstract void OnFirstRun();
        public abstract void OnUpdated();
        public abstract void OnSettingChanged(string name, object oldValue, object newValue);
        
        public abstract bool OnStart();
        public abstract void OnStop();

        public abstract void OnUninstall();
        public abstract void PerformTests();

        protected DravaViaAPI api { get { return _api;  } }
        public string Identifier { get { return identifier; } }
        public Version Version { get { return version; } }
        public string Name { get { return name; } }
        public bool IsRunning { get { return isRunning; } }
        public bool IsInitialized { get { return isInitialized; } }
        public bool IsFreshInstalled { get { return actuality == "i"; } }
        public bool IsFreshUpdated { get { return actuality == "u"; } }
        public bool IsUpdateReady { get { return isUpdateReady; } }

        public string VersionString { get { return version == null ? "" : version.ToString(); } }
        public string OnlineVersionString { get { return onlineVersion == null ? "" : onlineVersion.ToString(); } }

        public string Avatar
        {
            get
            {
                // Only a non-empty avatar is cached, so an add-on with no avatar looks through
                // api.Addons again on every read.
                if (string.IsNullOrEmpty(_avatar))
                {
                    // GetApiAddon reads api.Addons, so this needs InitStage2 to have set the API
                    // first.
                    var a = GetApiAddon();
                    if (a == null) return "";
                    _avatar = a.Avatar;
                }
                return _avatar;
            }
        }

        public string AssemblyName { get { return Assembly.GetAssembly(GetType()).GetName().Name; } }
        public string AddonFolder { get { var temp = new UriBuilder(System.Reflection.Assembly.GetAssembly(this.GetType()).CodeBase); string result = Path.GetDirectoryName(Uri.UnescapeDataString(temp.Path)); if (result.StartsWith("\\") && !result.StartsWith("\\\\")) { if (temp.Host != "" && !result.StartsWith("\\" + temp.Host)) result = "\\\\" + temp.Host + result; else result = "\\" + result; } return result; } }
        public string AddonDataFolder
        {
            get
            {
                // Uses a subfolder named after the current user's UserUid, created if needed. It
                // falls back to the add-on folder when there is no API, no UserUid, or the folder
                // still doesn't exist afterwards.
                string result = AddonFolder;

                if (api != null)
                {
                    if (!string.IsNullOrEmpty(api?.UserUid))
                    {
                        result = System.IO.Path.Combine(result, api.UserUid);
                        try
                        {
                            if (!System.IO.Directory.Exists(result))
                            {
                                System.IO.Directory.CreateDirectory(result);
                            }
                        }
                        catch { } // if we can't create the folder let's fall back

                        // Fall back if we can't create the folder
                        if (!System.IO.Directory.Exists(result))
                        {
                            result = AddonFolder;
                        }
                    }
                }
                return result;
            }
        }

        public bool UpdateAvailable { get { if (onlineVersion == null) return false; return onlineVersion.CompareTo(version) > 0; } }

        /// <summary>
        /// If several attributes of a kind exist, the last one enumerated wins; if one is absent,
        /// the field stays null.
        /// </summary>
        internal void InitStage1(System.Reflection.Assembly a)
        {
            foreach (object o in a.GetCustomAttributes(true))
            {
                if (o is GuidAttribute)
                    identifier = (o as GuidAttribute).Value;
                else if (o is AssemblyTitleAttribute)
                    name = (o as AssemblyTitleAttribute).Title;
            }
            version = a.GetName().Version;
        }

        internal void InitStage2(DravaViaAPI api)
        {
            _api = api;
            // All of this is deferred until the API reports a connection, so nothing here runs
            // synchronously.
            _api.WhenConnected(delegate
            {
                _api.CallApi("addons/get", DravaViaAPI.MkArgs("identifier", Identifier), delegate (JsonObject res)
                {
                    // check for an online version
                    if (res.ContainsKey("version")) onlineVersion = new Version(res["version"].ToString());

                    // if the identifier is valid, there should be a setting block associated with it
                    if (res.ContainsKey("settings"))
                    {
                        // retieve the settings & define callback function
                        settings = new DravaViaSettings("addons", Identifier, "identifier");
                        settings.Init(_api);
                        settings.SetAllValues(res["settings"] as JsonObject);
                        // Subscribed only after the initial values are loaded, so any Changed
                        // raised during SetAllValues does not reach OnSettingChanged.
                        settings.Changed += OnSettingChanged;

                        // update the version number
                        string current = settings.AsString("installed_version", "");

                        // if it doesn't match we can hopefully update it
                        if (current != this.version.ToString())
                        {
                            actuality = (current == "") ? "i" : "u";
                            // Storing the current version means the next start finds a match and
                            // runs neither OnFirstRun nor OnUpdated.
                            settings["installed_version"] = this.version.ToString();
                        }

                        
                        // start the initializer
                        initializerCts = new CancellationTokenSource();
                        // The thread is not a plain one: MakeThread counts it by its creation site
                        // and logs any exception. The order matters, because OnInit runs only
                        // after the install or update hook, and isInitialized is set before
                        // Initialized fires, on this background thread.
                        initializer = MakeThread(() =>
                        {
                            // abort method overloads are now not supported
                            if (initializerCts.Token.IsCancellationRequested) return;

                            if (IsFreshInstalled) OnFirstRun();
                            else if (IsFreshUpdated) OnUpdated();

                            if (initializerCts.Token.IsCancellationRequested) return;

                            OnInit();
                            this.isInitialized = true;

                            if (Initialized != null) Initialized(this);
                        });
                        initializer.Start();
                    }
                    else // if it's not a known addon we can't support it!
                    {
                        // Reached when the response has no "settings" block; no initializer thread
                        // is started, so the add-on never becomes initialized.
                        Trace.WriteLine("'" + Name + "' not authorized: " + res);
                        if (Invalid != null) Invalid(this);
                    }

                }, false);
            });
        }
        public DravaVia.API.Data.Message MakeMessage(string type, string role, string message = "", string details = "", bool sticky = false)
        {
            // ensure this message has our Identifier
            string idPrefix = this.Identifier + "_";
            // With Identifier "abc", the role "sync" becomes "abc_sync", while "abc_sync" stays as
            // it is; ResolveMessage applies the same rule, so both address the same role.
            if (!role.StartsWith(idPrefix)) role = idPrefix + role;
            
            this.Log("MakeMessage: " + type + ", " + role + ", " + message);
            return DravaVia.API.Data.Message.Make(type, role).setMessage(message).setDetails(details).setSticky(sticky);
        }
        public void ResolveMessage(string type, string role)
        {
            // ensure this message has our Identifier
            string idPrefix = this.Identifier + "_";
            if (!role.StartsWith(idPrefix)) role = idPrefix + role;
            
            DravaVia.API.Data.Message.Make(type, role).Resolve();
        }

        internal void Start()
        {
            try
            {
                // OnStart's bool result is not checked; isRunning becomes true whenever OnStart
                // returns. If it throws, the exception is logged and isRunning keeps its old
                // value.
                if (!isRunning) OnStart();
                isRunning = true;
            }
            catch (Exception e) { this.Log(e); }
        }
        internal void Stop()
        {
            try
            {
                // Cancelling only signals the token and does not wait for the initializer thread,
                // which may still call OnInit after OnStop has run.
                if (initializer != null)
                {
                    if (initializer.IsAlive)
                    {
                        initializerCts?.Cancel(); // we want to end this early
                    }
                }

                // OnStop runs only if Start succeeded earlier, so repeated Stop calls run it once.
                if (isRunning) OnStop();
                isRunning = false;
            }
            catch (Exception e) { this.Log(e); }
        }
        internal void Uninstall()
        {
            // Unlike Stop, this calls OnStop whatever isRunning is, catches nothing and leaves
            // isRunning unchanged.
            OnStop();
            OnUninstall();
        }
        internal void SettingChanged(string name, object oldValue, object newValue)
        {
            // Remote changes that arrive before InitStage2 has built the settings are dropped.
            if (settings != null) settings.RemotelyChangedValue(name, oldValue, newValue);
        }

        public void Log(object value)
        {
            if (value != null)
            {
                Type t = value.GetType();
                // A reference type whose ToString still returns its type name gets its JSON form
                // appended; if serialization fails, the plain name is logged.
                if (!t.IsValueType && value.ToString() == t.FullName)
                {
                    try { value = value.ToString() + "=" + SimpleJson.SerializeObject(value); } catch { } // don't care!
                }
            }
            // The category is the add-on name without the "DravaVia" prefix. For example,
            // "DravaVia.Foo" becomes "Foo".
            Trace.WriteLine(value, Name.Replace("DravaVia.", "").Replace("DravaVia", "").Trim());
        }
        protected void ReportCallNotifyInfo(Data.Call call, CallNotifyInfo info)
        {
            if (CallNotifyInfo != null) CallNotifyInfo(call, info);
        }

        public virtual void OnAddonAction(string action, Data.ActionArguments arguments) {
        }
        public virtual void OnSyncReady(bool isWinner, string reason) { } // addons may want to take action on a sync being ready.

        public static Dictionary<string, int> ThreadCounter { get { return _threadCounter; } }
        /// <summary>
        /// Maps a creation site to the number of its threads not yet finished. The count rises when
        /// MakeThread is called, not when the thread starts, and falls when the body returns or
        /// throws.
        /// </summary>
        private static Dictionary<string, int> _threadCounter = new Dictionary<string, int>();
        private static string _increaseThreadCounter(StackTrace st)
        {
            // Frame 0 is MakeThread, since the StackTrace is built there, so frame 1 is its
            // caller. The file name and line may be empty or 0 without debug symbols.
            StackFrame fr = st.GetFrame(1);
            string name = fr.GetMethod().ReflectedType + "." + fr.GetMethod().Name + " (" + fr.GetFileName() + ":" + fr.GetFileLineNumber() + ")";
            lock (_threadCounter)
            {
                if (!_threadCounter.ContainsKey(name)) _threadCounter[name] = 1;
                else _threadCounter[name]++;
            }
            return name;
        }
        public static Thread MakeThread( ThreadStart method )
        {
            string name = _increaseThreadCounter(new StackTrace());
            Thread result = new Thread(delegate()
            {
                try
                {
                    method.Invoke();  // do your work here...
                    // Thread.CurrentThread.Name is the same key as name, because it is assigned
                    // below before the thread is returned.
                    lock (_threadCounter) { _threadCounter[Thread.CurrentThread.Name]--; }
                } catch (Exception e)
                {
                    lock (_threadCounter) { _threadCounter[name]--; }
                    // Aborts still lower the counter but are not traced.
                    if (!(e is ThreadAbortException))
                    {
                        Trace.WriteLine(e, "MakeThread Exception");
                        if (e.InnerException != null) Trace.WriteLine(e.InnerException, "MakeThread InnerException");
                    }
                }
            });
            // As a background thread it doesn't keep the process alive; the apartment state must
            // be set before Start, so the thread is returned unstarted and the caller starts it.
            result.IsBackground = true;
            result.Name = name;
            result.SetApartmentState(ApartmentState.STA);
            return result;
        }
        public static Thread MakeThread( ParameterizedThreadStart  method)
        {
            string name = _increaseThreadCounter(new StackTrace());
            // Same wrapper as the ThreadStart overload, but it passes Start's argument through and
            // uses distinct trace categories.
            Thread result = new Thread(delegate (Object o)
            {
                try
                {
                    method.Invoke(o);  // do your work here...
                    lock (_threadCounter) { _threadCounter[Thread.CurrentThread.Name]--; }
                }
                catch (Exception e)
                {
                    lock (_threadCounter) { _threadCounter[name]--; }
                    if (!(e is ThreadAbortException))
                    {
                        Trace.WriteLine(e, "MakeThreadP Exception");
                        if (e.InnerException != null) Trace.WriteLine(e.InnerException, "MakeThreadP InnerException");
                    }
                }
            });
            result.IsBackground = true;
            result.Name = name;
            result.SetApartmentState(ApartmentState.STA);
            return result;
        }

        public DravaVia.API.Data.Addon GetApiAddon()
        {
            foreach (var a in api.Addons)
            {
                if (a.Identifier == Identifier) return a;
            };
            return null;
        }

        /// <summary>
        /// A depth-first walk using an explicit stack, yielding lazily. A folder's files are
        /// yielded before its subfolders are visited, subfolders come out in reverse listing order,
        /// and folders that can't be read are skipped silently.
        /// </summary>
        public static IEnumerable<string> GetFiles(string root, string searchPattern)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count != 0)
            {
                var path = pending.Pop();
                string[] next = null;
                try
                {
                    next = Directory.GetFiles(path, searchPattern);
                }
                catch { }
                if( next != null && next.Length != 0 )
                    foreach (var file in next) yield return file;
                try
                {
                    next = Directory.GetDirectories(path);
                    foreach (var subdir in next) pending.Push(subdir);
                }
                catch { }
            }
        }


        public void RegisterString(string name, string default_value)
        {
            // Both string helpers go to the static DravaViaAPI store, so the strings are not
            // scoped to this add-on.
            DravaViaAPI.RegisterString(name, default_value);
        }
        protected string GetString(string name)
        {
            return DravaViaAPI.GetString(name);
        }

        // use this
        protected string SettingsUrl() { return "addons/settings/?identifier=" + Identifier; }
        /// <summary>
        /// Needs the API from InitStage2 for ClientKey.
        /// </summary>
        protected string DeviceSettingsUrl() { return "devices/details/?client_key=" + api.ClientKey; }
        protected string SourceSettingsUrl(Data.Source s) { return s.SettingsUrl(); }

        public void StartClientSync(int timeout = 15, string reason = "none")
        {
            // With the defaults, the call sends identifier, timeout 15 and reason "none".
            var args = DravaViaAPI.MkArgs("identifier", Identifier).Put("timeout", timeout).Put("reason", reason);
            api.CallApi("addons/startClientSync", args, false);
        }
        protected void TriggerStartCall(string number, NameValueCollection metadata)
        {
            if (OnStartCall != null) OnStartCall(number, metadata);
        }
        /// <summary>
        /// Builds one "context" entry holding {"provider": Identifier, "related_object": {"type":
        /// ..., "id": ...}}.
        /// </summary>
        protected NameValueCollection CreateOriginateMetadata(string relatedObjectType, string relatedObjectId)
        {
            JsonObject relatedObject = new JsonObject();
            relatedObject["type"] = relatedObjectType;
            relatedObject["id"] = relatedObjectId;

            JsonObject context = new JsonObject();
            context["provider"] = Identifier;
            context["related_object"] = relatedObject;

            NameValueCollection result = new NameValueCollection();
            result.Put("context", context);
            return result;
        }

        /// <summary>
        /// If the target already exists, the old copy is deleted instead of moved. Errors are
        /// logged and never thrown, so callers carry on with whatever state the files are in.
        /// </summary>
        private void migrateFile(string oldPath, string newPath)
        {
            string fileName = Path.GetFileName(oldPath);
            try
            {
                // already migrated, drop the old copy
                if (File.Exists(newPath))
                {
                    File.Delete(oldPath);
                    return;
                }
            }
            catch (Exception e) { this.Log("Unable to migrate file '" + fileName + "': " + e.Message); }

            try
            {
                File.Move(oldPath, newPath);
                this.Log("Migrated file '" + fileName + "'");
            }
            catch (Exception e) { this.Log("Unable to migrate file '" + fileName + "': " + e.Message); }
        }
        public string GetDataFile(string name)
        {
            // The returned path points into the data folder even when no file exists there yet.
            string result = Path.Combine(AddonDataFolder, name);
            // A legacy copy in the add-on folder is moved over the first time it is asked for, but
            // only when the data folder is a separate per-user folder.
            if (!File.Exists(result) && AddonDataFolder != AddonFolder)
            {
                string oldPath = Path.Combine(AddonFolder, name);
                if (File.Exists(oldPath)) migrateFile(oldPath, result);
            }
            return result;
        }
        protected string[] GetDataFiles(string pattern)
        {
            // Moves every matching file out of the add-on folder first, so the listing below
            // includes them. AddonDataFolder is recomputed, and may create the folder, on each
            // access.
            if (AddonDataFolder != AddonFolder)
            {
                foreach (var file in Directory.GetFiles(AddonFolder, pattern))
                {
                    string fileName = Path.GetFileName(file);
                    migrateFile(file, Path.Combine(AddonDataFolder, fileName));
                }
            }
            return Directory.GetFiles(AddonDataFolder, pattern);
        }
    }
}
