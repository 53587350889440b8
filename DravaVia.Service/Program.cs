/*
 * Entry point of the Windows service executable, with two paths. When started interactively, it
 * only installs or uninstalls itself through ManagedInstallerClass, and only for administrators.
 * When started by the service controller, it sets up logging, runs the settings repair, hooks the
 * AppDomain exception events and then blocks in ServiceBase.Run until the service stops.
 */
using DravaVia.Global;
using System;
using System.Configuration.Install;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.ServiceProcess;

namespace DravaVia.Service {

    /// <summary>
    /// Instructions to un-/install as a service
    ///
    /// 1. Compile the service exe. The output path should not contain spaces
    /// 2. Open an elevated command-prompt (Run As Administrator)
    /// 3. (un-)install like this:
    /// cd \Windows\Microsoft.NET\Framework\v4.0.30319
    /// installutil [\path\to\Debug\DravaVia.Service.exe]
    /// OR installutil /u [\path\to\Debug\DravaVia.Service.exe]
    /// </summary>
    static class Program {
        /// <summary>
        /// The name of the service
        /// </summary>
        public static string ServiceName = "DravaVia";

        /// <summary>
        /// The main entry point for the service
        /// </summary>
        [MTAThread]
        public static void Main(string[] args) {
            // UserInteractive is false when the service controller starts the process, so this
            // branch only handles install and uninstall and never runs the service.
            if (Environment.UserInteractive) {
                var isAdmin = (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
                    .IsInRole(WindowsBuiltInRole.Administrator);
                if (!isAdmin) {
                    Console.WriteLine("This is a Service executable.");
                    Console.WriteLine("Please only use to un-/install the service.");
                    Console.WriteLine("Please run as administrator.");
                    return;
                }

                // Arguments are concatenated without separators and stripped of slashes and
                // dashes, so "-install" becomes "install" and "/u" becomes "u". "/u x" becomes
                // "ux" and matches nothing.
                var arg = string.Join("", args).Trim().Trim('/', '-');
                if (arg == "i" || arg == "install")
                    ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                else if (arg == "u" || arg == "uninstall")
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                // Returns whether or not an argument matched, so empty or unknown arguments do
                // nothing.
                return;
            }

            // The log goes to the temp directory of the account the service runs under.
            DravaViaProgram.SetLogfile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DravaVia.Service.log"), 5);

            try {
                // A failure here is logged and startup continues anyway.
                DravaViaProgram.RepairSettings();
            }
            catch(Exception ex) {
                Log.Write("RepairSettings Exception: ", ex);
            }

            try {
                // The handlers are registered before ServiceBase.Run so that failures during the
                // service's lifetime are logged.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

                // ServiceBase.Run blocks until the service stops, and only then is "Shutdown"
                // logged.
                ServiceBase.Run(new DravaViaService());
                Log.Write("Shutdown");

            }
            catch (Exception ex) {
                Log.Write("DravaViaService.Main Exception: ", ex);
            }
        }

        static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e) {
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            if (e == null) {
                Log.Write("UnhandledException NULL");
                return;
            }

            // The null cases are checked before the type so that a null object is not silently
            // skipped.
            if (e.ExceptionObject is Exception) {
                Log.Write("UnhandledException ", e.ExceptionObject as Exception);
                return;
            }

            if (e.ExceptionObject == null) {
                Log.Write("UnhandledException e.NULL");
                return;
            }

            // A thrown object that is not an Exception is logged through the plain object
            // overload.
            Log.Write(e.ExceptionObject);
        }
    }
}
