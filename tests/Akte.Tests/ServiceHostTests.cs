using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Akte.Tests
{
    /// <summary>
    /// The example service host (stubs/ServiceHost) with plugin 006, run as a process from run/ServiceHost: it starts
    /// the task host 001 with its own PID only for a supported client type, and starts it again when it ends.
    /// </summary>
    public class ServiceHostTests
    {
        private const string TaskHostExe = "Akte.ServerProcesses.AutoAufgabenHost.exe";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        [Fact]
        public void SupportedClientTypeStartsTheTaskHostWithTheHostPidAndRestartsItWhenKilled()
        {
            using (var host = ServiceHost.Start("Tsenit"))
            {
                var first = WaitForTaskHost(host.Id, exceptPid: 0);
                Assert.True(first != 0, "001 was not started:\n" + host.Output);
                Assert.Equal("Dorrinex.ServiceHosts.WindowsServiceHost", Process.GetProcessById(host.Id).ProcessName);

                Kill(first);
                var second = WaitForTaskHost(host.Id, exceptPid: first);
                Assert.True(second != 0, "001 was not started again:\n" + host.Output);
            }
        }

        [Fact]
        public void UnsupportedClientTypeStartsNothing()
        {
            using (var host = ServiceHost.Start("Other"))
            {
                Assert.True(host.WaitForOutput("Running;"), "the host did not start:\n" + host.Output);
                Thread.Sleep(1000);

                Assert.Empty(TaskHostsOf(host.Id));
                Assert.DoesNotContain("Start des Verarbeitungsprozesses", host.Output);
                Assert.True(host.Stop(), "the host did not end on SIGTERM");
                Assert.Contains("OnStop", host.Output);
            }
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
                    args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                var exe = Array.FindIndex(args, a => a.EndsWith(TaskHostExe, StringComparison.Ordinal));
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
                    process.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { }             // already gone
            catch (InvalidOperationException) { }
        }

        /// <summary>The host process, started as the README says, with its client types and a free port.</summary>
        private sealed class ServiceHost : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();

            private ServiceHost(Process process)
            {
                _process = process;
                Id = process.Id;
            }

            public int Id { get; }

            public string Output
            {
                get { lock (_output) return _output.ToString(); }
            }

            public static ServiceHost Start(string clientTypes)
            {
                var root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "Akte.sln")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                }
                var hostDir = Path.Combine(root, "run", "ServiceHost");
                var info = new ProcessStartInfo(Path.Combine(hostDir, "Dorrinex.ServiceHosts.WindowsServiceHost"),
                    string.Format("\"{0}\" --client-types={1} --port={2}",
                        Path.Combine(hostDir, "Dorrinex.ServiceHosts.WindowsServiceHost.exe"), clientTypes, FreePort()))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = root,
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                var process = new Process { StartInfo = info };
                process.Start();
                var host = new ServiceHost(process);
                process.OutputDataReceived += host.Received;
                process.ErrorDataReceived += host.Received;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return host;
            }

            private void Received(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    lock (_output) _output.AppendLine(e.Data);
                }
            }

            public bool WaitForOutput(string text)
            {
                var watch = Stopwatch.StartNew();
                while (!Output.Contains(text) && watch.Elapsed < Timeout && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
                return Output.Contains(text);
            }

            /// <summary>SIGTERM; true when the host ended within 15 seconds.</summary>
            public bool Stop()
            {
                if (_process.HasExited)
                {
                    return true;
                }
                using (var kill = Process.Start("kill", "-TERM " + Id))
                {
                    kill.WaitForExit();
                }
                return _process.WaitForExit(15000);
            }

            public void Dispose()
            {
                try
                {
                    if (!Stop())
                    {
                        _process.Kill();
                    }
                }
                finally
                {
                    foreach (var pid in TaskHostsOf(Id))
                    {
                        Kill(pid);
                    }
                    _process.Dispose();
                }
            }

            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
        }
    }
}
