/*
 * Start loads PMSettings and builds the DravaViaAPI from the saved keys, or from the command
 * line's setup key and the machine name. It then wires the API's events to the log, key saving,
 * reconnecting and the tray display, loads the add-ons, runs the command line and connects last.
 * HandleCommandLine is also reached later from other threads through BeginInvoke. SaveKeys writes
 * the API's account and client keys back to PMSettings whenever the API reports new ones.
 */
using DravaVia.API;
using DravaVia.Global;
using System;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DravaVia
{
    /// <summary>
    /// The program's main form: it stays hidden behind a tray icon that follows the connection
    /// state; a double click on the icon shows it. Start creates the API and connects.
    /// </summary>
    public class AboutForm : Form
    {
        private const string ApiKey = "dravavia-windows-client";

        private readonly NotifyIcon trayIcon = new NotifyIcon();
        private readonly Label info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        /// <summary>
        /// Stays false until the tray icon is double-clicked, and never goes back to false, so
        /// until then no attempt to show the form takes effect.
        /// </summary>
        private bool allowShow = false;
        private PMSettings settings;
        private DravaViaAPI api;
        private MonitorForm monitor;
        private readonly AddonLoader addons = new AddonLoader();

        public AboutForm()
        {
            Text = "About " + Application.ProductName;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(320, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(info);
            FormClosing += AboutForm_FormClosing;

            trayIcon.DoubleClick += (sender, e) => { allowShow = true; UpdateState(); Show(); Activate(); };
            // The handle is made here although the form stays hidden. BeginInvoke needs it, both
            // for the API's state events and for command lines handed over from the pipe thread.
            if (!IsHandleCreated)
                CreateHandle();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Until allowShow is set, every request to show the form becomes a request to hide it.
            base.SetVisibleCore(allowShow && value);
        }

        private void AboutForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is turned into hiding. Closes from Application.Exit or a
            // Windows shutdown go through, so the program can still end.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        }

        public void Start()
        {
            settings = PMSettings.Load();
            var cmdLine = new DravaViaCommandLine();
            // A saved account UID wins over the command line's setup key, and a saved client name
            // over the machine name. The saved ClientUID is passed as it is, even when empty.
            api = new DravaViaAPI(ApiKey, settings.AccountUID != "" ? settings.AccountUID : cmdLine.SetupKey, settings.ClientUID, settings.ClientName != "" ? settings.ClientName : Environment.MachineName);
            api.Log += message => Log.Write(message);
            api.Registered += (account_uid, client_key) => SaveKeys();
            api.KeyChanged += client_key => SaveKeys();
            // A dropped connection and a failed attempt (next line) both call Connect again at
            // once, with no delay or limit here.
            api.DisConnected += () => api.Connect();
            api.ConnectFailed += () => api.Connect();
            // BeginInvoke runs UpdateState on the form's thread, whichever thread raises the
            // event.
            api.ConnectionStateChanged += (oldState, newState) => BeginInvoke(new Action(UpdateState));
            addons.Load(api, Path.Combine(Application.StartupPath, "Addons"));
            // On exit the add-ons are stopped before the API they use is disposed.
            Application.ApplicationExit += (sender, e) => { addons.Stop(); api.Dispose(); };
            DravaViaAPI.LoadStrings(null, settings.CurrentLanguage);
            UpdateState();
            trayIcon.Visible = true;

            if (settings.Monitor_Visible)
                ShowMonitor();
            HandleCommandLine(cmdLine);
            api.Connect();
        }

        /// <summary>
        /// Runs a command line: the program's own, and those that later starts hand over.
        /// </summary>
        internal void HandleCommandLine(DravaViaCommandLine cmdLine)
        {
            if (cmdLine.Exit)
            {
                HideTrayIcon();
                Application.Exit();
                return;
            }
            if (cmdLine.DoShowMonitor)
                ShowMonitor();
            if (cmdLine.StopService || cmdLine.RestartService)
                ControlService(cmdLine.RestartService);
            // Connects the app only when no client key is held yet. When ConnectApp's task ends,
            // whatever its result, SaveKeys stores what it got; SaveKeys does nothing while the
            // key is still empty.
            if (cmdLine.AutoConnect && api.ClientKey == "")
                api.ConnectApp().ContinueWith(result => SaveKeys());
            cmdLine.ProcessApiBased(api);
        }

        public void HideTrayIcon()
        {
            trayIcon.Visible = false;
        }

        private void SaveKeys()
        {
            if (api.ClientKey == "") return;
            // Reloads the settings so the save writes the file's current values with only these
            // two keys changed, not the copy loaded in Start.
            settings = PMSettings.Load();
            settings.AccountUID = api.AccountUid;
            settings.ClientUID = api.ClientKey;
            settings.Save();
        }

        private void ShowMonitor()
        {
            // A monitor the user has closed is disposed, so a new one is made.
            if (monitor == null || monitor.IsDisposed)
                monitor = new MonitorForm();
            monitor.ShowMe();
        }

        /// <summary>
        /// Stops the Windows service, or restarts it when it is running.
        /// </summary>
        private static void ControlService(bool restart)
        {
            try
            {
                using (var service = new ServiceController("DravaVia"))
                {
                    // A restart only touches a running service. A plain stop is tried in any
                    // state, and ServiceController.Stop throws on a service that is already
                    // stopped, which the catch logs.
                    if (restart && service.Status != ServiceControllerStatus.Running) return;
                    service.Stop();
                    // WaitForStatus throws after 30 seconds, so a service that won't stop is not
                    // restarted and the failure goes to the log.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    if (restart) service.Start();
                    Log.Write("Service " + (restart ? "restarted" : "stopped"));
                }
            }
            catch (Exception ex)
            {
                Log.Write("Service control failed: ", ex);
            }
        }

        private void UpdateState()
        {
            var state = api?.ConnectionState ?? ConnectionState.Uninitialized;
            // Connected shows the form's own icon and Delayed the paused icon. Every other state,
            // including Uninitialized before Start has built the API, shows the offline icon.
            trayIcon.Icon = state == ConnectionState.Connected ? Icon : state == ConnectionState.Delayed ? Properties.Resources.DravaVia_paused : Properties.Resources.DravaVia_offline;
            trayIcon.Text = Application.ProductName + ": " + state;
            info.Text = Application.ProductName + " " + Application.ProductVersion + Environment.NewLine + Environment.NewLine
                + (api?.UserName ?? "") + " " + (api?.UserEmail ?? "") + Environment.NewLine + state;
        }
    }
}
