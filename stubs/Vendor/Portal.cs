// Stand-in for the maker's library WAC.Applications.Global.Portal (the DORRINEX Online portal API):
// what is sent to the portal is written into the outbox folder, what is fetched is read from the inbox.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Akte.Stubs;
using Microsoft.Extensions.Logging;

namespace WAC.Applications.Global.Portal
{
    public static class PortalRequest
    {
        public static void SetAngemeldeterMitarbeiterSimple(int idMitarbeiter, bool isAspMandant) => throw new NotImplementedException();
        public static PersonInfo GetAngemeldeterMitarbeiterEx() => throw new NotImplementedException();
        public static RConnect.Definitions.ResourceConnection.ConnectionType? GetRConnectionType() => throw new NotImplementedException();
        public static void ResetPortalLogins(List<int> psIds) => throw new NotImplementedException();
        public static string SendMandantToSdn(int psNr, bool all) => throw new NotImplementedException();
        public static void SendKanzleiMitarbeiterToSdn(int psNr, bool all) => throw new NotImplementedException();
        public static void SendFullSyncFailedResponseToSdn(string dataPath) => throw new NotImplementedException();
        public static bool CheckIsLohnLizenziert() => throw new NotImplementedException();
        public static void CreateHiddenPortalForGewerblichenLohnMandanten(int psId) => throw new NotImplementedException();
        public static void SyncOnlineLicenses(Action<string> info, Action<string> error, bool force) => throw new NotImplementedException();
    }

    public class PortalInfo
    {
        public static PortalInfo GetDefault() => new PortalInfo();
        public string GetQueueId() => throw new NotImplementedException();
    }

    public static class PortalOrganization
    {
        public static void GetCreate(int psId) => throw new NotImplementedException();
    }

    /// <summary>The product's settings table dbo.Einstellungen.</summary>
    public class SqlOperations
    {
        public class Einstellungen
        {
            public string EinSchluessel { get; set; }
            public DateTime? EinDatum { get; set; }
            public long? EinLong { get; set; }
            public string EinString { get; set; }
        }

        public static Einstellungen GetEinstellungen(string key) => throw new NotImplementedException();
        public static void SaveEinstellungen(Einstellungen entry) => throw new NotImplementedException();
    }

    public class DorrinexOnline
    {
        public static string GetOperationIdAndTags(int a, int b, string dataPath) => throw new NotImplementedException();
        public void SendClientFullSyncCommand(List<Guid> mandanten, string logFile, out string errorText) => throw new NotImplementedException();
        public void SendEmployeeSyncCommand(List<Guid> mitarbeiter, string logFile, out string errorText) => throw new NotImplementedException();
        public void SendAntiMoneyLaunderingDataSyncCommand(List<Guid> mandanten, string logFile, out string errorText) => throw new NotImplementedException();
        public void SendAntiMoneyLaunderingDataSyncCommand(bool all, string logFile, out string errorText) => throw new NotImplementedException();
    }

    /// <summary>The portal library's logger: writes to the log of the calling program through log4net.</summary>
    public class Logger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => throw new NotImplementedException();
    }

    public class OneClickPortalHelper
    {
        public bool IsOneClickPortal() => throw new NotImplementedException();
    }

    public class PersonInfo
    {
        public int Ps_Nr { get; set; }
        public string Kurzname { get; set; }
        public static PersonInfo Get(int psId) => throw new NotImplementedException();
    }

    public class Benutzerrechte
    {
        public bool HasRight(int idMitarbeiter, int rightId) => throw new NotImplementedException();
    }
}
