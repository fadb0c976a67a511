/*
 * Runs the service host executable from an Installation as a real process and watches, through
 * Linux /proc, which task host processes it spawns. Each test starts the host with a client type
 * and a free port, polls for task hosts whose only argument after the executable is the host's
 * PID, and ends the host with SIGTERM. The supported-type test kills the first task host and waits
 * for a different PID to appear. The other test checks that nothing is spawned and that the host
 * shuts down cleanly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Akte.Tests
{
    /// <summary>
    /// The example service host (stubs/ServiceHost) with plugin 006, run as a process from an installation's
    /// ServiceHost folder: it starts the task host 001 with its own PID only for a supported client type, and starts
    /// it again when it ends.
    /// </summary>
    public class ServiceHostTests
    {
        private const string TaskHostExe = "Akte.ServerProcesses.AutoAufgabenHost.exe";
        /// <summary>
        /// Bounds every polling loop in WaitFor and WaitForTaskHost; at 100 ms per poll that is
        /// roughly 300 checks.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        [Fact]
        public void SupportedClientTypeStartsTheTaskHostWithTheHostPidAndRestartsItWhenKilled()
        {
            using (var installation = new Installation())
            {
                var host = StartHost(installation, "Tsenit");
                try
                {
                    // WaitForTaskHost also returns 0 for "none found", so excluding PID 0 excludes
                    // nothing and accepts the first task host seen.
                    var first = WaitForTaskHost(host.Id, exceptPid: 0);
                    Assert.True(first != 0, "001 was not started:\n" + installation.Output(host));
                    Assert.Equal("Dorrinex.ServiceHosts.WindowsServiceHost", Process.GetProcessById(host.Id).ProcessName);

                    Kill(first);
                    // Excluding the killed PID means only a newly started task host counts, not
                    // the old one if it still shows in /proc.
                    var second = WaitForTaskHost(host.Id, exceptPid: first);
                    Assert.True(second != 0, "001 was not started again:\n" + installation.Output(host));
                }
                finally
                {
                    // The host is stopped before leftover task hosts are killed, so it cannot
                    // start them again during cleanup.
                    Stop(host);
                    TaskHostsOf(host.Id).ForEach(Kill);
                }
            }
        }

        [Fact]
        public void UnsupportedClientTypeStartsNothing()
        {
            using (var installation = new Installation())
            {
                var host = StartHost(installation, "Other");
                Assert.True(WaitFor(() => installation.Output(host).Contains("Running;")), "the host did not start:\n" + installation.Output(host));
                // Gives the host time to start a task host if it wrongly would, so the empty check
                // below means something.
                Thread.Sleep(1000);

                Assert.Empty(TaskHostsOf(host.Id));
                Assert.DoesNotContain("Start des Verarbeitungsprozesses", installation.Output(host));
                Assert.True(Stop(host), "the host did not end on SIGTERM");
                Assert.Contains("OnStop", installation.Output(host));
            }
        }

        /// <summary>The host as the README starts it, from the installation's copy, with its client types and a free port.</summary>
        private static Process StartHost(Installation installation, string clientTypes)
            => installation.Start("ServiceHost/Dorrinex.ServiceHosts.WindowsServiceHost.exe", $"--client-types={clientTypes} --port={FreePort()}",
                Path.Combine(installation.DataPath, "ServiceHost", "Dorrinex.ServiceHosts.WindowsServiceHost"));

        /// <summary>SIGTERM; true when the host ended within 15 seconds.</summary>
        private static bool Stop(Process host)
        {
            if (host.HasExited)
            {
                return true;
            }
            // The external kill command sends SIGTERM, letting the host run its shutdown path; the
            // other test checks for the "OnStop" output this produces.
            using (var kill = Process.Start("kill", "-TERM " + host.Id))
            {
                kill.WaitForExit();
            }
            // Returns false when the host is still running after 15000 ms.
            return host.WaitForExit(15000);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < Timeout)
            {
                Thread.Sleep(100);
            }
            // Checks the condition once more, so a condition that became true just as the time ran
            // out still counts.
            return condition();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped so the host can
            // bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The 001 processes whose arguments are the host's PID (read from /proc).</summary>
        private static List<int> TaskHostsOf(int hostPid)
        {
            var found = new List<int>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid))
                {
                    continue;
                }
                string[] args;
                try
                {
                    // cmdline separates arguments with NUL bytes; dropping empty entries removes
                    // the trailing terminator.
                    args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                var exe = Array.FindIndex(args, a => a.EndsWith(TaskHostExe, StringComparison.Ordinal));
                // For example, args ["dotnet", "/i/Akte.ServerProcesses.AutoAufgabenHost.exe",
                // "4321"] match host 4321. Any extra argument or a different PID does not match.
                if (exe >= 0 && args.Skip(exe + 1).SequenceEqual(new[] { hostPid.ToString() }))
                {
                    found.Add(pid);
                }
            }
            return found;
        }

        private static int WaitForTaskHost(int hostPid, int exceptPid)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < Timeout)
            {
                // FirstOrDefault yields 0 when no other PID is listed, so the loop keeps polling.
                var pid = TaskHostsOf(hostPid).FirstOrDefault(p => p != exceptPid);
                if (pid != 0)
                {
                    return pid;
                }
                Thread.Sleep(100);
            }
            return 0;
        }

        private static void Kill(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    process.Kill();
                    // Waits up to 5000 ms so the caller's next /proc scan is less likely to see
                    // the dying process.
                    process.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { }             // already gone
            catch (InvalidOperationException) { }
        }
    }
}
