/*
 * Reads the process arguments into flags and call parameters, then acts on them once the API is
 * connected. The constructor scans each argument, turns it into a command word and colon-separated
 * values, and stores the result in fields. If the same command appears twice, the later value
 * wins. ProcessApiBased hooks handlers that read these fields: uninstall runs on an API error or
 * after connecting, and the other actions run only after connecting. Help is handled at once
 * during parsing and ends the process.
 */
using System.Text.RegularExpressions;

namespace DravaVia.Global;

public class DravaViaCommandLine
{
	private bool _autoConnect;
	private bool _exit;
	private bool _stopService;
	private bool _restartService;
	private bool _reportLogs;
	private bool _startCallAutomatically;
	private bool _uninstall;
	private bool _showmonitor;
	private bool _showdialer;
	private string _startCall = "";
	private string _startCallSource = "";
	private string _setupFile = "";
	private string _answerCall = "";
	private string _hangupCall = "";

	public bool AutoConnect => _autoConnect;

	public bool Exit => _exit;

	public bool StopService => _stopService;

	public bool RestartService => _restartService;

	public string StartCall => _startCall;

	public string StartCallSource => _startCallSource;

	public bool StartCallAutomatically => _startCallAutomatically;

	public string AnswerCall => _answerCall;

	public string HangupCall => _hangupCall;

	public bool ReportLogs => _reportLogs;

	public bool DoUninstall => _uninstall;

	public bool DoShowMonitor => _showmonitor;

	public bool DoShowDialer => _showdialer;

	/// <summary>
	/// Empty unless the path contains an underscore; otherwise the last underscore-separated piece
	/// of the file name without extension, e.g. "C:\dl\Setup_abc12.exe" gives "abc12".
	/// </summary>
	public string SetupKey => _setupFile.IndexOf("_") == -1 ? "" : Path.GetFileNameWithoutExtension(_setupFile).Split(['_']).Last();

	/// <summary>
	/// Element 0 of these arguments is the program path, which is why the parsing constructor skips
	/// the first entry.
	/// </summary>
	public DravaViaCommandLine() : this(Environment.GetCommandLineArgs())
	{
	}

	public DravaViaCommandLine(string[] args)
	{
		var i = 0;
		foreach (var arg in args.Skip(1))
		{
			Log.Write(" -> args[" + i++ + "] = " + arg);
			// Nested scheme prefixes collapse into one separator, so "dravavia:tel:+49 30:line7"
			// becomes parts "dravavia", "+49 30", "line7".
			var parts = arg.Replace(":tel:", ":").Replace(":callto:", ":").Replace(":dial:", ":").Replace(":dravavia:", ":").Trim().Split(':');
			var command = parts[0].ToLower();
			// Strips any number of leading slashes or dashes, so "/call", "-call" and "--call" all
			// match the same case; unknown commands match no case and are ignored.
			while (command.StartsWith("/") || command.StartsWith("-"))
			{
				command = command.Substring(1);
			}

			switch (command)
			{
				case "tel":
				case "dial":
				case "call":
				case "dravavia":
					// Removes "%20", then keeps only digits and plus signs, e.g. "+49 (30) 123"
					// becomes "+4930123"; with no value after the colon the number stays empty and
					// no call starts.
					_startCall = parts.Length < 2 ? "" : Regex.Replace(parts[1].Replace("%20", ""), "[^0-9+]", "");
					if (parts.Length > 2)
					{
						// The line identifier keeps letters, digits and plus signs only.
						_startCallSource = Regex.Replace(parts[2].Replace("%20", ""), "[^0-9a-zA-Z+]", "");
					}

					if (parts.Length > 3)
					{
						// Only "1", "on", "true" or "yes", in any letter case, enable the
						// automatic start; any other fourth value sets it to false.
						_startCallAutomatically = parts[3].ToLower() == "1" || parts[3].ToLower() == "on" || parts[3].ToLower() == "true" || parts[3].ToLower() == "yes";
					}

					break;
				case "accept":
				case "answer":
					// Unlike the call number, the answer target is not filtered beyond dropping
					// "%20", since it may be a uid or a caller number.
					_answerCall = parts.Length < 2 ? "" : parts[1].Replace("%20", "");
					break;
				case "decline":
				case "drop":
				case "hangup":
					_hangupCall = parts.Length < 2 ? "" : parts[1].Replace("%20", "");
					break;
				case "exit":
					_exit = true;
					break;
				case "showmonitor":
					_showmonitor = true;
					break;
				case "showdialer":
					_showdialer = true;
					break;
				case "uninstall":
					_uninstall = true;
					break;
				case "connect":
					_autoConnect = true;
					break;
				case "stopservice":
					_stopService = true;
					break;
				case "restartservice":
					_restartService = true;
					break;
				case "setupfile":
					// The rest is joined again, so a path with a drive letter like "C:\x" stays whole.
					_setupFile = parts.Length >= 2 ? string.Join(":", parts, 1, parts.Length - 1) : "";
					break;
				case "reportlogs":
					_reportLogs = true;
					break;
				case "?":
				case "help":
					var lines = new List<string>
					{
						"Syntax: DravaVia.exe [<command>]\r\n",
						"Commands:",
						"-----------------",
						"exit\t\tStop Dravavia",
						"stopservice\tStops the Windows-Service named 'DravaVia'",
						"restartservice\tRestarts the Windows-Service named 'DravaVia'\r\n\t\t(only works if it is running)",
						"reportlogs\tReports logfiles to the DravaVia support team",
						"call:<number>[:<line>[:(0|1)]]\r\n\t\tStarts a call to <number> (which can be in\r\n\t\tany format). Optionaly <line> UID can be given\r\n\t\tfor default selection and if another '1'\r\n\t\tis present, the call will be initiated without\r\n\t\tany further questions.",
						"answer:(<uid>|<caller-number>)\r\n\t\tTries to answer an incoming call,\r\n\t\tidentified by it's uid or caller-number",
						"hangup:(<uid>|<partner-number>)\r\n\t\tTries to hangup a call,\r\n\t\tidentified by it's uid or partner-number",
						"showmonitor\tOpens the monitor window",
						"showdialer\tOpens the start call window"
					};
					MessageBox.Show(string.Join("\r\n", lines), "DravaVia commandline syntax");
					// After the message box is closed, the process waits five seconds and exits
					// with code 0, so later arguments are never parsed.
					Thread.Sleep(5000);
					Environment.Exit(0);
					break;
			}
		}
	}

