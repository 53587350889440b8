/*
 * Tests the add-on loader against the test server. The example add-on DLL and a text file named
 * broken.dll are copied into a fresh temp folder, and the folder is loaded. The test then sends an
 * action to the running add-on and checks the message request it produces. It stops the add-on and
 * stores an older installed_version, so that the next load counts as an update. Finally, an add-on
 * built on the test assembly must raise Invalid.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DravaVia.API;
using Xunit;

// An add-on identifier that the server stand-in does not know.
[assembly: Guid("00000000-0000-4000-8000-00000000dead")]

namespace DravaVia.Tests
{
    public class AddonTests
    {
        private const string Example = "5d0f3c2a-7b1e-4c8d-9a6f-2e4b8c1d0a57";

        [Fact]
        public void TheLoaderStartsTheExampleAndHandsItActions_UpdatesAndUnknownAddonsAreTold()
        {
            using var api = ApiServerTests.Connected();
            // Each run gets its own folder, named with a GUID in "N" form (32 hex digits, no
            // hyphens), so runs never share add-on files.
            var addons = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravavia-addons-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(addons, "Example"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravaVia.ExampleAddon.dll"), Path.Combine(addons, "Example", "DravaVia.ExampleAddon.dll"));
            // A .dll file that is not an assembly. Assert.Single below requires the loader to load
            // only the example and not to count this file.
            File.WriteAllText(Path.Combine(addons, "Example", "broken.dll"), "not an assembly");

            var loader = new AddonLoader();
            loader.Load(api, addons);
            var addon = Assert.Single(loader.Addons);
            // The loader starts add-ons asynchronously, so the test waits for the state rather
            // than checking it at once.
            ApiServerTests.WaitFor(() => addon.IsRunning, "add-on started");
            Assert.True(addon.IsFreshInstalled);

            // The push carries the example's identifier, the action name "greet" and its settings.
            // The expected log line below has role "<identifier>_greet" and details holding those
            // settings as JSON.
            ApiServerTests.ServerCall("control/push", "{\"account\":\"" + api.AccountUid + "\",\"type\":\"ADDON_ACTION\",\"data\":{\"identifier\":\"" + Example + "\",\"action\":\"greet\",\"settings\":{\"who\":\"Ann\"}}}");
            var log = Path.Combine(ApiServerTests.ServerData, "requests.log");
            ApiServerTests.WaitFor(() => File.ReadAllText(log).Contains("POST messages/add type=info&role=" + Example + "_greet&message=Example add-on action greet&details={\"who\":\"Ann\"}"), "message saved");
            loader.Stop();
            Assert.False(addon.IsRunning);

            // An older stored version makes the next start an update.
            Assert.NotNull(api.CallApiAsync("addons/set", DravaViaAPI.MkArgs("identifier", Example).Put("name", "installed_version").Put("value", "0.9")).Result);
            var next = new AddonLoader();
            next.Load(api, addons);
            ApiServerTests.WaitFor(() => next.Addons[0].IsRunning, "add-on started again");
            Assert.True(next.Addons[0].IsFreshUpdated);

            var unknown = new UnknownAddon();
            var invalid = false;
            unknown.Invalid += a => invalid = true;
            // The test assembly is passed as the add-on's assembly. Its assembly-level Guid
            // attribute holds the unknown identifier, so the second stage should raise Invalid and
            // leave IsInitialized false.
            unknown.InitStage1(typeof(AddonTests).Assembly);
            unknown.InitStage2(api);
            ApiServerTests.WaitFor(() => invalid, "Invalid");
            Assert.False(unknown.IsInitialized);
        }

        /// <summary>
        /// Every hook is empty, and OnStart reports success, so any failure comes only from the
        /// base class's own initialization.
        /// </summary>
        private class UnknownAddon : DravaViaAddon
        {
            public override void OnInit() { }
            public override void OnFirstRun() { }
            public override void OnUpdated() { }
            public override void OnSettingChanged(string name, object oldValue, object newValue) { }
            public override bool OnStart() => true;
            public override void OnStop() { }
            public override void OnUninstall() { }
            public override void PerformTests() { }
        }
    }
}
