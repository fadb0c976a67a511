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
        public static RConnect.Definitions.ResourceConnection.ConnectionType? GetRConnectionType() => RConnect.Definitions.ResourceConnection.DetectConnectionType();
    }

    public class PortalInfo
    {
        public static PortalInfo GetDefault() => new PortalInfo();
        /// <summary>The tenant id of the installation: stubs.ini [Portal] QueueId (empty when not connected).</summary>
        public string GetQueueId() => StubSettings.Get("Portal", "QueueId", "");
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

    public partial class DorrinexOnline
    {
        /// <summary>A new operation id and the tags of the sending installation and time, e.g.
        /// "OperationId=&lt;guid&gt;;Tags=Time:2024-06-30T12:00:00,Machine:m,DataPath:/x,Args:0/0" (callers append ",Source:…").</summary>
        public static string GetOperationIdAndTags(int a, int b, string dataPath)
            => $"OperationId={Guid.NewGuid()};Tags=Time:{DateTime.Now:yyyy-MM-ddTHH:mm:ss},Machine:{Environment.MachineName},DataPath:{(string.IsNullOrEmpty(dataPath) ? StubSettings.DataPath : dataPath)},Args:{a}/{b}";
    }

    /// <summary>The portal library's logger: writes to the log of the calling program through log4net.</summary>
    public class Logger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var log = log4net.LogManager.GetLogger(typeof(Logger));
            var text = formatter(state, exception);
            if (logLevel >= LogLevel.Error) log.Error(text);
            else if (logLevel == LogLevel.Warning) log.Warn(text);
            else log.Info(text);
        }
    }

    public class OneClickPortalHelper
    {
        /// <summary>Whether the installation is connected to DORRINEX Online: stubs.ini [Portal] OneClickPortal.</summary>
        public bool IsOneClickPortal() => StubSettings.GetBool("Portal", "OneClickPortal");
    }

    public partial class PersonInfo
    {
        public int Ps_Nr { get; set; }
        public string Kurzname { get; set; }
    }
}
