// Stand-in for the CPM members of the maker's library WAC.Applications.Global.Portal (the DORRINEX Online portal
// API and its licence server), which the CPM background jobs (008) call: the full-sync failure response goes into
// the portal outbox, the client's portal organisation is the row in dbo.Portal_Organization (announced in the
// outbox), and licence answers always refuse.
using System;
using System.Data.SqlClient;
using Akte.Stubs;

namespace WAC.Applications.Global.Portal
{
    public static partial class PortalRequest
    {
        /// <summary>Sends a FullSyncFailedResponse about the last received CpmSyncRequest and records the send in
        /// the setting LastSentFullsyncFailedResponseMsg (date of the send), so the request is answered only once.</summary>
        public static void SendFullSyncFailedResponseToSdn(string dataPath)
        {
            var request = SqlOperations.GetEinstellungen("LastReceivedCpmSyncRequestMsg");
            var operationId = Guid.NewGuid();
            var file = PortalOutbox.Send("FullSyncFailedResponse",
                new { OperationId = operationId, Request = request.EinString, RequestReceivedAt = request.EinDatum });
            SqlOperations.SaveEinstellungen(new SqlOperations.Einstellungen
            {
                EinSchluessel = "LastSentFullsyncFailedResponseMsg",
                EinDatum = DateTime.Now,
                EinString = $"OperationId={operationId};File={System.IO.Path.GetFileName(file)}",
            });
        }

        /// <summary>The payroll licence: licence answers always refuse.</summary>
        public static bool CheckIsLohnLizenziert() => false;

        /// <summary>A hidden portal is the client's portal organisation; it needs the payroll licence.</summary>
        public static void CreateHiddenPortalForGewerblichenLohnMandanten(int psId)
        {
            if (!CheckIsLohnLizenziert())
                throw new InvalidOperationException($"Keine Lohn-Lizenz: für den Mandanten mit der PsId {psId} wird kein Portal angelegt.");
            PortalOrganization.GetCreate(psId);
        }

        /// <summary>The licence server refuses: the refusal is reported through the error callback.</summary>
        public static void SyncOnlineLicenses(Action<string> info, Action<string> error, bool force)
        {
            info($"Abgleich der Online-Lizenzen (erzwungen: {force}).");
            error("Der Lizenzserver hat den Abgleich der Online-Lizenzen abgelehnt: keine Lizenz.");
        }
    }

    public static class PortalOrganization
    {
        /// <summary>The client's portal organisation: the id in dbo.Portal_Organization; when there is none, a new
        /// organisation is created at the portal (outbox message OrganizationCreate) and stored.</summary>
        public static Guid GetCreate(int psId)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            {
                var cmd = new SqlCommand("SELECT I_Organization FROM dbo.Portal_Organization WHERE Ps_Id = @psId", conn);
                cmd.Parameters.AddWithValue("@psId", psId);
                if (cmd.ExecuteScalar() is string existing)
                    return Guid.Parse(existing);

                cmd.CommandText = "SELECT Ps_KurzName FROM dbo.Person_v4 WHERE Ps_Id = @psId";
                var name = cmd.ExecuteScalar() as string;
                var id = Guid.NewGuid();
                PortalOutbox.Send("OrganizationCreate", new { PsId = psId, Kurzname = name, OrganizationId = id, Hidden = true });
                cmd.CommandText = "INSERT INTO dbo.Portal_Organization (Ps_Id, I_Organization) VALUES (@psId, @id)";
                cmd.Parameters.AddWithValue("@id", id.ToString());
                cmd.ExecuteNonQuery();
                return id;
            }
        }
    }
}
