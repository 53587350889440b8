/*
 * Starts the client: it sets up a log file, refuses to run outside an interactive session except
 * on Mono, repairs settings and waits for other instances, then either runs the main form or
 * leaves it to the first running instance. Failures in RepairSettings and AwaitOthers are logged
 * without stopping startup, and unhandled UI-thread and domain exceptions go to the log. The first
 * instance also watches the program folder for an "updating" file. When it appears, a hidden
 * cmd.exe loop is launched that restarts the program once the file is gone, and the current
 * process kills itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DravaVia.Global;

namespace DravaVia {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            var cmdLine = new DravaViaCommandLine();
            DravaViaProgram.SetLogfile(Path.Combine(Path.GetTempPath(), "DravaVia.log"), 5);

            if (args.Length > 0)
                Log.Write("Arguments: '" + String.Join("' '", args) + "'");

            // Type.GetType finds Mono.Runtime only when running on Mono, where the interactive
            // check is skipped.
            if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null) {
                Log.Write($"Client needs UserInteractive mode. Closing.");
                return;
            }
            try {
                DravaViaProgram.RepairSettings();
            } catch (Exception ex) {
                Log.Write("RepairSettings Exception: ", ex);
            }
            try {
                DravaViaProgram.AwaitOthers();
                Log.Write($"No others to wait for (or killed)");
            } catch (Exception ex) {
                Log.Write("AwaitOthers Exception: ", ex);
            }
            try {
                AboutForm mainForm;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // CatchException sends UI-thread exceptions to the ThreadException handler
                    // instead of the default error dialog.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException += Application_ThreadException;
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
                    mainForm = new AboutForm();
                var sif = new SingleInstanceController(mainForm, Environment.GetCommandLineArgs());
                // Only the first instance sets up the update watcher, the main form and the
                // message loop.
                if (sif.First) {
                    // Watches only for a file named exactly "updating" in the executable's folder.
                    FileSystemWatcher fsw = new FileSystemWatcher(Path.GetDirectoryName(Application.ExecutablePath), "updating");
                    fsw.Created += fsw_Created;
                    fsw.EnableRaisingEvents = true;
                    DravaViaProgram.MainForm = mainForm;
                    CallNotification.ClearCache();
                    // Start is called before Application.Run begins the message loop.
                    mainForm.Start();
                    Application.Run(mainForm);
                } else {
                    Log.Write("Handed control over to first instance");
                }
            } catch (Exception ex) {
                Log.Write("DravaVia.Main Exception: ", ex);
            }
        }


        #region Updates
        private static void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
        }

        private static void fsw_Created(object sender, FileSystemEventArgs e)
        {
            // The hidden shell checks for the updating file up to 20 times, 3 seconds apart (about
            // a minute at most), and runs DravaVia.exe /updated as soon as it is gone; if it never
            // goes, nothing is restarted.
            string cmd = "CD /d \"" + Path.GetDirectoryName(Application.ExecutablePath) + "\" & for /l %N in (1,1,20) do IF EXIST \"updating\" (TIMEOUT /t 3 /nobreak >NUL) ELSE (DravaVia.exe /updated & exit)";

            Log.Write($"Update detected, starting updater");

            try {
                Process.Start(new ProcessStartInfo() {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + cmd + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath)
                });
                // Waits one second after launching the shell, before this process kills itself.
                Thread.Sleep(1000);
            } 
            catch (Exception ex) {
                Log.Write(ex);
            }

            try {
                // The tray icon is hidden before the kill, because a killed process cannot remove
                // it; any failure here is ignored.
                if (DravaViaProgram.MainForm is AboutForm)
                    ((AboutForm)DravaViaProgram.MainForm).HideTrayIcon();
            } 
            catch {
            }
            // Kill ends the process at once, without form closing or disposal.
            Process.GetCurrentProcess().Kill();
        }
        #endregion

        #region Exceptions

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Each shape of the event is logged differently: null arguments, an Exception, a null
            // object, or any other thrown object.
            if (e == null) { Log.Write($"UnhandledException NULL"); return; }
            if (e.ExceptionObject is Exception) { Log.Write($"UnhandledException ", e.ExceptionObject as Exception); return; }
            if (e.ExceptionObject == null) { Log.Write($"UnhandledException e.NULL"); return; }
            Log.Write(e.ExceptionObject);
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Log.Write(e.Exception);
        }
        #endregion
    }
}
