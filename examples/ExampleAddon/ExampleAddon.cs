using System.Runtime.InteropServices;
using DravaVia.API;
using DravaVia.API.Data;

// The server knows an add-on by this Guid.
[assembly: Guid("5d0f3c2a-7b1e-4c8d-9a6f-2e4b8c1d0a57")]

namespace DravaVia.Example
{
    /// <summary>
    /// Logs what the client gives it and, for each action, saves a message to the server.
    /// </summary>
    public class ExampleAddon : DravaViaAddon
    {
        public override void OnFirstRun() => Log("first run of version " + VersionString);

        public override void OnUpdated() => Log("updated to version " + VersionString);

        public override void OnInit() => Log("initialised");

        public override bool OnStart()
        {
            Log("started");
            return true;
        }

        public override void OnStop() => Log("stopped");

        public override void OnSettingChanged(string name, object oldValue, object newValue) => Log("setting " + name + ": " + oldValue + " -> " + newValue);

        public override void OnAddonAction(string action, ActionArguments arguments)
        {
            Log("action " + action + " " + arguments);
            MakeMessage("info", action, "Example add-on action " + action, arguments.ToString()).Save();
        }

        public override void OnUninstall() => Log("uninstalled");

        public override void PerformTests() => Log("no tests");
    }
}
