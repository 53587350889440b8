using System.Configuration;
using System.Diagnostics;
using System.IO.Compression;

namespace DravaVia.Global;

/// <summary>
/// What the tray program and the service share at start-up: the log, the settings repair, the
/// update hand-over, and the per-user data folder.
/// </summary>
public static class DravaViaProgram
{
	private static string _logfile = "";
	private static int _keep;

	/// <summary>
	/// The form that the program runs.
	/// </summary>
	public static Form? MainForm { get; set; }

	/// <summary>
	/// The per-user folder that holds settings.json and the WebView data, made on first use.
	/// </summary>
	public static string DataFolder => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DravaVia")).FullName;

	/// <summary>
	/// Starts the log at path; the logs of the last keep starts stay beside it as name.1.ext (the
	/// newest) to name.keep.ext.
	/// </summary>
	public static void SetLogfile(string path, int keep)
	{
		_logfile = path;
		_keep = keep;
		try
		{
			File.Delete(Rotated(keep));
			for (var i = keep - 1; i >= 1; i--)
			{
				if (File.Exists(Rotated(i)))
					File.Move(Rotated(i), Rotated(i + 1));
			}

			if (File.Exists(path))
			{
				if (keep > 0)
					File.Move(path, Rotated(1));
				else
					File.Delete(path);
			}
		}
		catch (Exception ex)
		{
			Log.Write("Log rotation failed: ", ex);
		}

		Log.Start(path);
		if (!Trace.Listeners.OfType<Log.TraceWriter>().Any())
			Trace.Listeners.Add(new Log.TraceWriter());
	}

	private static string Rotated(int i)
	{
		return Path.Combine(Path.GetDirectoryName(_logfile) ?? "", Path.GetFileNameWithoutExtension(_logfile) + "." + i + Path.GetExtension(_logfile));
	}

	/// <summary>
	/// A corrupt per-user .NET configuration makes every settings access throw; it is deleted so
	/// that the settings start afresh.
	/// </summary>
	public static void RepairSettings()
	{
		try
		{
			ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
		}
		catch (ConfigurationErrorsException ex)
		{
			var file = ex.Filename ?? (ex.InnerException as ConfigurationErrorsException)?.Filename;
			Log.Write("Corrupt settings in " + file + ": " + ex.Message);
			if (!string.IsNullOrEmpty(file) && File.Exists(file))
				File.Delete(file);
		}
	}

	/// <summary>
	/// Started as the update's restart (/updated), this waits for the older processes of the
	/// program to end and kills those that stay; otherwise it returns at once.
	/// </summary>
	public static void AwaitOthers()
	{
		if (!Environment.GetCommandLineArgs().Skip(1).Any(a => a.TrimStart('/', '-').Equals("updated", StringComparison.OrdinalIgnoreCase)))
			return;

		var me = Process.GetCurrentProcess();
		var until = DateTime.Now.AddSeconds(10);
		Process[] others;
		while ((others = Process.GetProcessesByName(me.ProcessName).Where(p => p.Id != me.Id).ToArray()).Length > 0 && DateTime.Now < until)
			Thread.Sleep(500);

		foreach (var other in others)
		{
			Log.Write("Killing process " + other.Id);
			other.Kill();
		}
	}

	/// <summary>
	/// Packs the log files into one zip and uploads it for the given issue.
	/// </summary>
	public static void ReportLogs(API.DravaViaAPI api, string issue)
	{
		var zip = Path.Combine(Path.GetTempPath(), "DravaVia_logs_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");
		using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
		{
			foreach (var file in new[] { _logfile }.Concat(Enumerable.Range(1, _keep).Select(Rotated)).Where(File.Exists))
			{
				using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				using var target = archive.CreateEntry(Path.GetFileName(file)).Open();
				source.CopyTo(target);
			}
		}

		Log.Write("Reporting logs " + zip);
		api.ReportLogs(issue, zip);
	}
}
