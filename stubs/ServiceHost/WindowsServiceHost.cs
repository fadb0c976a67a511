// Stand-in for the maker's Windows service host (Dorrinex.ServiceHosts.WindowsServiceHost): loads the plugins from
// its own folder through MEF, exports what they import, serves IClientConfiguration over net.tcp, sets
// ConfigValues.SchedulerPath, calls OnStart and, on Ctrl+C, SIGTERM or a plugin's Stop event, OnStop; then it ends.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using Dorrinex.Service.MessageGateway.Contract;
using Dorrinex.ServiceFoundation.LegacyApplicationHelper;
using Dorrinex.ServiceSupport.MessageGateway;
using Dorrinex.WorkerService.Contract;
using log4net;
#if UNIX_SIGNALS
using Mono.Unix;
using Mono.Unix.Native;
#endif

namespace Dorrinex.ServiceHosts.WindowsServiceHost
{
    internal sealed class WindowsServiceHost : IDisposable
    {
        /// <summary>The client endpoint in App.config that the plugin reads; the host serves at its address.</summary>
        public const string SelfClientConfig = "SelfClientConfig";

        /// <summary>The contract name under which the plugins import the statistics.</summary>
        public const string StatisticsContract = "QueueThreadStarter.Statistics";

        private static readonly ILog Log = LogManager.GetLogger("ServiceHost");

        private readonly HostOptions _options;
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private readonly List<IWindowsServicePlugin> _started = new List<IWindowsServicePlugin>();
        private ServiceHost _clientConfigurationHost;
        private CompositionContainer _container;

        public WindowsServiceHost(HostOptions options)
        {
            _options = options;
        }

        private static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public int Run()
        {
            Log.InfoFormat("Start, Pid={0}, folder {1}", System.Diagnostics.Process.GetCurrentProcess().Id, BaseDirectory);
            try
            {
                ConfigValues.SchedulerPath = SchedulerPath();
                Log.InfoFormat("SchedulerPath={0}", ConfigValues.SchedulerPath);
                OpenClientConfiguration(ClientTypes());
                var plugins = LoadPlugins();
                using (var signals = new StopSignals())
                {
                    foreach (var plugin in plugins)
                    {
                        plugin.Stop += PluginStop;
                        Log.InfoFormat("OnStart {0}", plugin.GetType().FullName);
                        _started.Add(plugin);
                        plugin.OnStart(_options.ServiceArguments);
                    }
                    Log.Info("Running; Ctrl+C or SIGTERM stops the host");
                    var reason = signals.Wait(_stopRequested);
                    Log.InfoFormat("Stop requested ({0})", reason);
                }
                StopPlugins();
                Log.Info("End");
                return 0;
            }
            catch (Exception e)
            {
                Log.Fatal("The host failed", e);
                StopPlugins();
                return 1;
            }
        }

        private string SchedulerPath()
        {
            var path = _options.SchedulerPath ?? ConfigurationManager.AppSettings["SchedulerPath"];
            if (string.IsNullOrWhiteSpace(path))
            {
                path = "../NG/Serverprozesse";
            }
            return Path.GetFullPath(Path.Combine(BaseDirectory, path));
        }

        private string[] ClientTypes()
        {
            var value = _options.ClientTypes ?? ConfigurationManager.AppSettings["ClientTypes"] ?? "";
            return value.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        }

        /// <summary>Serves IClientConfiguration (in code: a service element fails under Mono) at the address of
        /// the client endpoint "SelfClientConfig".</summary>
        private void OpenClientConfiguration(string[] clientTypes)
        {
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            var endpoint = client?.Endpoints.Cast<ChannelEndpointElement>().FirstOrDefault(e => e.Name == SelfClientConfig);
            if (endpoint?.Address == null)
            {
                throw new ConfigurationErrorsException("The client endpoint '" + SelfClientConfig + "' is missing in the configuration");
            }
            _clientConfigurationHost = new ServiceHost(new ClientConfigurationService(clientTypes));
            _clientConfigurationHost.AddServiceEndpoint(typeof(IClientConfiguration), new NetTcpBinding(SecurityMode.None), endpoint.Address);
            _clientConfigurationHost.Open();
            Log.InfoFormat("IClientConfiguration at {0}, client types: {1}", endpoint.Address, string.Join(",", clientTypes));
        }

