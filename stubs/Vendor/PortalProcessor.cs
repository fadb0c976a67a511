// Stand-in for what the message processor (007) calls of the maker's libraries: the portal requests of
// WAC.Applications.Global.Portal (PortalRequest.ResetPortalLogins, SendMandantToSdn, SendKanzleiMitarbeiterToSdn;
// DorrinexOnline's send methods; PersonInfo.Get), the full-sync actions of Common.Business.Global.CPM2.Messages
// (FullSyncAction, FullSyncFailedResponseAction), the master-data export of Common.App.ReWe.SDNDatenExport
// (SchedulerAction) and the app setup of Dorrinex.Business.Portal.Settings (PortalAppSetupZentralesBelegregister).
// What is sent goes into the portal outbox (Akte.Stubs.PortalOutbox); clients and employees come from the database:
// clients as the product's rights sync reads them (Akten on an Aktenvorlage of type 1 or 2, not in the bin; portal id
// Portal_Organization.I_Organization, else Person_v4.dcGuidSDN), employees from Person_v4, Personalie and
// Mitarbeiter_Zeit_v4 (portal id Person_Portal.Ps_GUID, LoginFlags & 2 = active portal login).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Akte.Stubs;
using RConnect.Definitions;

namespace Akte.Stubs
{
    /// <summary>The clients and employees that the portal knows, read from the database.</summary>
    internal static class PortalStammdaten
    {
        internal class Mandant
        {
            public int PsId { get; set; }
            public int Nr { get; set; }
            public string Kurzname { get; set; }
            public string OrganizationId { get; set; }
        }

        internal class Mitarbeiter
        {
            public int PsId { get; set; }
            public int Nr { get; set; }
            public string Kurzname { get; set; }
            public string NetworkMemberId { get; set; }
            public bool PortalLoginAktiv { get; set; }
        }

        internal static List<Mandant> Mandanten(string where = "1 = 1", params object[] values) => Read(
            "SELECT DISTINCT p.Ps_Id, p.Ps_Nr, p.Ps_KurzName, COALESCE(po.I_Organization, p.dcGuidSDN) FROM dbo.Akten a " +
            "INNER JOIN dbo.Person_v4 p ON p.Ps_Id = a.Ps_Id INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = a.AVN_Id " +
            "LEFT JOIN dbo.Portal_Organization po ON po.Ps_Id = p.Ps_Id " +
            "WHERE avn.AVN_Aktentyp IN (1, 2) AND a.Akt_Papierkorb = 0 AND " + where + " ORDER BY p.Ps_Nr", values,
            r => new Mandant { PsId = r.GetInt32(0), Nr = r.GetInt32(1), Kurzname = r.IsDBNull(2) ? null : r.GetString(2), OrganizationId = r.IsDBNull(3) ? null : r.GetString(3) });

        /// <summary>The employees; with the delete flag only when mitGeloeschten.</summary>
        internal static List<Mitarbeiter> MitarbeiterListe(bool mitGeloeschten) => Read(
            "SELECT DISTINCT ps.Ps_Id, ps.Ps_Nr, ps.Ps_KurzName, pp.Ps_GUID, COALESCE(pp.LoginFlags, 0) & 2 FROM dbo.Person_v4 ps " +
            "INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id " +
            "LEFT JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id WHERE mz.diDeleteFlag = 0 OR @p0 = 1 ORDER BY ps.Ps_Nr", new object[] { mitGeloeschten ? 1 : 0 },
            r => new Mitarbeiter { PsId = r.GetInt32(0), Nr = r.GetInt32(1), Kurzname = r.IsDBNull(2) ? null : r.GetString(2), NetworkMemberId = r.IsDBNull(3) ? null : r.GetString(3), PortalLoginAktiv = Convert.ToInt32(r.GetValue(4)) != 0 });

        /// <summary>The requested entries by their portal id (all when none is requested) and the ids not found.</summary>
        internal static List<T> Angefordert<T>(List<T> alle, Func<T, string> portalId, List<Guid> ids, out List<Guid> fehlend)
        {
            fehlend = new List<Guid>();
            if (ids == null || ids.Count == 0) return alle;
            fehlend = ids.Where(id => !alle.Any(a => Guid.TryParse(portalId(a), out var g) && g == id)).ToList();
            return alle.Where(a => Guid.TryParse(portalId(a), out var g) && ids.Contains(g)).ToList();
        }

        internal static int Execute(string sql, params object[] values)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
                return Command(sql, conn, values).ExecuteNonQuery();
        }

