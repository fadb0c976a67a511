// Stand-ins for the contracts of the maker's Windows service host and message gateway, which the
// 006 plugin uses (the example host in stubs/ServiceHost provides them at run time).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Dorrinex.WorkerService.Contract
{
    public interface IWindowsServicePlugin
    {
        void OnStart(string[] args);
        void OnStop();
        event EventHandler<EventArgs> Stop;
    }
}

namespace Dorrinex.ServiceSupport.MessageGateway
{
    public class EventStatistics { }

    public interface ILogger<T>
    {
        void LogInfo(T entry);
        void LogError(T entry);
        void LogFatal(T entry);
    }

    public class MessageGatewayLogEntry
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public override string ToString() => Title + ": " + Text;
    }

    public static class MessageGatewayLogEntryFactory
    {
        public static MessageGatewayLogEntry CreateEntry(string source, string title, string category, string text)
            => new MessageGatewayLogEntry { Title = title, Text = text };
    }
}

namespace Dorrinex.ServiceFoundation.LegacyApplicationHelper
{
    public static class ConfigValues
    {
        /// <summary>The folder of the automatic-task host; the service host sets it from its configuration.</summary>
        public static string SchedulerPath { get; set; }
    }
}

namespace Dorrinex.Service.MessageGateway.Contract
{
    [DataContract]
    public class ClientConfiguration
    {
        [DataMember] public string ClientType { get; set; }
    }

    [ServiceContract]
    public interface IClientConfiguration
    {
        [OperationContract]
        List<ClientConfiguration> GetConfigurations();
    }
}
