using System.Diagnostics;

namespace DravaVia.Global;

/// <summary>
/// Timestamped lines in the log file that DravaViaProgram.SetLogfile starts; lines written before
/// that are kept and written then. What the API and add-ons write through Trace lands here too.
/// </summary>
public static class Log
{
	private static readonly List<string> pending = [];
	private static string? file;

	public static void Write(object message)
	{
		Append(message?.ToString() ?? "");
	}

	public static void Write(string message, Exception ex)
	{
		Append(message + ex);
	}

	internal static void Start(string path)
	{
		lock (pending)
		{
			file = path;
			File.AppendAllLines(path, pending);
			pending.Clear();
		}
	}

	private static void Append(string message)
	{
		var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Environment.CurrentManagedThreadId + "] " + message;
		lock (pending)
		{
			if (file == null)
				pending.Add(line);
			else
				File.AppendAllText(file, line + Environment.NewLine);
		}
	}

	/// <summary>
	/// Hands Trace output (the API's and the add-ons') to the log.
	/// </summary>
	internal class TraceWriter : TraceListener
	{
		public override void Write(string? message) => Append(message ?? "");

		public override void WriteLine(string? message) => Append(message ?? "");
	}
}
