// Stand-in for the maker's business library RConnect.Definitions.Fibu: a client's financial accounting, its fiscal
// years (dbo.Wirtschaftsjahr) and the booking import that reads a booking file into dbo.Buchungssatz
// (db/schema-fibu.sql).
//
// Booking file: text (UTF-8), one booking per line, fields separated by ';':
//     Datum;Konto;Gegenkonto;Betrag;Beleg;Text
//     15.01.2024;4930;1200;119,00;RE-17;Büromaterial
// Datum dd.MM.yyyy (empty: the import's DefaultBuchungsdatum) inside a fiscal year of the client; Konto (debit) and
// Gegenkonto (credit) whole numbers; Betrag a decimal number with decimal comma; Beleg at most 36 characters; Text
// the rest of the line. Empty lines, lines starting with '#' and a header line starting with "Datum" are skipped.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace RConnect.Definitions.Fibu
{
    public interface IFibuProject : IDisposable
    {
        BuchungsImport GetBuchungsImport();
        object GetWJ(DateTime datum);
    }

    /// <summary>A fiscal year of a client (dbo.Wirtschaftsjahr).</summary>
    public class Wirtschaftsjahr
    {
        public int Id { get; set; }
        public DateTime Beginn { get; set; }
        public DateTime Ende { get; set; }
    }

    public class FibuProject : IFibuProject
    {
        internal FibuProject(IMandant mandant) { Mandant = mandant; }

        internal IMandant Mandant { get; }

        public BuchungsImport GetBuchungsImport() => new BuchungsImport(this);

        /// <summary>The client's fiscal year that contains the day of datum; null when there is none.</summary>
        public object GetWJ(DateTime datum)
        {
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            using (var cmd = new SqlCommand("SELECT Wj_Id, Wj_Beginn, Wj_Ende FROM dbo.Wirtschaftsjahr WHERE Ps_Id = @psId AND Wj_Beginn <= @datum AND Wj_Ende >= @datum", conn))
            {
                cmd.Parameters.AddWithValue("@psId", Mandant.MandantId);
                cmd.Parameters.AddWithValue("@datum", datum.Date);
                using (var reader = cmd.ExecuteReader())
                    return reader.Read() ? new Wirtschaftsjahr { Id = reader.GetInt32(0), Beginn = reader.GetDateTime(1), Ende = reader.GetDateTime(2) } : null;
            }
        }

        public void Dispose() { }
    }

    public class BuchungsImport : IDisposable
    {
        private readonly FibuProject _project;

        internal BuchungsImport(FibuProject project) { _project = project; }

        public bool WarnungenUnterdrueckenDefault { get; set; }
        public string ConfigDatei { get; set; }
        public DateTime DefaultBuchungsdatum { get; set; }
        public string BelegOrdner { get; set; }
        public List<string> Fehlermeldungen { get; } = new List<string>();

        /// <summary>Imports the booking file into the project's client: all lines or none. Returns 0 when every line
        /// was imported, else the number of rejected lines (each listed in Fehlermeldungen), -1 when the file cannot
        /// be read or belongs to another client.</summary>
        public int StartImport(int mandantNr, bool isKanzlei, string fileName)
        {
            Fehlermeldungen.Clear();
            var mandant = _project.Mandant;
            if (mandantNr != mandant.MandantNr || isKanzlei != mandant.IsKanzlei())
            {
                Fehlermeldungen.Add($"Protokoll Error Die Buchungsdatei gehört nicht zu {(mandant.IsKanzlei() ? "Kanzlei" : "Mandant")} {mandant.MandantNr}.");
                return -1;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception ex)
            {
                Fehlermeldungen.Add($"Protokoll Error Die Buchungsdatei {fileName} kann nicht gelesen werden: {ex.Message}");
                return -1;
            }

            var german = CultureInfo.GetCultureInfo("de-DE");
            var buchungen = new List<object[]>();
            int rejected = 0;
            for (int n = 0; n < lines.Length; n++)
            {
                var line = lines[n].Trim();
                if (line == "" || line.StartsWith("#") || line.StartsWith("Datum", StringComparison.OrdinalIgnoreCase)) continue;
                var f = line.Split(new[] { ';' }, 6);
                string error = null;
                DateTime datum = DefaultBuchungsdatum;
                int konto = 0, gegenkonto = 0;
                decimal betrag = 0;
                if (f.Length < 6) error = "6 Felder erwartet";
                else if (f[0].Trim() != "" && !DateTime.TryParseExact(f[0].Trim(), "dd.MM.yyyy", german, DateTimeStyles.None, out datum)) error = "Datum ungültig";
                else if (!int.TryParse(f[1].Trim(), out konto) || !int.TryParse(f[2].Trim(), out gegenkonto)) error = "Konto ungültig";
                else if (!decimal.TryParse(f[3].Trim(), NumberStyles.Number, german, out betrag)) error = "Betrag ungültig";
                else if (f[4].Trim().Length > 36) error = "Beleg länger als 36 Zeichen";
                var wj = error == null ? (Wirtschaftsjahr)_project.GetWJ(datum) : null;
                if (error == null && wj == null) error = $"kein Wirtschaftsjahr zum {datum:dd.MM.yyyy}";
                if (error != null)
                {
                    rejected++;
                    Fehlermeldungen.Add($"Protokoll Error Zeile {n + 1}: {error}: {lines[n]}");
                    continue;
                }
                buchungen.Add(new object[] { mandant.MandantId, wj.Id, datum.Date, konto, gegenkonto, betrag, f[4].Trim(), f[5].Trim(), Path.GetFileName(fileName) });
            }

            if (rejected == 0)
            {
                using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var values in buchungen)
                    {
                        using (var cmd = Akte.Stubs.PortalStammdaten.Command("INSERT INTO dbo.Buchungssatz (Ps_Id, Wj_Id, Bus_Datum, Bus_Konto, Bus_Gegenkonto, Bus_Betrag, Bus_Beleg, Bus_Text, Bus_Datei) " +
                            "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", conn, values))
                        {
                            cmd.Transaction = tx;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            Fehlermeldungen.Add($"Protokoll Info {Path.GetFileName(fileName)}: {buchungen.Count + rejected} Buchungen gelesen, " +
                (rejected == 0 ? $"{buchungen.Count} importiert." : $"{rejected} abgewiesen, keine importiert."));
            return rejected;
        }

        public void Dispose() { }
    }
}