	public void ProcessApiBased(API.DravaViaAPI? api)
	{
		// Without an API nothing is acted on, though the parsed values stay available through the
		// properties.
		if (api == null)
		{
			Log.Write("API not ready, ignoring potential cmdline arguments");
			return;
		}

		// Uninstall is also attempted when the API reports an error, waiting three seconds after
		// the request before closing the application.
		api.ApiError += delegate
		{
			if (DoUninstall)
			{
				Log.Write("Uninstalling");
				api.CallApi("auth/uninstall", API.DravaViaAPI.MkArgs(), false);
				Thread.Sleep(3000);
				Application.Exit();
			}
		};
		// After connecting, the actions run in this fixed order: start call, report logs,
		// uninstall, answer, hang up, open dialer.
		api.WhenConnected(delegate
		{
			Log.Write("Api connected");
			if (StartCall != "")
			{
				CallNotification.StartCall(StartCall, StartCallSource, StartCallAutomatically, API.DravaViaAPI.CreateOriginateMetadata("windows_cmdline"));
			}

			if (ReportLogs)
			{
				DravaViaProgram.ReportLogs(api, "manually requested " + DateTime.Now);
			}

			if (DoUninstall)
			{
				Log.Write("Uninstalling");
				api.CallApi("auth/uninstall", API.DravaViaAPI.MkArgs(), false);
				Thread.Sleep(3000);
				Application.Exit();
			}

			if (AnswerCall != "")
			{
				Log.Write("Trying to answer call " + AnswerCall);
				// Answer and hangup both send the given value under the "uid" key, whether it was
				// a uid or a phone number.
				api.CallApi("calls/accept", API.DravaViaAPI.MkArgs("uid", AnswerCall), false);
			}

			if (HangupCall != "")
			{
				Log.Write("Trying to hangup call " + HangupCall);
				api.CallApi("calls/decline", API.DravaViaAPI.MkArgs("uid", HangupCall), false);
			}

			if (DoShowDialer)
			{
				// Empty number and line open the start-call window with nothing filled in.
				CallNotification.StartCall("", "", false, API.DravaViaAPI.CreateOriginateMetadata("windows_commandline"));
			}
		});
	}
}
