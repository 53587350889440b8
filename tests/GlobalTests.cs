/*
 * Checks how the command line is parsed, how the log file is set up and rotated, and that a
 * command line starts an automatic call against the test server. Parse puts the program name
 * first, so the given arguments follow it as DravaViaCommandLine expects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DravaVia.API;
using DravaVia.API.Data;
using DravaVia.Global;
using Xunit;

namespace DravaVia.Tests
{
    public class GlobalTests
    {
        private static DravaViaCommandLine Parse(params string[] args)
        {
            var all = new List<string> { "DravaVia.exe" };
            all.AddRange(args);
            return new DravaViaCommandLine(all.ToArray());
        }

        [Fact]
        public void CommandLineCollapsesPrefixesAndFiltersNumberAndLine()
        {
            // The call: and tel: prefixes collapse, the number keeps only + and digits, line%201
            // becomes line1, and yes switches automatic calling on.
            var call = Parse("--call:tel:+49 (30) 123-4:line%201:yes");
            Assert.Equal("+49301234", call.StartCall);
            Assert.Equal("line1", call.StartCallSource);
            Assert.True(call.StartCallAutomatically);

            // With maybe as its last part, the call is not started automatically.
            var dial = Parse("dravavia:callto:0301234:l1:maybe");
            Assert.Equal("0301234", dial.StartCall);
            Assert.False(dial.StartCallAutomatically);

            // The flags mix slash, dash, upper-case and bare forms. For setupfile, the key is the
            // text between setup_ and .exe, also when the file has a path.
            var flags = Parse("/exit", "-showmonitor", "ANSWER:c1", "drop:c2", "connect", "stopservice", "setupfile:setup_ab12.exe");
            Assert.True(flags.Exit && flags.DoShowMonitor && flags.AutoConnect && flags.StopService);
            Assert.False(flags.RestartService || flags.DoUninstall || flags.ReportLogs);
            Assert.Equal(("c1", "c2", "ab12"), (flags.AnswerCall, flags.HangupCall, flags.SetupKey));
            Assert.Equal("ab12", Parse("setupfile:C:\\setup_ab12.exe").SetupKey);
        }

        [Fact]
        public void LogKeepsEarlyLinesAndRotatesKeepFiles_AwaitOthersReturnsAtOnce()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravavia-log-" + Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(folder, "Test.log");
            // Written before any log file is set; the assertion below shows that the line is kept
            // and written once the file is set.
            Log.Write("written before the start");
            DravaViaProgram.SetLogfile(path, 2);
            Assert.Contains("written before the start", File.ReadAllText(path));
            // Each SetLogfile with a keep count of 2 rotates the earlier files, leaving start 4 in
            // Test.log, start 3 in Test.1.log and start 2 in Test.2.log.
            for (var start = 2; start <= 4; start++)
            {
                DravaViaProgram.SetLogfile(path, 2);
                Log.Write("start " + start);
            }
            // The Trace category shows up in the file as the "API: " prefix.
            Trace.WriteLine("from the API", "API");

            Assert.Equal(new[] { "Test.1.log", "Test.2.log", "Test.log" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("start 2", File.ReadAllText(Path.Combine(folder, "Test.2.log")));
            Assert.Contains("start 3", File.ReadAllText(Path.Combine(folder, "Test.1.log")));
            Assert.Contains("start 4", File.ReadAllText(path));
            Assert.Contains("API: from the API", File.ReadAllText(path));

            var watch = Stopwatch.StartNew();
            // With no other instances running, AwaitOthers has to return within a second.
            DravaViaProgram.AwaitOthers();
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void CommandLineStartsAnAutomaticCallOnceConnected()
        {
            using var api = ApiServerTests.Connected();
            var calls = new List<Call>();
            api.CallUpdated += (call, state) => { lock (calls) calls.Add(call); };
            // The number loses its spaces on the way to sources/startCall and is sent with the
            // line uid and the windows_cmdline provider.
            Parse("call:+49 30 555:line1:1").ProcessApiBased(api);
            ApiServerTests.WaitFor(() => { lock (calls) return calls.Count == 1; }, "started call");
            var log = File.ReadAllText(Path.Combine(ApiServerTests.ServerData, "requests.log"));
            Assert.Contains("POST sources/startCall number=+4930555&uid=line1&metadata[context][provider]=windows_cmdline", log);
        }
    }
}
