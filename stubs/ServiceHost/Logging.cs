// Stand-in for the maker's Windows service host (Dorrinex.ServiceHosts.WindowsServiceHost): the log it gives its
// plugins (ILogger<MessageGatewayLogEntry>, exported through MEF) and the listener that brings the plugins'
// TraceSource output (App.config, system.diagnostics) into the same log: log4net, to the console and
// run/PROTOKOLLE/Logs/ServiceHost.log.
using System;
using System.Diagnostics;
using System.Globalization;
using Dorrinex.ServiceSupport.MessageGateway;
using log4net;

namespace Dorrinex.ServiceHosts.WindowsServiceHost
{
    internal sealed class MessageGatewayLogger : ILogger<MessageGatewayLogEntry>
    {
        private static readonly ILog Log = LogManager.GetLogger("MessageGateway");

        public void LogInfo(MessageGatewayLogEntry entry) => Log.Info(entry);

        public void LogError(MessageGatewayLogEntry entry) => Log.Error(entry);

        public void LogFatal(MessageGatewayLogEntry entry) => Log.Fatal(entry);
    }

    /// <summary>A TraceListener writing to log4net, with the trace source's name as logger.</summary>
    public sealed class Log4NetTraceListener : TraceListener
    {
        public override void Write(string message) => LogManager.GetLogger("Trace").Info(message);

        public override void WriteLine(string message) => Write(message);

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            => Write(source, eventType, message);

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            string message;
            try
            {
                message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                message = format + " " + string.Join(" ", args);
            }
            Write(source, eventType, message);
        }

        private static void Write(string source, TraceEventType eventType, string message)
        {
            var log = LogManager.GetLogger(string.IsNullOrEmpty(source) ? "Trace" : source);
            switch (eventType)
            {
                case TraceEventType.Critical: log.Fatal(message); break;
                case TraceEventType.Error: log.Error(message); break;
                case TraceEventType.Warning: log.Warn(message); break;
                case TraceEventType.Information: log.Info(message); break;
                default: log.Debug(message); break;
            }
        }
    }
}
