/*
 * Runs one executable either as a Windows service or as its own installer. Started interactively
 * by an administrator, it reads a mode from the command-line arguments and creates and starts, or
 * stops and deletes, the service by running sc.exe. Non-admin interactive runs print a notice and
 * exit. Started by the service control manager, it sets a log file in the temp folder, tries to
 * repair settings, attaches domain exception handlers, then blocks in ServiceBase.Run until the
 * service stops.
 */
using DravaVia.Global;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using System.Security.Principal;


namespace DravaVia.Service
{
    internal static class Program
    {
    	public static String ServiceName = @"DravaVia";

    	[MTAThread]
        public static void Main(string[] args)
        {
			if (Environment.UserInteractive)
			{
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

				if (!isAdmin)
				{
					Console.WriteLine("This is a Service executable.");
					Console.WriteLine("Please only use to un-/install the service.");
					Console.WriteLine("Please run as administrator.");
					return;
				}

				// All arguments are joined without separators, trimmed of surrounding slashes and
				// dashes, and lowercased, so "/I", "-install" and "--Install" all select install.
				// An unknown or empty mode does nothing.
				var mode = string.Concat(args).Trim().Trim('/', '-').ToLowerInvariant();
				switch (mode)
				{
					case "i":
					case "install":
						InstallService();
						break;

					case "u":
					case "uninstall":
						UninstallService();
						break;

					default:
						break;
				}
				return;
			}

            DravaViaProgram.SetLogfile(Path.Combine(Path.GetTempPath(), @"DravaVia.Service.log"), 5);

            // A failure here is only logged, so the service still starts.
            try
			{
				DravaViaProgram.RepairSettings();
			}
			catch (Exception ex)
			{
				Log.Write(@"RepairSettings Exception: ", ex);
			}

			try
			{
			    // The handlers are attached before Run, so exceptions raised while the service is
			    // running reach the log.
			    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			    AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

			    ServiceBase.Run(new DravaViaService());

			    Log.Write(@"Shutdown");
            }
            catch (Exception ex)
            {
                Log.Write(@"DravaViaService.Main Exception: ", ex);
            }
        }

		private static void InstallService()
		{
			var location = Assembly.GetExecutingAssembly().Location;
			// The tripled quotes give sc.exe a quoted path, so a location with spaces stays one
			// binPath value. sc.exe expects a space after each "name=".
			RunScCommand($"create \"{ServiceName}\" binPath= \"\"\"{location}\"\"\" start= auto DisplayName= \"{ServiceName}\"");
			RunScCommand($"start \"{ServiceName}\"");
		}

		private static void UninstallService()
		{
			// Exit codes are not checked, so delete is attempted even when stop fails, for example
			// because the service is not running.
			RunScCommand($"stop \"{ServiceName}\"");
			RunScCommand($"delete \"{ServiceName}\"");
		}

		private static int RunScCommand(string arguments)
		{
			using var process = Process.Start(new ProcessStartInfo
			{
				FileName = "sc.exe",
				Arguments = arguments,
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});

			var stdout = process.StandardOutput.ReadToEnd();
			var stderr = process.StandardError.ReadToEnd();
			process.WaitForExit();

			// Output and error text are logged only when not blank. The exit code is returned but
			// not used by the callers.
			if (!string.IsNullOrWhiteSpace(stdout))
			{
				Log.Write(stdout);
			}

			if (!string.IsNullOrWhiteSpace(stderr))
			{
				Log.Write(stderr);
			}

			return process.ExitCode;
		}

        private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e == null)
            {
                Log.Write("UnhandledException NULL");
                return;
            }
            
            // Exception objects are logged with their details. A thrown object that is not an
            // Exception falls through to the plain log call at the end.
            if (e.ExceptionObject is Exception)
            {
                Log.Write("UnhandledException ", e.ExceptionObject as Exception);
                return;
            }

            if (e.ExceptionObject == null)
            {
                Log.Write("UnhandledException e.NULL");
                return;
            }

            Log.Write(e.ExceptionObject);
        }
    }
}
