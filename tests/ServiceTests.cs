/*
 * Runs DravaVia.Service.exe under mono-service and waits until the service's log in the temp
 * folder reports the start. It then sends kill to the process id read from the lock file and waits
 * until the stop is logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DravaVia.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void TheServiceStartsAndStopsUnderMonoService()
        {
            // ServiceBase.Run needs a service host; on Mono that is mono-service.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravaVia.Service.exe");
            var log = Path.Combine(Path.GetTempPath(), "DravaVia.Service.log");
            var lockFile = Path.Combine(Path.GetTempPath(), "dravavia-service-test-" + Guid.NewGuid().ToString("N") + ".lock");
            // The old log is deleted so that lines from an earlier run cannot satisfy the waits.
            File.Delete(log);
            // The lock file named with -l receives the service's process id, which the kill below
            // reads.
            Process.Start("mono-service", "-l:" + lockFile + " \"" + exe + "\"").WaitForExit();
            ApiServerTests.WaitFor(() => File.Exists(lockFile) && File.Exists(log) && File.ReadAllText(log).Contains("Service started"), "service started");

            // kill without a signal option sends SIGTERM, which is expected to end the service so
            // that it logs its stop.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            ApiServerTests.WaitFor(() => File.ReadAllText(log).Contains("Service stopped"), "service stopped");
        }
    }
}
