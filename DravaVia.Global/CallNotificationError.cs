using DravaVia.API;
using DravaVia.API.Data;

namespace DravaVia.Global;

/// <summary>
/// Shown in place of a page when the WebView2 runtime is missing: it says so and, where a call is
/// given, the number it is for.
/// </summary>
public class CallNotificationError : UserControl
{
	static CallNotificationError()
	{
		DravaViaAPI.RegisterString("TXT_WEBVIEW2_MISSING", "The Microsoft Edge WebView2 runtime is needed to show this page.");
		DravaViaAPI.RegisterString("TXT_WEBVIEW2_MISSING_NUMBER", "Call to {NUMBER}");
	}

	/// <summary>
	/// info and error stand for what the page would have shown; neither is shown here.
	/// </summary>
	public CallNotificationError(Call? call, CallNotifyInfo? info, Exception? error)
	{
		var text = DravaViaAPI.GetString("TXT_WEBVIEW2_MISSING");
		var parts = call?.Uid.Split('_') ?? [];
		if (parts.Length > 3 && parts[0] == "calling" && parts[3] != "")
			text += Environment.NewLine + Environment.NewLine + DravaViaAPI.GetString("TXT_WEBVIEW2_MISSING_NUMBER", "{NUMBER}", parts[3]);
		Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
	}
}
