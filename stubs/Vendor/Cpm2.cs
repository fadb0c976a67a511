// Stand-ins for the maker's portal message libraries Common.Business.Global.CPM2.Messages
// and Dorrinex.* (message descriptions, portal API helper, diagnostics); the full-sync actions, SchedulerAction and
// PortalAppSetupZentralesBelegregister are in PortalProcessor.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RConnect.Definitions;

namespace Common.Business.Global.CPM2.Messages
{
    public static class Static
    {
        public static Microsoft.Extensions.Logging.ILogger Logger { get; set; }
    }

    public class DomainAccessAction
    {
        public class DomainAccessItem
        {
            public Guid MemberId { get; set; }
            public List<OrganizationDomainAccessItem> OrganizationAccessList { get; set; } = new List<OrganizationDomainAccessItem>();
        }

        public class OrganizationDomainAccessItem
        {
            public Guid OrganizationId { get; set; }
            public Guid DomainGroupId { get; set; }
            public bool IsAccessGranted { get; set; }
        }

        public List<DomainAccessItem> DomainAccessList { get; set; }
        public string MessageDescription { get; set; }
        public Exception Exception { get; private set; }

        /// <summary>Sends the rights to the portal: one message DomainAccess in the portal outbox; "0" errors, or "1"
        /// with the error in logContents and Exception when it cannot be written.</summary>
        public void Execute(IBOLibrary lib, string operationId, ref string executionError, ref string noOfWarnings, ref string logContents, ref string logFilename)
        {
            noOfWarnings = "0";
            try
            {
                var file = Akte.Stubs.PortalOutbox.Send("DomainAccess", new { OperationId = operationId, MessageDescription, DomainAccessList = DomainAccessList ?? throw new ArgumentNullException(nameof(DomainAccessList)) });
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Static.Logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, $"DomainAccessAction: {MessageDescription} gesendet: {file}");
                executionError = "0";
            }
            catch (Exception ex)
            {
                Exception = ex;
                executionError = "1";
                logContents = ex.Message;
            }
        }
    }
}

namespace Common.Foundation.SDNFileUpload { internal static class Imported { } }

namespace Dorrinex.Service.MessageGateway.Contract
{
    /// <summary>The header of a queued portal message.</summary>
    [DataContract(Namespace = "")]
    public class DorrinexMessageDescription
    {
        [DataMember] public string MessageType { get; set; }
        [DataMember] public Guid MessageId { get; set; }
        [DataMember] public string NetworkMemberId { get; set; }
        [DataMember] public string OrganizationId { get; set; }
    }
}

namespace Dorrinex.ServiceFoundation.IO
{
    public static class FileHelper
    {
        public static T DeserializeDataContract<T>(string fileName) where T : class
        {
            using (var stream = File.OpenRead(fileName))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}

namespace Dorrinex.Diagnostics
{
    /// <summary>Traces through System.Diagnostics.</summary>
    public class TraceSource : System.Diagnostics.TraceSource
    {
        public TraceSource(string name) : base(name) { }
    }
}

namespace Dorrinex.Business.Global.PortalApiHelper
{
    /// <summary>The portal's CPM API: the finished service agreements are read from the portal inbox,
    /// BeendeteServicevereinbarungen.json (the layout of BeendeteServicevereinbarungen, each agreement with its
    /// end time BeendetAm).</summary>
    public class SdnApiCpmHelper
    {
        public string ErrorText { get; private set; }

        /// <summary>The agreements finished at or after since (all when since is null), by client; null and
        /// ErrorText when the installation is not connected to the portal or the inbox file cannot be read.</summary>
        public BeendeteServicevereinbarungen GetFinishedServiceAgreements(DateTime? since)
        {
            ErrorText = null;
            if (string.IsNullOrEmpty(Akte.Stubs.StubSettings.Get("Portal", "QueueId", "")))
            {
                ErrorText = "Keine Verbindung zu DORRINEX Online: es ist keine Tenant-Id (stubs.ini [Portal] QueueId) eingestellt.";
                return null;
            }
            Newtonsoft.Json.Linq.JObject inbox;
            try { inbox = Akte.Stubs.PortalInbox.Read<Newtonsoft.Json.Linq.JObject>(nameof(BeendeteServicevereinbarungen)); }
            catch (Exception ex) { ErrorText = ex.Message; return null; }

            var result = new BeendeteServicevereinbarungen();
            foreach (var mandant in inbox?["Mandanten"] ?? new Newtonsoft.Json.Linq.JArray())
            {
                var item = new BeendeteServicevereinbarungen.Mandant { Name = (string)mandant["Name"], Id = (Guid)mandant["Id"] };
                foreach (var agreement in mandant["Servicevereinbarungen"] ?? new Newtonsoft.Json.Linq.JArray())
                {
                    var beendetAm = (DateTime?)agreement["BeendetAm"];
                    if (since == null || beendetAm >= since)
                        item.Servicevereinbarungen.Add(agreement.ToObject<BeendeteServicevereinbarungen.BeendeteServicevereinbarung>());
                }
                if (item.Servicevereinbarungen.Count > 0)
                    result.Mandanten.Add(item);
            }
            return result;
        }
    }

    public class BeendeteServicevereinbarungen
    {
        public class Mandant
        {
            public string Name { get; set; }
            public Guid Id { get; set; }
            public List<BeendeteServicevereinbarung> Servicevereinbarungen { get; set; } = new List<BeendeteServicevereinbarung>();
        }

        public class BeendeteServicevereinbarung
        {
            public Guid Id { get; set; }
            public List<Vorgang> Vorgaenge { get; set; } = new List<Vorgang>();
        }

        public class Vorgang
        {
            public string LetzteAktivePeriode { get; set; }
            public DateTime? Beginn { get; set; }
            public DateTime? Ende { get; set; }
            public Guid IdVorlage { get; set; }
            public string Name { get; set; }
        }

        public List<Mandant> Mandanten { get; set; } = new List<Mandant>();
    }
}