        internal static List<T> Read<T>(string sql, object[] values, Func<SqlDataReader, T> row)
        {
            var list = new List<T>();
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var reader = Command(sql, conn, values).ExecuteReader())
                while (reader.Read()) list.Add(row(reader));
            return list;
        }

        internal static SqlCommand Command(string sql, SqlConnection conn, object[] values)
        {
            var cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Appends a line to the caller's log file, when it names one.</summary>
        internal static void Log(string logFile, string text)
        {
            if (!string.IsNullOrEmpty(logFile)) File.AppendAllText(logFile, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {text}{Environment.NewLine}");
        }

        /// <summary>The key=value pairs of a message text such as "TenantId=…;KanzleiId=0;".</summary>
        internal static Dictionary<string, string> Werte(string text, char trenner = ';')
        {
            var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var teil in (text ?? "").Split(trenner))
            {
                int eq = teil.IndexOf('=');
                if (eq > 0) werte[teil.Substring(0, eq).Trim()] = teil.Substring(eq + 1);
            }
            return werte;
        }
    }
}

namespace WAC.Applications.Global.Portal
{
    public static partial class PortalRequest
    {
        /// <summary>Ends the active portal login of the persons: clears bit 2 of Person_Portal.LoginFlags.</summary>
        public static void ResetPortalLogins(List<int> psIds)
        {
            foreach (var psId in psIds)
                PortalStammdaten.Execute("UPDATE dbo.Person_Portal SET LoginFlags = LoginFlags & ~2 WHERE Ps_Id = @p0", psId);
        }

        /// <summary>Sends the client with this number (every client when all) as message Mandant; the error text
        /// when there is none, else "".</summary>
        public static string SendMandantToSdn(int psNr, bool all)
        {
            var mandanten = all ? PortalStammdaten.Mandanten() : PortalStammdaten.Mandanten("p.Ps_Nr = @p0", psNr);
            if (mandanten.Count == 0) return $"Der Mandant {psNr} wurde nicht gefunden.";
            PortalOutbox.Send("Mandant", new { Mandanten = mandanten });
            return "";
        }

        /// <summary>Sends the firm's employees as message KanzleiMitarbeiter: those without the delete flag (all
        /// of them when all), each with its portal id and whether its portal login is active.</summary>
        public static void SendKanzleiMitarbeiterToSdn(int psNr, bool all)
            => PortalOutbox.Send("KanzleiMitarbeiter", new { KanzleiNr = psNr, Mitarbeiter = PortalStammdaten.MitarbeiterListe(all) });
    }

    public partial class DorrinexOnline
    {
        /// <summary>Sends the requested clients (all when the list is empty) as message ClientFullSyncCommand; the
        /// ids without a client go into errorText.</summary>
        public void SendClientFullSyncCommand(List<Guid> mandanten, string logFile, out string errorText)
            => errorText = Send("ClientFullSyncCommand", PortalStammdaten.Mandanten(), m => m.OrganizationId, mandanten, logFile);

        /// <summary>Sends the requested employees (by Person_Portal.Ps_GUID; all without the delete flag when the
        /// list is empty) as message EmployeeSyncCommand; the ids without an employee go into errorText.</summary>
        public void SendEmployeeSyncCommand(List<Guid> mitarbeiter, string logFile, out string errorText)
            => errorText = Send("EmployeeSyncCommand", PortalStammdaten.MitarbeiterListe(false), m => m.NetworkMemberId, mitarbeiter, logFile);

        /// <summary>Sends the requested clients as message AntiMoneyLaunderingDataSyncCommand.</summary>
        public void SendAntiMoneyLaunderingDataSyncCommand(List<Guid> mandanten, string logFile, out string errorText)
            => errorText = Send("AntiMoneyLaunderingDataSyncCommand", PortalStammdaten.Mandanten(), m => m.OrganizationId, mandanten, logFile);

        /// <summary>Sends every client as message AntiMoneyLaunderingDataSyncCommand (the flag is not interpreted).</summary>
        public void SendAntiMoneyLaunderingDataSyncCommand(bool all, string logFile, out string errorText)
            => errorText = Send("AntiMoneyLaunderingDataSyncCommand", PortalStammdaten.Mandanten(), m => m.OrganizationId, null, logFile);

        private static string Send<T>(string messageType, List<T> alle, Func<T, string> portalId, List<Guid> ids, string logFile)
        {
            var gefunden = PortalStammdaten.Angefordert(alle, portalId, ids, out var fehlend);
            var errorText = fehlend.Count == 0 ? "" : $"{messageType}: nicht gefunden: {string.Join(", ", fehlend)}";
            if (gefunden.Count > 0)
            {
                var file = PortalOutbox.Send(messageType, new { Angefordert = ids ?? new List<Guid>(), Gesendet = gefunden });
                PortalStammdaten.Log(logFile, $"{messageType}: {gefunden.Count} gesendet ({Path.GetFileName(file)})");
            }
            if (errorText != "") PortalStammdaten.Log(logFile, errorText);
            return errorText;
        }
    }

