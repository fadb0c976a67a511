// Stand-in for the maker's library WAC.Applications.Global.Portal (the DORRINEX Online portal API):
// what is sent to the portal is written into the outbox folder, what is fetched is read from the inbox.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Akte.Stubs;
using Microsoft.Extensions.Logging;

namespace WAC.Applications.Global.Portal
{
    public static partial class PortalRequest
    {
        public static void SetAngemeldeterMitarbeiterSimple(int idMitarbeiter, bool isAspMandant) => throw new NotImplementedException();
        public static PersonInfo GetAngemeldeterMitarbeiterEx() => throw new NotImplementedException();
        public static RConnect.Definitions.ResourceConnection.ConnectionType? GetRConnectionType() => RConnect.Definitions.ResourceConnection.DetectConnectionType();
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
        /// <summary>The tenant id of the installation: stubs.ini [Portal] QueueId (empty when not connected).</summary>
        public string GetQueueId() => StubSettings.Get("Portal", "QueueId", "");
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

        /// <summary>The entry of the key; one with empty values when there is none.</summary>
        public static Einstellungen GetEinstellungen(string key)
        {
            var entry = new Einstellungen { EinSchluessel = key };
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand("SELECT Ein_Datum, Ein_Long, Ein_String FROM dbo.Einstellungen WHERE Ein_Schluessel = @key", conn))
            {
                cmd.Parameters.AddWithValue("@key", key);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        entry.EinDatum = reader.IsDBNull(0) ? (DateTime?)null : reader.GetDateTime(0);
                        entry.EinLong = reader.IsDBNull(1) ? (long?)null : Convert.ToInt64(reader.GetValue(1));
                        entry.EinString = reader.IsDBNull(2) ? null : reader.GetString(2);
                    }
                }
            }
            return entry;
        }

        /// <summary>Inserts or updates the entry.</summary>
        public static void SaveEinstellungen(Einstellungen entry)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            {
                if (Execute(conn, "UPDATE dbo.Einstellungen SET Ein_Datum = @datum, Ein_Long = @long, Ein_String = @string WHERE Ein_Schluessel = @key", entry) == 0)
                    Execute(conn, "INSERT INTO dbo.Einstellungen (Ein_Schluessel, Ein_Datum, Ein_Long, Ein_String) VALUES (@key, @datum, @long, @string)", entry);
            }
        }

        private static int Execute(SqlConnection conn, string sql, Einstellungen entry)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@key", entry.EinSchluessel);
                cmd.Parameters.Add("@datum", System.Data.SqlDbType.DateTime).Value = (object)entry.EinDatum ?? DBNull.Value;
                cmd.Parameters.Add("@long", System.Data.SqlDbType.BigInt).Value = (object)entry.EinLong ?? DBNull.Value;
                cmd.Parameters.Add("@string", System.Data.SqlDbType.NVarChar).Value = (object)entry.EinString ?? DBNull.Value;
                return cmd.ExecuteNonQuery();
            }
        }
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
