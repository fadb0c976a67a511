// Stand-in for the maker's business library (RConnect.Definitions, WAC.Applications.Portal.Conversation,
// WAC.Business.ReWe.GDPdU.Daten): the booking lists DORRINEX Online returned (Rückbuchungen), read from
// dbo.tPortalNachricht (db/schema-portal.sql), their statuses (dbo.tPortalNachrichtStatus), the tasks created for
// them (dbo.tPortalNachrichtAufgabe, db/schema-fibu.sql) and their GDPdU copies (<DataPath>/GDPdU/<client id>/).
// A message of Typ 'RueckBuchungen' has a booking file as Datei (relative to the data folder, format in Fibu.cs);
// one of Typ 'RueckBuchungenMta' has a zip archive holding one booking file (*.csv) and the receipts, extracted into
// <MTA>/<message id>/ (MTA: WAC.ini [PFADE] MTA, relative to the data folder).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Akte.Stubs;
using WAC.Applications.Portal.Conversation;

namespace RConnect.Definitions
{
    public partial class PortalNachrichtenVerwaltung
    {
        /// <summary>The client's (or firm's) returned booking lists, oldest first, without those deleted (unless
        /// auchGeloeschte) and those whose Erledigungsart is in ausser.</summary>
        public List<IPortalNachrichtRueckBuchungen> GetPortalNachrichtenRueckBuchungen(int mandantNr, bool isKanzlei, bool auchGeloeschte, List<PortalNachrichtErledigungsart> ausser)
        {
            var sql = "SELECT Id, MsgGuid, Typ, MsgType, Ps_Id, MandantNr, IsKanzlei, Datei, Beschreibung, Empfangen, Buchungsmonat " +
                      "FROM dbo.tPortalNachricht WHERE Typ IN ('RueckBuchungen', 'RueckBuchungenMta') AND MandantNr = @p0 AND IsKanzlei = @p1";
            var values = new List<object> { mandantNr, isKanzlei };
            if (!auchGeloeschte)
            {
                sql += " AND IsGeloescht = @p2";
                values.Add(false);
            }
            foreach (var art in ausser)
            {
                sql += " AND Erledigungsart <> @p" + values.Count;
                values.Add((int)art);
            }
            return PortalStammdaten.Read(sql + " ORDER BY Empfangen, Id", values.ToArray(),
                r => r.GetString(2) == "RueckBuchungenMta" ? new PortalNachrichtRueckBuchungenMta(r) : (IPortalNachrichtRueckBuchungen)new PortalNachrichtRueckBuchungen(r));
        }
    }

    /// <summary>A returned booking list: one row of dbo.tPortalNachricht.</summary>
    public partial class PortalNachrichtRueckBuchungen : IPortalNachrichtRueckBuchungen, IPortalNachrichtMessageInfo
    {
        private readonly int _id;
        private readonly int? _psId;

        internal PortalNachrichtRueckBuchungen(SqlDataReader r)
        {
            _id = r.GetInt32(0);
            MessageId = r.GetGuid(1);
            MsgType = r.IsDBNull(3) ? null : r.GetString(3);
            _psId = r.IsDBNull(4) ? (int?)null : r.GetInt32(4);
            MandantNr = r.GetInt32(5);
            IsKanzlei = r.GetBoolean(6);
            Datei = r.IsDBNull(7) ? null : Path.Combine(StubSettings.DataPath, r.GetString(7));
            Beschreibung = r.IsDBNull(8) ? "" : r.GetString(8);
            Empfangen = r.GetDateTime(9);
            Buchungsmonat = r.IsDBNull(10) ? DateTime.MinValue : r.GetDateTime(10);
        }

        public Guid MessageId { get; }
        public string MsgType { get; }
        public int MandantNr { get; }
        public bool IsKanzlei { get; }
        /// <summary>The message's file, full path.</summary>
        public string Datei { get; }
        public string Beschreibung { get; }
        public DateTime Empfangen { get; }
        public DateTime Buchungsmonat { get; }
        public bool IsValid { get; set; }

        /// <summary>Processed: marked so (IsVerarbeitet) or it has the status Imported.</summary>
        public bool IsVerarbeitet => Convert.ToInt32(Scalar(
            "SELECT (SELECT COUNT(*) FROM dbo.tPortalNachricht WHERE Id = @p0 AND IsVerarbeitet = @p1) + " +
            "(SELECT COUNT(*) FROM dbo.tPortalNachrichtStatus WHERE MsgGuid = @p2 AND Status = @p3)",
            _id, true, MessageId.ToString(), NachrichtenStati.Imported.ToString())) > 0;

        /// <summary>Locks the message for this process (GesperrtVon); false when another process holds it.</summary>
        public bool Lock() => PortalStammdaten.Execute("UPDATE dbo.tPortalNachricht SET GesperrtVon = @p1 WHERE Id = @p0 AND GesperrtVon IS NULL", _id, Process.GetCurrentProcess().Id) == 1;

