using System.Collections.Specialized;
using DravaVia.API;
using DravaVia.API.Data;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DravaVia.Global;

/// <summary>
/// Starting calls: at once through the server, or in the start-call window, which shows the
/// server's dial page for the number.
/// </summary>
public static class CallNotification
{
	private static int _lastId;

	private static string WebViewFolder => Path.Combine(DravaViaProgram.DataFolder, "WebView");

	/// <summary>
	/// With automatically and a number the call is started without further questions; otherwise
	/// the start-call window opens (showdialer passes no number).
	/// </summary>
	public static void StartCall(string number, string source, bool automatically, NameValueCollection metadata)
	{
		var api = DravaViaAPI.Instance;
		if (automatically && number != "")
		{
			Log.Write("Starting call to " + number + " on line '" + source + "'");
			api.CallApi("sources/startCall", DravaViaAPI.MkArgs("number", number).Put("uid", source).Put("metadata", metadata), false);
			return;
		}

		var call = new Call(api, new JsonObject { ["uid"] = "calling_" + Interlocked.Increment(ref _lastId) + "_" + source + "_" + number }) { Origin = metadata };
		DravaViaProgram.MainForm?.BeginInvoke(new Action(() => new StartCallForm(call, api.GetNotificationUrl(call)).Show()));
	}

	/// <summary>
	/// Deletes the cached web data of the windows, so that pages are fetched afresh.
	/// </summary>
	public static void ClearCache()
	{
		try
		{
			if (Directory.Exists(WebViewFolder))
				Directory.Delete(WebViewFolder, true);
		}
		catch (Exception ex)
		{
			Log.Write("ClearCache: ", ex);
		}
	}

	/// <summary>
	/// The start-call window: the dial page in WebView2, or CallNotificationError where WebView2
	/// is missing.
	/// </summary>
	private class StartCallForm : Form
	{
		private readonly WebView2 html = new() { Dock = DockStyle.Fill };
		private readonly Call call;
		private readonly string url;

		public StartCallForm(Call call, string url)
		{
			this.call = call;
			this.url = url;
			Text = "DravaVia";
			ClientSize = new System.Drawing.Size(400, 600);
			TopMost = true;
			Controls.Add(html);
			Shown += StartCallForm_Shown;
		}

		private async void StartCallForm_Shown(object? sender, EventArgs e)
		{
			try
			{
				await html.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, WebViewFolder));
				html.Source = new Uri(url);
			}
			catch (Exception ex)
			{
				Log.Write("CoreWebView2 missing: ", ex);
				Controls.Remove(html);
				Controls.Add(new CallNotificationError(call, null, ex) { Dock = DockStyle.Fill });
			}
		}
	}
}
