// Stand-in for the maker's business library RConnect.Definitions: the portal message that the message processor
// (007) looks up by the message id of a queued message (PortalNachrichtenVerwaltung.GetPortalNachricht), read from
// dbo.tPortalNachricht (db/schema-portal.sql): Typ chooses the handling, Datei is the message's file (relative to the
// data folder).
using System;
using System.Data.SqlClient;
using System.IO;
using Akte.Stubs;

namespace RConnect.Definitions
{
    public partial class PortalNachrichtenVerwaltung
    {
        /// <summary>The message whose MsgGuid is messageId; null when there is none.</summary>
        public IPortalNachricht GetPortalNachricht(Guid messageId)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand("SELECT Id, Typ, Datei, IsVerarbeitet, Beschreibung, MandantNr, IsKanzlei, OnboardingDataCategory " +
                "FROM dbo.tPortalNachricht WHERE MsgGuid = @MsgGuid", conn))
            {
                cmd.Parameters.AddWithValue("@MsgGuid", messageId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new PortalNachrichtDaten
                    {
                        Id = r.GetInt32(0),
                        Typ = r.GetString(1),
                        Datei = r.IsDBNull(2) ? null : Path.Combine(StubSettings.DataPath, r.GetString(2)),
                        IsVerarbeitet = r.GetBoolean(3),
                        Beschreibung = r.IsDBNull(4) ? null : r.GetString(4),
                        MandantNr = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                        IsKanzlei = r.GetBoolean(6),
                        OnboardingDataCategory = r.IsDBNull(7) ? null : r.GetString(7),
                    };
                }
            }
        }
    }

    /// <summary>A row of dbo.tPortalNachricht.</summary>
    public class PortalNachrichtDaten : IPortalNachricht, IPortalNachrichtDaten
    {
        public int Id { get; set; }
        public string Typ { get; set; }
        public string Datei { get; set; }
        public bool IsVerarbeitet { get; set; }
        public string Beschreibung { get; set; }
        public int MandantNr { get; set; }
        public bool IsKanzlei { get; set; }
        public string OnboardingDataCategory { get; set; }
        public string GetOnboardingDataCategory() => OnboardingDataCategory;
        public void Dispose() { }
    }
}