        public void Unlock() => PortalStammdaten.Execute("UPDATE dbo.tPortalNachricht SET GesperrtVon = NULL WHERE Id = @p0 AND GesperrtVon = @p1", _id, Process.GetCurrentProcess().Id);

        public void Update(bool verarbeitet) => PortalStammdaten.Execute("UPDATE dbo.tPortalNachricht SET IsVerarbeitet = @p1 WHERE Id = @p0", _id, verarbeitet);

        /// <summary>Creates the task for the staff: the booking list was imported or not, with the import's messages.</summary>
        public void SetAutomatischeAufgaben(bool imported, string messages, string nachrichtenName)
            => PortalStammdaten.Execute("INSERT INTO dbo.tPortalNachrichtAufgabe (MsgGuid, Ps_Id, Importiert, Meldungen, Datei) VALUES (@p0, @p1, @p2, @p3, @p4)",
                MessageId, _psId, imported, messages, nachrichtenName);

        public void Dispose() { }

        private static object Scalar(string sql, params object[] values)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
                return PortalStammdaten.Command(sql, conn, values).ExecuteScalar();
        }
    }

    /// <summary>A returned booking list whose file is a zip archive with the booking file and the receipts.</summary>
    public class PortalNachrichtRueckBuchungenMta : PortalNachrichtRueckBuchungen, IPortalNachrichtRueckBuchungenMta
    {
        internal PortalNachrichtRueckBuchungenMta(SqlDataReader r) : base(r) { }

        /// <summary>The folder the archive was extracted to.</summary>
        public string BelegOrdner { get; private set; }
        /// <summary>The booking file (*.csv) of the archive.</summary>
        public string MtaFileName { get; private set; }

        /// <summary>Extracts the archive into &lt;MTA&gt;/&lt;message id&gt;; false when it cannot be read or does not hold
        /// exactly one booking file.</summary>
        public bool Extract()
        {
            var tools = new Interop.srvBS.BSToolsClass();
            var person = WAC.Applications.Global.Portal.PortalRequest.GetAngemeldeterMitarbeiterEx();
            if (person != null) tools.BS_gsLeseIniDatei("KURZNAME=" + person.Kurzname, "", "");
            var mta = tools.BS_gsLeseIniDatei(tools.psWacIni, "PFADE", "MTA");
            var folder = Path.Combine(StubSettings.DataPath, mta == "" ? "MTA" : mta, MessageId.ToString("N"));
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                ZipFile.ExtractToDirectory(Datei, folder);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                log4net.LogManager.GetLogger(typeof(PortalNachrichtRueckBuchungenMta)).Warn($"{Datei}: {ex.Message}");
                return false;
            }
            var files = Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories);
            if (files.Length != 1) return false;
            BelegOrdner = folder;
            MtaFileName = files[0];
            return true;
        }
    }
}

namespace WAC.Applications.Portal.Conversation
{
    public enum NachrichtenStati { Displayed, Imported }

    /// <summary>The statuses of portal messages: dbo.tPortalNachrichtStatus, one row per message and status.</summary>
    public static class MessageStati
    {
        public static void SetStatus(string msgType, string idMsg, int idMandant, int idMitarbeiter, NachrichtenStati status, DateTime when)
        {
            var values = new object[] { idMsg, status.ToString(), msgType, idMandant, idMitarbeiter, when };
            if (PortalStammdaten.Execute("UPDATE dbo.tPortalNachrichtStatus SET MsgType = @p2, Ps_Id = @p3, Ps_Id_Mitarbeiter = @p4, Zeit = @p5 " +
                "WHERE MsgGuid = @p0 AND Status = @p1", values) == 0)
                PortalStammdaten.Execute("INSERT INTO dbo.tPortalNachrichtStatus (MsgGuid, Status, MsgType, Ps_Id, Ps_Id_Mitarbeiter, Zeit) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", values);
        }
    }
}

namespace WAC.Business.ReWe.GDPdU.Daten
{
    /// <summary>GDPdU (tax audit) copies of portal messages: &lt;DataPath&gt;/GDPdU/&lt;client id&gt;/&lt;received&gt;_&lt;file name&gt;.</summary>
    public static class GdpduDokumente
    {
        public static void GdpduNachrichtKopierenSilent(global::RConnect.Definitions.IPortalNachrichtRueckBuchungen nachricht, int idMandant)
        {
            var folder = Path.Combine(StubSettings.DataPath, "GDPdU", idMandant.ToString());
            Directory.CreateDirectory(folder);
            File.Copy(nachricht.Datei, Path.Combine(folder, $"{nachricht.Empfangen:yyyyMMddHHmmss}_{Path.GetFileName(nachricht.Datei)}"), true);
        }
    }
}