        private List<IWindowsServicePlugin> LoadPlugins()
        {
            var pattern = ConfigurationManager.AppSettings["PluginSearchPattern"];
            var catalog = new DirectoryCatalog(BaseDirectory, string.IsNullOrWhiteSpace(pattern) ? "*.dll" : pattern);
            _container = new CompositionContainer(catalog);
            _container.ComposeExportedValue(StatisticsContract, new EventStatistics());
            _container.ComposeExportedValue<ILogger<MessageGatewayLogEntry>>(new MessageGatewayLogger());
            var plugins = _container.GetExports<IWindowsServicePlugin, IDictionary<string, object>>()
                .OrderBy(p => p.Metadata.TryGetValue("Order", out var order) ? Convert.ToInt32(order) : int.MaxValue)
                .Select(p => p.Value)
                .ToList();
            Log.InfoFormat("{0} plugin(s) in {1}", plugins.Count, BaseDirectory);
            return plugins;
        }

        private void PluginStop(object sender, EventArgs e)
        {
            if (!_stopRequested.WaitOne(0))
            {
                Log.InfoFormat("Stop raised by {0}", sender?.GetType().FullName);
                _stopRequested.Set();
            }
        }

        private void StopPlugins()
        {
            // A plugin raises Stop from OnStop; the event is set by then, so that does not start another stop.
            _stopRequested.Set();
            for (var i = _started.Count - 1; i >= 0; i--)
            {
                var plugin = _started[i];
                try
                {
                    Log.InfoFormat("OnStop {0}", plugin.GetType().FullName);
                    plugin.OnStop();
                }
                catch (Exception e)
                {
                    Log.Error("OnStop " + plugin.GetType().FullName + " failed", e);
                }
                plugin.Stop -= PluginStop;
            }
            _started.Clear();
        }

        public void Dispose()
        {
            if (_clientConfigurationHost != null)
            {
                try
                {
                    _clientConfigurationHost.Close(TimeSpan.FromSeconds(5));
                }
                catch (Exception)
                {
                    _clientConfigurationHost.Abort();
                }
                _clientConfigurationHost = null;
            }
            _container?.Dispose();
            _container = null;
        }

        /// <summary>Waits for Ctrl+C (SIGINT), SIGTERM or a stop requested by a plugin.</summary>
        private sealed class StopSignals : IDisposable
        {
#if UNIX_SIGNALS
            private readonly UnixSignal[] _signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };

            public string Wait(WaitHandle stopRequested)
            {
                while (!stopRequested.WaitOne(0))
                {
                    var index = UnixSignal.WaitAny(_signals, 250);
                    if (index >= 0 && index < _signals.Length)
                    {
                        return _signals[index].Signum.ToString();
                    }
                }
                return "Stop";
            }

            public void Dispose()
            {
                // The handlers stay until the process ends, so that a second SIGINT or SIGTERM during the shutdown
                // does not cut it short (Mono's default action would end the process at once).
            }
#else
            private readonly ManualResetEvent _signal = new ManualResetEvent(false);
            private string _reason = "Stop";

            public StopSignals()
            {
                Console.CancelKeyPress += CancelKeyPress;
                AppDomain.CurrentDomain.ProcessExit += ProcessExit;
            }

            private void CancelKeyPress(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                _reason = e.SpecialKey.ToString();
                _signal.Set();
            }

            private void ProcessExit(object sender, EventArgs e)
            {
                _reason = "ProcessExit";
                _signal.Set();
            }

            public string Wait(WaitHandle stopRequested)
            {
                WaitHandle.WaitAny(new[] { stopRequested, _signal });
                return _reason;
            }

            public void Dispose()
            {
                Console.CancelKeyPress -= CancelKeyPress;
                AppDomain.CurrentDomain.ProcessExit -= ProcessExit;
            }
#endif
        }
    }
}
