/*
 * End-to-end tests that copy the built service and its config into a fresh temp folder and start
 * them with mono-service. They drive the service over its web endpoint on localhost port 8733 with
 * WebClient. The first test cycles IsServerRunning, StopServer and StartServer, then ends the
 * service with SIGTERM and checks its log. The second holds port 8733 first and expects the
 * service to log an error and exit. Wait polls a condition every 200 ms for a bounded time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FrameworkCommon;
using Xunit;

namespace SwitchWindowsService.Tests
{
    /// <summary>
    /// The service as the README starts it: under mono-service, driven over its web endpoint.
    /// </summary>
    [Collection("Processes")]
    public class ServiceTests
    {
        /// <summary>
        /// The port-taken test binds the same port 8733 on loopback before starting the service.
        /// </summary>
        private const string BaseAddress = "http://localhost:8733/RestService/";

        [Fact]
        public void WebEndpointQueriesStopsAndStartsTheDetectorUntilSigterm()
        {
            var dir = StartService();
            var lockFile = Path.Combine(dir, "service.lock");
            // Call returns null until the endpoint answers, so this waits up to 30 seconds for
            // startup.
            Assert.True(Wait.Until(() => Call("IsServerRunning") != null, 30), "the endpoint never answered");
            // The pid is read from the lock file that mono-service was given with -l.
            var pid = int.Parse(File.ReadAllText(lockFile).Trim());
            try
            {
                // JSON booleans arrive as the bare text true or false, so each answer is compared
                // as a string.
                Assert.Equal("true", Call("IsServerRunning"));
                Assert.Equal("true", Call("StopServer"));
                Assert.Equal("false", Call("IsServerRunning"));
                Assert.Equal("true", Call("StartServer"));
                Assert.Equal("true", Call("IsServerRunning"));
            }
            finally
            {
                // SIGTERM is sent in finally, so the service is ended even when an assert above
                // fails.
                Process.Start("kill", "-TERM " + pid).WaitForExit();
            }
            Assert.True(Wait.Until(() => !IsAlive(pid), 20), "the service did not end on SIGTERM");
            // The service logs under its own folder because RUNDIR follows the copied assembly's
            // directory.
            Assert.Contains("停止定时器!", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Log"))[0]));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ServiceEndsWhenItsPortIsTaken()
        {
            // Taking port 8733 before the start leaves the service unable to open its endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 8733);
            listener.Start();
            try
            {
                var dir = StartService();
                var log = Path.Combine(dir, "Log");
                Assert.True(Wait.Until(() => Directory.Exists(log) && File.ReadAllText(Directory.GetFiles(log)[0]).Contains("[ERROR]"), 30));
                // pgrep -f matches any command line containing the folder; exit code 0 means some
                // such process still runs.
                Assert.True(Wait.Until(() => !IsRunningIn(dir), 10), "the service runs without its endpoint");
                Directory.Delete(dir, true);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Copies the built service to a new folder and starts it there with mono-service.
        /// </summary>
        private static string StartService()
        {
            var dir = Path.Combine(Path.GetTempPath(), "SwitchWindowsService-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in new[] { "SwitchWindowsService.exe", "SwitchWindowsService.exe.config" })
            {
                File.Copy(ConstValue.RUNDIR + file, Path.Combine(dir, file));
            }
            // Only mono-service itself is waited on; the service is then found through the lock
            // file or pgrep, not through this Process.
            Process.Start("mono-service", $"-l:{Path.Combine(dir, "service.lock")} -d:{dir} {dir}/SwitchWindowsService.exe").WaitForExit();
            return dir;
        }

        private static bool IsRunningIn(string dir)
        {
            var pgrep = Process.Start("pgrep", "-f " + dir);
            pgrep.WaitForExit();
            return pgrep.ExitCode == 0;
        }

        /// <summary>
        /// The operation's answer, or null while the endpoint is not up.
        /// </summary>
        private static string Call(string operation)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Any WebException, such as a refused connection or an error status, gives
                    // null.
                    return client.DownloadString(BaseAddress + operation);
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static bool IsAlive(int pid)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as not alive.
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Polls a condition for a few seconds.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// The condition is checked before any sleep, so one that is already true returns at once.
        /// Otherwise the time can run past the limit by one 200 ms sleep: with 10 seconds, that is
        /// roughly 50 checks.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
