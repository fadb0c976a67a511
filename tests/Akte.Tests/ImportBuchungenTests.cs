using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Akte.Tests
{
    /// <summary>The booking import 003 as 001 starts it: user 1 (ADM, password geheim) imports for client 100 (Nr 10001).</summary>
    public class ImportBuchungenTests : IDisposable
    {
        private const string Program = "NG/Serverprozesse/Akte.ServerProcesses.Separate.ImportBuchungen.exe";
        private readonly Installation _inst = new Installation();

        public ImportBuchungenTests()
        {
            bool encrypt = true;
            _inst.Execute("INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr, Ps_KurzName) VALUES (1, 1, 'ADM'), (100, 10001, 'MUSTER')");
            _inst.Execute("INSERT INTO dbo.SYS_Passwort (Ps_Id, Passwort) VALUES (1, @p0)", new Interop.srvBS.BSCryptClass().gsCryptStringRC4Hex("ADMgeheim", "AKTE", ref encrypt));
        }

        public void Dispose() => _inst.Dispose();

        private string Run(string more = "") => _inst.Run(Program, $"{_inst.Sleeper().Id} MitarbeiterId=1 Mandant=100 AutoAufgabeId=5 {more}");

        private void Wj(string beginn, string ende) => _inst.Execute("INSERT INTO dbo.Wirtschaftsjahr (Ps_Id, Wj_Beginn, Wj_Ende) VALUES (100, @p0, @p1)", DateTime.Parse(beginn), DateTime.Parse(ende));

        /// <summary>An MTA message: a zip with the booking file; returns its id.</summary>
        private int Message(string name, string buchungsmonat, string csv)
        {
            Directory.CreateDirectory(Path.Combine(_inst.DataPath, "Portal/Rueck"));
            using (var zip = new ZipArchive(File.Create(Path.Combine(_inst.DataPath, "Portal/Rueck", name + ".zip")), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("buchungen.csv").Open()))
                writer.Write(csv);
            return (int)_inst.Scalar("INSERT INTO dbo.tPortalNachricht (Typ, MsgType, Ps_Id, MandantNr, Datei, Beschreibung, Buchungsmonat) " +
                "VALUES ('RueckBuchungenMta', 'RueckBuchungen', 100, 10001, @p0, @p1, @p2) RETURNING Id", $"Portal/Rueck/{name}.zip", name, DateTime.Parse(buchungsmonat));
        }

        private bool Verarbeitet(int id) => (bool)_inst.Scalar("SELECT IsVerarbeitet FROM dbo.tPortalNachricht WHERE Id = @p0", id);

        [Fact]
        public void ImportsTheMessageWithAFiscalYearAndLeavesTheOtherOpen()
        {
            Wj("2024-01-01", "2024-12-31");
            int maerz = Message("Maerz", "2024-03-01", "Datum;Konto;Gegenkonto;Betrag;Beleg;Text\n15.03.2024;4930;1200;119,00;RE-1;Papier\n;4210;1200;1.000,50;RE-2;Miete\n");
            int alt = Message("Alt", "2023-06-01", "15.06.2023;4930;1200;10,00;RE-3;Alt\n");

            Run();

            Assert.Equal(new[] { "2024-03-15 4930 1200 119.00 RE-1", "2024-03-01 4210 1200 1000.50 RE-2" },
                _inst.Rows("SELECT Bus_Datum, Bus_Konto, Bus_Gegenkonto, Bus_Betrag, Bus_Beleg FROM dbo.Buchungssatz b JOIN dbo.Wirtschaftsjahr w ON w.Wj_Id = b.Wj_Id WHERE b.Ps_Id = 100 ORDER BY Bus_Id")
                    .Select(r => $"{r[0]:yyyy-MM-dd} {r[1]} {r[2]} {r[3]:0.00} {r[4]}".Replace(',', '.')));
            Assert.Equal(new object[] { "Displayed", "Imported" }, _inst.Rows("SELECT s.Status FROM dbo.tPortalNachrichtStatus s " +
                "JOIN dbo.tPortalNachricht n ON s.MsgGuid = CAST(n.MsgGuid AS varchar(36)) WHERE n.Id = @p0 AND s.Ps_Id = 100 AND s.Ps_Id_Mitarbeiter = 1 ORDER BY s.Status", maerz).Select(r => r[0]));
            Assert.True(Verarbeitet(maerz));
            Assert.False(Verarbeitet(alt));
            Assert.Equal(0, _inst.Scalar("SELECT COUNT(*) FROM dbo.tPortalNachricht WHERE GesperrtVon IS NOT NULL"));
            Assert.Single(Directory.GetFiles(Path.Combine(_inst.DataPath, "GDPdU/100"), "*_Maerz.zip"));
            Assert.Equal(1, _inst.Scalar("SELECT COUNT(*) FROM dbo.tAutoAufgabeProtokoll WHERE flAutoAufgabeId = 5 AND LogLevel = 3 " +
                "AND Beschreibung LIKE 'Nachricht Alt %nicht importiert: Wirtschaftsjahr nicht vorhanden'"));

            Run();

            Assert.Equal(2, _inst.Scalar("SELECT COUNT(*) FROM dbo.Buchungssatz"));
            Assert.False(Verarbeitet(alt));
        }

        [Fact]
        public void SignInFailsWithAWrongPassword()
        {
            _inst.Setting("Produkt", "SetupType", "Rewe");
            string Crypted(string value) { bool encrypt = true; return new Interop.srvBS.BSCryptClass().gsCryptStringRC4Hex(value, "RC4_KEY_PLACEHOLDER", ref encrypt); }

            var output = Run("Crypted=" + Crypted("1|falsch"));

            Assert.Contains("Das Kennwort ist nicht korrekt.", output);
            Assert.Contains("Login Mitarbeiter erfolgreich: False", output);
            Assert.Contains("Login Mitarbeiter erfolgreich: True", Run("Crypted=" + Crypted("1|geheim")));
        }

        [Fact]
        public void SignInRefusesACallerThatIsNotTheServiceProcess()
        {
            var output = _inst.Run(Program, $"{System.Diagnostics.Process.GetCurrentProcess().Id} MitarbeiterId=1 Mandant=100 AutoAufgabeId=5");

            Assert.Contains("Es liegt eine unzulässige Konstellation vor.", output);
            Assert.Contains("Login Mitarbeiter erfolgreich: False", output);
            Assert.Equal(1, _inst.Scalar("SELECT COUNT(*) FROM dbo.tAutoAufgabeProtokoll WHERE LogLevel = 4 AND Beschreibung LIKE '%unzulässige Konstellation%'"));
        }

        [Fact]
        public void FiscalYearIsFoundByTheFirstOrLastDayOfTheBookingMonth()
        {
            Wj("2024-01-01", "2024-03-10");
            Wj("2024-05-20", "2024-12-31");
            int ersterTag = Message("Maerz", "2024-03-15", "01.03.2024;4930;1200;1,00;A;\n");
            int letzterTag = Message("Mai", "2024-05-15", "31.05.2024;4930;1200;1,00;B;\n");
            int keiner = Message("April", "2024-04-15", "30.04.2024;4930;1200;1,00;C;\n");

            Run();

            Assert.True(Verarbeitet(ersterTag));
            Assert.True(Verarbeitet(letzterTag));
            Assert.False(Verarbeitet(keiner));
        }
    }
}