    public partial class PersonInfo
    {
        /// <summary>The person of Person_v4 with this id; null when there is none.</summary>
        public static PersonInfo Get(int psId) => PortalStammdaten.Read("SELECT Ps_Nr, Ps_KurzName FROM dbo.Person_v4 WHERE Ps_Id = @p0", new object[] { psId },
            r => new PersonInfo { Ps_Nr = r.GetInt32(0), Kurzname = r.IsDBNull(1) ? null : r.GetString(1) }).FirstOrDefault();
    }
}

namespace Common.Business.Global.CPM2.Messages
{
    /// <summary>The full sync that DORRINEX Online requests (CpmRequest).</summary>
    public class FullSyncAction
    {
        /// <summary>messageContent "TenantId=&lt;id&gt;;&lt;operation id and tags&gt;": when the tenant is the
        /// installation's, sends every client and every employee with an active portal login as message FullSync and
        /// writes the log file &lt;DataPath&gt;/PROTOKOLLE/Logs/sdnsync_&lt;time&gt;_001.log. A client or employee without
        /// a valid portal id is left out and counted as an error (errorCount, message); another tenant is an error.</summary>
        public void Execute(IBOLibrary lib, string messageContent, ref string errorCount, ref string warningCount, ref string message, ref string logfile)
        {
            warningCount = "0";
            try
            {
                var tenantId = PortalStammdaten.Werte(messageContent).TryGetValue("TenantId", out var t) ? t : "";
                if (tenantId == "" || !string.Equals(tenantId, StubSettings.Get("Portal", "QueueId", ""), StringComparison.OrdinalIgnoreCase))
                    throw new ApplicationException($"Die Tenant-Id '{tenantId}' ist nicht die der Installation.");
                var mandanten = PortalStammdaten.Mandanten();
                var mitarbeiter = PortalStammdaten.MitarbeiterListe(false).Where(m => m.PortalLoginAktiv).ToList();
                var fehler = mandanten.Where(m => !Guid.TryParse(m.OrganizationId, out _)).Select(m => $"Mandant {m.Nr} ohne Portal-Id")
                    .Concat(mitarbeiter.Where(m => !Guid.TryParse(m.NetworkMemberId, out _)).Select(m => $"Mitarbeiter {m.Nr} ohne Portal-Id")).ToList();
                var file = PortalOutbox.Send("FullSync", new
                {
                    Operation = messageContent,
                    Mandanten = mandanten.Where(m => Guid.TryParse(m.OrganizationId, out _)),
                    Mitarbeiter = mitarbeiter.Where(m => Guid.TryParse(m.NetworkMemberId, out _)),
                    Fehler = fehler,
                });
                logfile = Path.Combine(StubSettings.DataPath, "PROTOKOLLE", "Logs", $"sdnsync_{DateTime.Now:yyyyMMddHHmmssfff}_001.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logfile));
                File.WriteAllLines(logfile, new[] { $"FullSync {messageContent}: {Path.GetFileName(file)}" }.Concat(fehler));
                errorCount = fehler.Count.ToString();
                message = string.Join("; ", fehler);
            }
            catch (Exception ex)
            {
                errorCount = "1";
                message = ex.Message;
            }
        }
    }

    /// <summary>The report to DORRINEX Online that a full sync failed.</summary>
    public class FullSyncFailedResponseAction
    {
        public string FileNamesPathSeparator => "|";
        public string LastExceptionMessage { get; private set; }

        /// <summary>messageContent "TenantId=…;KanzleiId=…;FileNames=&lt;file&gt;|&lt;file&gt;;OperationId=…;": sends
        /// message FullSyncFailedResponse with the names and texts of the files (relative ones under the data folder);
        /// when a file cannot be read nothing is sent and LastExceptionMessage says why.</summary>
        public void Execute(IBOLibrary lib, string messageContent, ref string errorCount, ref string warningCount, ref string message, ref string logfile)
        {
            LastExceptionMessage = null;
            try
            {
                var werte = PortalStammdaten.Werte(messageContent);
                var dateien = (werte.TryGetValue("FileNames", out var f) ? f : "").Split(new[] { FileNamesPathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => new { Name = name, Inhalt = File.ReadAllText(Path.Combine(StubSettings.DataPath, name)) }).ToList();
                PortalOutbox.Send("FullSyncFailedResponse", new
                {
                    TenantId = werte.TryGetValue("TenantId", out var t) ? t : null,
                    KanzleiId = werte.TryGetValue("KanzleiId", out var k) ? k : null,
                    OperationId = werte.TryGetValue("OperationId", out var o) ? o : null,
                    Dateien = dateien,
                });
                errorCount = "0";
            }
            catch (Exception ex)
            {
                LastExceptionMessage = ex.Message;
                errorCount = "1";
            }
        }
    }
}

namespace Common.App.ReWe.SDNDatenExport
{
    /// <summary>The master-data export over the portal for a client's onboarding.</summary>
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

