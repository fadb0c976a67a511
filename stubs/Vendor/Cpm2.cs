// Stand-ins for the maker's portal message libraries Common.Business.Global.CPM2.Messages,
// Common.App.ReWe.SDNDatenExport and Dorrinex.* (message descriptions, portal API helper, diagnostics).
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

        public void Execute(IBOLibrary lib, string operationId, ref string executionError, ref string noOfWarnings, ref string logContents, ref string logFilename)
            => throw new NotImplementedException();
    }

    public class FullSyncAction
    {
        public void Execute(IBOLibrary lib, string messageContent, ref string errorCount, ref string warningCount, ref string message, ref string logfile)
            => throw new NotImplementedException();
    }

    public class FullSyncFailedResponseAction
    {
        public string FileNamesPathSeparator => "|";
        public string LastExceptionMessage { get; private set; }

        public void Execute(IBOLibrary lib, string messageContent, ref string errorCount, ref string warningCount, ref string message, ref string logfile)
            => throw new NotImplementedException();
    }
}

namespace Common.App.ReWe.SDNDatenExport
{
    public class SchedulerAction
    {
        public class Parameter
        {
            public int ErrorCount { get; set; }
            public string ZbrOnBoardingStamm { get; set; }
            public string ZbrOnBoardingKonten { get; set; }
            public string ZbrOnBoardingWj { get; set; }
        }

        public bool SendDataOverPortal { get; set; }
        public Parameter ReweParameter { get; } = new Parameter();

        public void Execute(IBOLibrary lib, string param, ref string errorCount, ref string warningCount, ref string errorMsg, ref string logfile)
            => throw new NotImplementedException();
    }
}

namespace Common.Foundation.SDNFileUpload { internal static class Imported { } }

namespace Dorrinex.Business.Portal.Settings
{
    public class PortalAppSetupZentralesBelegregister
    {
        public bool IsActivated { get; set; }
        public static PortalAppSetupZentralesBelegregister LoadOrCreate(string mandantId) => throw new NotImplementedException();
        public void Save(string mandantId) => throw new NotImplementedException();
    }
}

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
    public class SdnApiCpmHelper
    {
        public string ErrorText { get; private set; }
        public BeendeteServicevereinbarungen GetFinishedServiceAgreements(DateTime? since) => throw new NotImplementedException();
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
