using System;
using System.Diagnostics;
using System.IO;
using System.Net;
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
        private const string BaseAddress = "http://localhost:8733/RestService/";

        [Fact]
        public void WebEndpointQueriesStopsAndStartsTheDetectorUntilSigterm()
        {
            var dir = Path.Combine(Path.GetTempPath(), "SwitchWindowsService-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in new[] { "SwitchWindowsService.exe", "SwitchWindowsService.exe.config" })
            {
                File.Copy(ConstValue.RUNDIR + file, Path.Combine(dir, file));
            }
            var lockFile = Path.Combine(dir, "service.lock");
            Process.Start("mono-service", $"-l:{lockFile} -d:{dir} {dir}/SwitchWindowsService.exe").WaitForExit();
            Assert.True(Wait.Until(() => Call("IsServerRunning") != null, 30), "the endpoint never answered");
            var pid = int.Parse(File.ReadAllText(lockFile).Trim());
            try
            {
                Assert.Equal("true", Call("IsServerRunning"));
                Assert.Equal("true", Call("StopServer"));
                Assert.Equal("false", Call("IsServerRunning"));
                Assert.Equal("true", Call("StartServer"));
                Assert.Equal("true", Call("IsServerRunning"));
            }
            finally
            {
                Process.Start("kill", "-TERM " + pid).WaitForExit();
            }
            Assert.True(Wait.Until(() => !IsAlive(pid), 20), "the service did not end on SIGTERM");
            Assert.Contains("停止定时器!", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Log"))[0]));
            Directory.Delete(dir, true);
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
