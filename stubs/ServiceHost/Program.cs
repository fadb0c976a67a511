// Stand-in for the maker's Windows service host (Dorrinex.ServiceHosts.WindowsServiceHost), the program that runs
// the message gateway's plugins such as 006 as a Windows service. This example runs as a console program under Mono:
//   MONO_IOMAP=all run/ServiceHost/Dorrinex.ServiceHosts.WindowsServiceHost run/ServiceHost/Dorrinex.ServiceHosts.WindowsServiceHost.exe
//       [--client-types=Tsenit,...] [--port=<n>] [--scheduler-path=<folder>] [service arguments...]
// (run/ServiceHost/Dorrinex.ServiceHosts.WindowsServiceHost is a copy of the Mono runtime, so the process bears the
// host's name.) The options override App.config; the remaining arguments go to each plugin's OnStart.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

[assembly: log4net.Config.XmlConfigurator]

namespace Dorrinex.ServiceHosts.WindowsServiceHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The process id in the log file's lines (App.config: %property{pid}).
            log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            // The plugin reads the address of "SelfClientConfig" from the configuration file of the application
            // domain it runs in. Another port therefore needs a configuration file with that port: the host then
            // runs in a second application domain that reads such a copy of its App.config.
            var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (options.Port.HasValue && AppDomain.CurrentDomain.IsDefaultAppDomain()
                && SelfClientConfigPort(configFile) != options.Port.Value)
            {
                return RunWithPort(configFile, options.Port.Value, args);
            }

            using (var host = new WindowsServiceHost(options))
            {
                return host.Run();
            }
        }

        private static int? SelfClientConfigPort(string configFile)
        {
            var endpoint = SelfClientConfigEndpoint(XDocument.Load(configFile));
            return endpoint == null ? (int?)null : new Uri((string)endpoint.Attribute("address")).Port;
        }

        private static XElement SelfClientConfigEndpoint(XDocument config)
            => config.Root?.Element("system.serviceModel")?.Element("client")?.Elements("endpoint")
                   .FirstOrDefault(e => (string)e.Attribute("name") == WindowsServiceHost.SelfClientConfig);

        private static int RunWithPort(string configFile, int port, string[] args)
        {
            var config = XDocument.Load(configFile);
            var endpoint = SelfClientConfigEndpoint(config);
            if (endpoint == null)
            {
                Console.Error.WriteLine("The client endpoint '" + WindowsServiceHost.SelfClientConfig + "' is missing in " + configFile);
                return 2;
            }
            endpoint.SetAttributeValue("address", new UriBuilder((string)endpoint.Attribute("address")) { Port = port }.Uri.ToString());

            var portConfigFile = Path.Combine(Path.GetTempPath(),
                string.Format("Dorrinex.ServiceHosts.WindowsServiceHost.{0}.config", Process.GetCurrentProcess().Id));
            config.Save(portConfigFile);
            try
            {
                var setup = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = portConfigFile,
                };
                var domain = AppDomain.CreateDomain("Dorrinex.ServiceHosts.WindowsServiceHost", null, setup);
                return domain.ExecuteAssembly(Assembly.GetEntryAssembly().Location, args);
            }
            finally
            {
                File.Delete(portConfigFile);
            }
        }
    }

    /// <summary>The command-line options; each overrides its setting in App.config.</summary>
    internal sealed class HostOptions
    {
        /// <summary>--client-types=A,B: the client types served through IClientConfiguration.</summary>
        public string ClientTypes { get; private set; }

        /// <summary>--port=n: the port of the "SelfClientConfig" address.</summary>
        public int? Port { get; private set; }

        /// <summary>--scheduler-path=folder: ConfigValues.SchedulerPath (relative to the host's folder).</summary>
        public string SchedulerPath { get; private set; }

        /// <summary>The other arguments, handed to each plugin's OnStart.</summary>
        public string[] ServiceArguments { get; private set; }

        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            var rest = new List<string>();
            foreach (var arg in args)
            {
                string value;
                if (TryOption(arg, "client-types", out value))
                {
                    options.ClientTypes = value;
                }
                else if (TryOption(arg, "port", out value))
                {
                    if (!int.TryParse(value, out var port) || port <= 0 || port > 65535)
                    {
                        throw new ArgumentException("Invalid port: " + value);
                    }
                    options.Port = port;
                }
                else if (TryOption(arg, "scheduler-path", out value))
                {
                    options.SchedulerPath = value;
                }
                else
                {
                    rest.Add(arg);
                }
            }
            options.ServiceArguments = rest.ToArray();
            return options;
        }

        private static bool TryOption(string arg, string name, out string value)
        {
            var prefix = "--" + name + "=";
            value = arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? arg.Substring(prefix.Length) : null;
            return value != null;
        }
    }
}
