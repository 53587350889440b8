/*
 * Shows a top-most window that does not take focus and holds a WebView2 browser. The browser loads
 * the service's monitor page for the current session, and that page can resize the window or open
 * web links through web messages. Go creates a shared browser environment once, passing on the
 * system proxy, then attaches it, sets cookies and navigates. Completed initialization locks down
 * the browser settings, and a finished navigation makes the window visible. If WebView2 cannot
 * start, an error control replaces the browser. Window position and size come from PMSettings on
 * load and are saved on close.
 */
using Microsoft.Web.WebView2.Core;
using DravaVia.API;
using DravaVia.API.Data;
using DravaVia.Global;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DravaVia
{
    public partial class MonitorForm : Form
    {
        /// <summary>
        /// Built in the constructor as product name|lower-case executable file name|version, and
        /// used both as the browser user agent and as a cookie value.
        /// </summary>
        private string UserAgent = "";
        /// <summary>
        /// Set once the error control has replaced the browser, so the initialization failure is
        /// logged only the first time.
        /// </summary>
        private bool webView2Missing = false;
        private PMSettings settings;
        /// <summary>
        /// Static, so every MonitorForm shares one environment and its WebView user data folder;
        /// only the first Go creates it, and the proxy found then applies to all later windows.
        /// </summary>
        private static CoreWebView2Environment webView2Environment = null;

        public MonitorForm()
        {
            InitializeComponent();

            UserAgent = Application.ProductName + "|" + Path.GetFileName(Application.ExecutablePath).ToLower() + "|" + Application.ProductVersion;

            html.CoreWebView2InitializationCompleted += Html_CoreWebView2InitializationCompleted;
            html.NavigationCompleted += Html_NavigationCompleted;
            // Creating the handle without showing lets the form exist hidden until a page has
            // loaded.
            if (!IsHandleCreated)
                CreateHandle();
        }

        private void Html_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The window appears only after a navigation finishes, not when Go is called.
            if (!Visible)
                Show();
        }

        private void WebView2_Missing()
        {
            webView2Missing = true;
            var ctrl = new Global.CallNotificationError(null, null, null);
            ctrl.Dock = DockStyle.Fill;
            // The browser control is taken out so the error control fills the form alone.
            Controls.Remove(html);
            Controls.Add(ctrl);
            Show();
        }


        private async void Html_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A null CoreWebView2 here means initialization failed, and e.InitializationException
            // carries the reason that gets logged.
            if (html.CoreWebView2 == null)
            {
                if (!webView2Missing)
                    Log.Write($"CoreWebView2 missing. Error: {e.InitializationException.Message}");
                WebView2_Missing();
                return;
            }
            // Subscribed only once the core exists; the settings below remove the status bar,
            // shortcuts, context menus, dialogs, autofill, zoom and dev tools from the page.
            html.WebMessageReceived += Html_WebMessageReceived;
            html.CoreWebView2.Settings.UserAgent = UserAgent;
            html.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            html.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            html.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            html.CoreWebView2.Settings.IsStatusBarEnabled = false;
            html.CoreWebView2.Settings.IsZoomControlEnabled = false;
            html.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            html.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            html.CoreWebView2.Settings.IsWebMessageEnabled = true;
            html.DefaultBackgroundColor = Color.Transparent;
            html.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            html.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
            html.CoreWebView2.Settings.AreDevToolsEnabled = false;
            html.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }

        public void ShowMe()
        {
            Go();
        }

        public async void Go()
        {
            // The page URL carries the session and client keys from DravaViaAPI in its query
            // string.
            string url = $"https://{DravaViaAPI.Instance.Server}/notify/monitor/?session_key={DravaViaAPI.Instance.SessionKey}&client_uid={DravaViaAPI.Instance.ClientKey}";
            string userDataFolder = Path.Combine(DravaViaProgram.DataFolder, "WebView");

            try
            {
                if (webView2Environment == null) {
                    var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
                    var proxy = WebRequest.DefaultWebProxy;
                    // When the system proxy routes this URL, its host and port go to the browser
                    // process as a --proxy-server argument; a bypassed URL comes back from
                    // GetProxy unchanged and adds nothing.
                    if (proxy != null) {
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                        var uri = new Uri(url);
                        var proxyUri = proxy.GetProxy(uri);
                        if (proxyUri != uri) {
                            options.AdditionalBrowserArguments = $"--proxy-server=\"{proxyUri.Host}:{proxyUri.Port}\"";
                        }
                    }
                    webView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                }
                // Attaching raises CoreWebView2InitializationCompleted, whose handler applies the
                // browser settings.
                await html.EnsureCoreWebView2Async(webView2Environment);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException stops Go before navigation; any other exception is
                // logged and Go still goes on to set Source.
                Log.Write(ex);
                return;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Both cookies are set only when the core exists and are scoped to the API server's
            // root path.
            if (html.CoreWebView2 != null)
            {
                html.CoreWebView2.Settings.UserAgent = UserAgent;
                html.CoreWebView2.CookieManager.AddOrUpdateCookie(html.CoreWebView2.CookieManager.CreateCookie("hosting-app", "winclient|" + RuntimeInformation.OSDescription.Trim(), DravaViaAPI.Instance.Server, "/"));
                html.CoreWebView2.CookieManager.AddOrUpdateCookie(html.CoreWebView2.CookieManager.CreateCookie("useragent", UserAgent, DravaViaAPI.Instance.Server, "/"));
                // The built-in error page is shown only while the log_api_calls setting is on.
                html.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = DravaViaAPI.Instance.Settings.AsBool("log_api_calls", false);
            }

            html.Source = new Uri(url);
        }

        /// <summary>
        /// The window is shown without taking focus from the active application.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        private void Html_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var obj = SimpleJson.DeserializeObject<JsonObject>(e.WebMessageAsJson);
            // Only messages named callBrowserHostFunc are acted on; funcname picks the action and
            // param to param3 carry its arguments as strings, empty when absent.
            if (Generics.Get<string>(obj, "name", "") == "callBrowserHostFunc")
            {
                string name = Generics.Get<string>(obj, "funcname", "");
                string param = Generics.Get<string>(obj, "param", "");
                string param2 = Generics.Get<string>(obj, "param2", "");
                string param3 = Generics.Get<string>(obj, "param3", "");
                switch (name)
                {
                    case "resize":
                        int h = 0, w = 0;
                        // Each value that fails to parse keeps the current size: param "300" with
                        // param2 "x" gives height 300 and the current width.
                        if (!int.TryParse(param, out h)) h = Height;
                        if (!int.TryParse(param2, out w)) w = Width;
                        Size = new Size(w, h);
                        break;
                    case "openurl":
                        Uri target;
                        // Only absolute http or https addresses are opened, through the system's
                        // default handler for them.
                        if (Uri.TryCreate(param, UriKind.Absolute, out target) && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                            Process.Start(param);
                        break;
                }
            }
            else
            {
                Log.Write($"Unhandled message: {e.WebMessageAsJson}");
            }
        }

        private void ConsoleMessage(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (e != null && e.ParameterObjectAsJson != null)
            {
                Log.Write($"ConsoleMessage:{e.ParameterObjectAsJson}");
            }
        }

        private void onForm_Shown(object sender, EventArgs e)
        {
            // Unsubscribes itself so the check runs for the first Shown event only.
            Shown -= onForm_Shown;
            if (webView2Missing)
                WebView2_Missing();
        }

        private void MonitorForm_Load(object sender, EventArgs e)
        {
            settings = PMSettings.Load();
            this.Left = settings.Monitor_X;
            this.Top = settings.Monitor_Y;
            this.Width = settings.Monitor_W;
            this.Height = settings.Monitor_H;
            // The stored int is cast straight back to FormWindowState, as SaveMonitorFormState
            // stored it.
            this.WindowState = (FormWindowState)settings.Monitor_WindowState;
        }

        private void MonitorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Reloads settings from disk instead of reusing the copy read at load; visible is
            // stored as true for any close the user did not start.
            PMSettings.Load().SaveMonitorFormState(this, e.CloseReason != CloseReason.UserClosing);
        }
    }
}