        /// <summary>param "Onboarding=&lt;category&gt;?&lt;yyyy-MM-dd&gt;;ExportBeschreibung=masterdata|…|mandant=&lt;nr&gt;|Kanzleimandant=&lt;bool&gt;":
        /// exports the client (lib.GetMandant) as message MasterDataExport, unless SendDataOverPortal is off or the
        /// flag skipUpload is given. Master data is all an Akte installation exports, so ZbrOnBoardingStamm is the
        /// onboarding date and Konten and Wj stay empty. A client not found counts as an error.</summary>
        public void Execute(IBOLibrary lib, string param, ref string errorCount, ref string warningCount, ref string errorMsg, ref string logfile)
        {
            var werte = PortalStammdaten.Werte(param);
            var onboarding = (werte.TryGetValue("Onboarding", out var o) ? o : "").Split('?');
            var export = (werte.TryGetValue("ExportBeschreibung", out var e) ? e : "").Split('|');
            var exportWerte = PortalStammdaten.Werte(string.Join("|", export), '|');
            var mandantNr = int.Parse(exportWerte["mandant"]);
            var isKanzlei = bool.Parse(exportWerte.TryGetValue("Kanzleimandant", out var k) ? k : "false");

            ReweParameter.ErrorCount = 0;
            using (var mandant = lib.GetMandant(mandantNr, isKanzlei))
            {
                if (mandant == null)
                {
                    ReweParameter.ErrorCount = 1;
                    errorMsg = $"Der {(isKanzlei ? "Kanzleimandant" : "Mandant")} {mandantNr} wurde nicht gefunden.";
                }
                else
                {
                    var person = PortalStammdaten.Read("SELECT p.Ps_Nr, p.Ps_KurzName, COALESCE(po.I_Organization, p.dcGuidSDN) FROM dbo.Person_v4 p " +
                        "LEFT JOIN dbo.Portal_Organization po ON po.Ps_Id = p.Ps_Id WHERE p.Ps_Id = @p0", new object[] { mandant.MandantId },
                        r => new { Nr = r.GetInt32(0), Kurzname = r.IsDBNull(1) ? null : r.GetString(1), OrganizationId = r.IsDBNull(2) ? null : r.GetString(2) }).Single();
                    if (SendDataOverPortal && !export.Contains("skipUpload"))
                        PortalOutbox.Send("MasterDataExport", new { Kategorie = onboarding[0], Stichtag = onboarding.ElementAtOrDefault(1), Export = export, MandantId = mandant.MandantId, Mandant = person, IsKanzlei = isKanzlei });
                    if (export.Contains("masterdata")) ReweParameter.ZbrOnBoardingStamm = onboarding.ElementAtOrDefault(1);
                }
            }
            errorCount = ReweParameter.ErrorCount.ToString();
            warningCount = "0";
        }
    }
}

namespace Dorrinex.Business.Portal.Settings
{
    /// <summary>The client's app setup "Zentrales Belegregister" of the portal: the file
    /// &lt;DataPath&gt;/Portal/AppSetup/ZentralesBelegregister_&lt;client id&gt;.json.</summary>
    public class PortalAppSetupZentralesBelegregister
    {
        public bool IsActivated { get; set; }

        private static string FileName(string mandantId) => Path.Combine(StubSettings.Folder("AppSetup", "Portal/AppSetup"), $"ZentralesBelegregister_{mandantId}.json");

        /// <summary>The stored setup of the client; a new, inactive one when none is stored.</summary>
        public static PortalAppSetupZentralesBelegregister LoadOrCreate(string mandantId)
            => File.Exists(FileName(mandantId))
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<PortalAppSetupZentralesBelegregister>(File.ReadAllText(FileName(mandantId)))
                : new PortalAppSetupZentralesBelegregister();

        public void Save(string mandantId) => File.WriteAllText(FileName(mandantId), Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
    }
}
