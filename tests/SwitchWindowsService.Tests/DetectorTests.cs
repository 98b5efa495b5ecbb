/*
 * Integration tests that run real detection passes through DetectorManager and DetectorServer on
 * Linux. Each test starts copies of /bin/sleep under chosen names, writes CONFIG naming one of
 * them, and polls for MarsServerProvider processes. A snapshot of helper ids taken at construction
 * separates helpers the test caused from ones already running. Dispose stops the detector, then
 * ends new helpers and client copies by id and removes the files the test created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FrameworkCommon;
using SwitchWindowsService.DetectServer;
using Xunit;

namespace SwitchWindowsService.Tests
{
    /// <summary>
    /// Detection passes as SwitchServer runs them, in the test's own RUNDIR; every process a test
    /// starts, or that its passes start, is ended by id.
    /// </summary>
    [Collection("Processes")]
    public class DetectorTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so helpers already running when the test
        /// begins are never counted or killed.
        /// </summary>
        private readonly HashSet<int> marsBefore = new HashSet<int>(MarsIds());
        private readonly List<Process> clients = new List<Process>();

        public DetectorTests()
        {
            // Removing both files gives each test no config, and a missing protocol file, which
            // RecMarsVersion reports as Win.
            File.Delete(ConstValue.CONFIG);
            File.Delete(ConstValue.MARSPROTOL);
        }

        public void Dispose()
        {
            DetectorManager.Stop();
            // A pass already running still completes after Stop.
            Thread.Sleep(500);
            // This covers helpers started by the test itself and by any pass, including one that
            // finished during the sleep above.
            foreach (var id in NewMarsIds())
            {
                CommonMethod.ExitProcess(Process.GetProcessById(id));
            }
            foreach (var client in clients)
            {
                CommonMethod.ExitProcess(client);
                // StartInfo.FileName still holds the temp path the copy was started from, so the
                // copied binary is removed too.
                File.Delete(client.StartInfo.FileName);
            }
            File.Delete(ConstValue.CONFIG);
        }

        [Fact]
        public void WindowMessageClientStartsTheWinHelperServer()
        {
            StartClientNamedInConfig();
            StartDetector();
            // Within 10 seconds a new helper must run and the recorded protocol must read Win.
            Assert.True(Wait.Until(() => NewMarsIds().Any() && CommonMethod.RecMarsVersion() == MarsProtol.Win, 10));
        }

        [Fact]
        public void TcpHelperServerIsReplacedForWindowMessageClients()
        {
            // Starts a TCP helper directly with no client ids, which also writes TCP to MARSPROTOL
            // before any pass runs.
            CommonMethod.StartMarsServer(new List<Process>(), MarsProtol.TCP);
            Assert.True(Wait.Until(() => NewMarsIds().Any(), 10));
            // Single fails unless exactly one new helper appeared.
            var tcpServer = Process.GetProcessById(NewMarsIds().Single());
            StartClientNamedInConfig();
            StartDetector();
            // The same Process object is watched, so the pass must end that TCP helper and leave a
            // different helper running.
            Assert.True(Wait.Until(() => tcpServer.HasExited && NewMarsIds().Any(), 10));
            Assert.Equal(MarsProtol.Win, CommonMethod.RecMarsVersion());
        }

        [Fact]
        public void ProcessNamedWithPartOfTheHelperNameIsNoHelperServer()
        {
            // GetProcessesByName matches whole names, so this copy never counts in NewMarsIds; the
            // pass must still start a real helper while it runs.
            StartCopyOfSleep("ServerProvider");
            StartClientNamedInConfig();
            StartDetector();
            Assert.True(Wait.Until(() => NewMarsIds().Any(), 10));
        }

        [Fact]
        public void PassWithoutConfigStartsNothing()
        {
            var logDir = ConstValue.RUNDIR + "Log";
            // The log length is taken first, so only text written after this point is searched for
            // the no-config message.
            var logged = Log(logDir).Length;
            StartDetector();
            Assert.True(Wait.Until(() => Log(logDir).Substring(logged).Contains("未找到配置文件，本次探测轮空！"), 10));
            Assert.Empty(NewMarsIds());
            // With no config, the pass must neither start a helper nor write the protocol file.
            Assert.False(File.Exists(ConstValue.MARSPROTOL));
        }

        private static void StartDetector()
        {
            DetectorManager.Register(new DetectorServer());
            Assert.True(DetectorManager.Start());
        }

        /// <summary>
        /// Starts a copy of sleep under a unique name and writes CONFIG naming it.
        /// </summary>
        private void StartClientNamedInConfig()
        {
            // The Guid suffix keeps the name unique across tests and runs, for example "client"
            // plus eight hex digits.
            var name = "client" + Guid.NewGuid().ToString("N").Substring(0, 8);
            StartCopyOfSleep(name);
            CommonMethod.Serializator(new List<ProcDetectConfig>
            {
                new ProcDetectConfig { ProcessName = name, Version = "1.0", DetectStyle = DetectStyle.Accurate, MarsProtol = MarsProtol.TCP }
            }, ConstValue.CONFIG);
        }

        private void StartCopyOfSleep(string name)
        {
            // The copy's file name becomes its process name; chmod makes it executable, and sleep
            // 60 outlives every 10-second wait.
            var path = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", path, true);
            Process.Start("chmod", "+x " + path).WaitForExit();
            clients.Add(Process.Start(path, "60"));
        }

        private static IEnumerable<int> MarsIds()
        {
            return Process.GetProcessesByName("MarsServerProvider").Select(p => p.Id);
        }

        private IEnumerable<int> NewMarsIds()
        {
            // ToList evaluates at call time, so each call returns a fresh snapshot of the running
            // helpers.
            return MarsIds().Where(id => !marsBefore.Contains(id)).ToList();
        }

        private static string Log(string logDir)
        {
            // Files are concatenated in name order, which is date order for yyyyMMdd names; a
            // missing folder gives an empty string, so Substring(0) still works.
            return Directory.Exists(logDir) ? string.Concat(Directory.GetFiles(logDir).OrderBy(f => f).Select(File.ReadAllText)) : string.Empty;
        }
    }
}
