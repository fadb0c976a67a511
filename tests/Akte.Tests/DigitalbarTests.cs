/*
 * Runs the document import program on a watch folder of a fresh installation and checks where each
 * file and record ends up, then tests the deadline calculation and the template property lookup in
 * this process. An import is a document file plus an XML descriptor that names the file type, file
 * number, year and document name; Descriptor writes such XML and Run runs the program once on the
 * folder. The import tests seed clients, templates and deadline rules as SQL, run once, and
 * compare database rows, the document store under Dokumente, the archive and the watch folder.
 * Calculate and Props feed TermCalculator and getFristtypFromPropString directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Akte.ServerProcesses.Separate.Digitalbar;
using Akte.Stubs;
using WAC.Common.KOrg.TransferableObjectSystem.ObjectMapping;
using Xunit;

namespace Akte.Tests
{
    /// <summary>The document import (005): the program on a watch folder, then the deadline and template rules.</summary>
    [Collection("InProcess")]
    public class DigitalbarTests : IDisposable
    {
        private const string Program = "NG/Serverprozesse/Akte.ServerProcesses.Separate.Digitalbar.exe";
        // Client 17 (number 10001) with its yearly record 2020: root node 1 of file 5 in period 3.
        private const string ClientRecord = "INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr, Ps_KurzName) VALUES (17, 10001, 'MUSTER'), (40, 1, 'KANZLEI');" +
            "INSERT INTO dbo.Aktenvorlagen_Namen VALUES (1, 1), (8, 8); INSERT INTO dbo.Akten (Akt_Id, Ps_Id, AVN_Id) VALUES (5, 17, 1);" +
            "INSERT INTO dbo.Zeitraum VALUES (3, '2020-12-31'); INSERT INTO dbo.Aktenstruktur (AS_Id, Akt_Id, Zt_Id, AS_Text, AS_SortNr) VALUES (1, 5, 3, 'Jahresakte 2020', 0);";
        private readonly Installation _inst = new Installation();
        /// <summary>
        /// The constructor creates this folder, and Run passes it to the program as WatchPath.
        /// </summary>
        private string Watch => Path.Combine(_inst.DataPath, "Eingang");

        public DigitalbarTests()
        {
            // StubSettings.DataPath and the log are static, so they are set for each instance;
            // this is why the class joins the InProcess collection.
            StubSettings.DataPath = _inst.DataPath;
            Akte.ServerProcesses.Separate.Helper.Static.Log = log4net.LogManager.GetLogger(typeof(DigitalbarTests));
            Directory.CreateDirectory(Watch);
        }

        public void Dispose() => _inst.Dispose();

        [Fact]
        public void FilesTheDocumentArchivesItAndWritesTheMailLogEntryWithItsDeadline()
        {
            // Client 17 has responsible staff member 30 and firm 40. Template 200 carries a
            // property string naming deadline type 3 for incoming mail, and steps 300 and 600 of
            // that type are checked at the end.
            _inst.Execute(ClientRecord + "INSERT INTO dbo.tMandantVerantwortliche VALUES (17, 30, 40, NULL);" +
                "INSERT INTO dbo.Dokumentvorlagen VALUES (200, 1000, 7, 7, 1, @p0); INSERT INTO dbo.tTermType VALUES (3, 'Einspruch');" +
                "INSERT INTO dbo.tTermStepType (flTermType, dlStepType, dlBasedOnStepType, dlIncrement, dlIncrementType, dlDateModifier) " +
                "VALUES (3, 300, 0, 1, 1, 4), (3, 600, 5, 1, 2, 16)", Props("lFristtypEingang", "3"));
            // The "&" in the file name is written as &amp; in the descriptor XML and must come
            // through as a plain "&" in the stored path.
            File.WriteAllText(Path.Combine(Watch, "brief&co.pdf"), "%PDF-1.4 Brief");
            Descriptor("brief.xml", 1, 2020, "brief&amp;co.pdf", "<DokumentvorlageId>200</DokumentvorlageId><PostbuchEinAus>E</PostbuchEinAus>");
            // An archive holding a ten-day-old file; with ArchivClearDays=5 it is expected to be
            // gone afterwards, leaving only the two imported files.
            var archiv = Path.Combine(_inst.DataPath, "Archiv");
            Directory.CreateDirectory(archiv);
            File.WriteAllText(Path.Combine(archiv, "alt.pdf"), "alt");
            File.SetLastWriteTime(Path.Combine(archiv, "alt.pdf"), DateTime.Now.AddDays(-10));
            _inst.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";   // a German server writes dates day first

            Run($"ArchivPath={archiv} ArchivClearDays=5 Postbucheintrag=1");

            // Single fails unless exactly one document was filed.
            var doc = _inst.Rows("SELECT DI_Id, Ps_Id, Zt_Id, DokV_ID, dcFilePath, DI_AngelegtAm, DI_DocInfo FROM dbo.DokumentInfo").Single();
            // The stored path is client id, year, then the name with the new document id before
            // the extension: document 1 would give 17/2020/brief&co_1.pdf.
            var file = $"17/2020/brief&co_{doc[0]}.pdf";
            // Skip(1) drops the generated id. Period 3 is the period of root node 1 in file 5.
            Assert.Equal(new object[] { 17, 3, 1, file }, doc.Skip(1).Take(4));
            Assert.Equal(DateTime.Today, ((DateTime)doc[5]).Date);
            // DI_DocInfo is XML whose first ELEMENT holds the same relative path in its VALUE
            // attribute.
            Assert.Equal(file, System.Xml.Linq.XDocument.Parse((string)doc[6]).Root.Element("ELEMENT").Attribute("VALUE").Value);
            // The document's node hangs under a node named "Dateiimport Aktenmanager", whose
            // parent is root node 1. App_Id 1000 matches the value seeded with template 200.
            Assert.Equal(new object[] { 5, "brief&co", 12, 1000, "Dateiimport Aktenmanager", 1 }, _inst.Rows("SELECT d.Akt_Id, d.AS_Text, d.Reg_Id, " +
                "d.App_Id, n.AS_Text, n.AS_ParentId FROM dbo.Aktenstruktur d JOIN dbo.Aktenstruktur n ON n.AS_Id = d.AS_ParentId WHERE d.DI_Id = @p0", doc[0]).Single());
            // The document is copied into the store and the descriptor moves beside it, copies of
            // both land in the archive, and the watch folder ends empty.
            Assert.Equal("%PDF-1.4 Brief", File.ReadAllText(Path.Combine(_inst.DataPath, "Dokumente", file)));
            Assert.True(File.Exists(Path.Combine(_inst.DataPath, "Dokumente/17/2020/brief.xml")));
            Assert.Equal(new[] { "brief&co.pdf", "brief.xml" }, Directory.GetFiles(archiv).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(Watch));

            // flBasedOnTermType 3 is the type read from the template's lFristtypEingang for
            // direction E.
            var term = _inst.Scalar("SELECT idTerm FROM dbo.tTerm WHERE flBasedOnTermType = 3");
            // The mail log entry links the firm, the client, responsible staff member 30,
            // direction E, the stored path and the deadline just found.
            Assert.Equal(new object[] { 40, 17, 30, 1, "E", 7, (short)1, file, term },
                _inst.Rows("SELECT flKanzId, flManId, flMitIdZust, dlPBNr, dcEinAus, flRegId, diDokTyp, dcFilePath, flFrist FROM dbo.tPostbuch").Single());
            // Step 300 is expected at the last day of next month: if today falls in March, the
            // step lies on the last day of April.
            var month = DateTime.Today.AddMonths(1);
            var steps = _inst.Rows("SELECT dlStepType, ddDate FROM dbo.tTermStep WHERE flTermID = @p0 AND dlStepType > 5 ORDER BY 1", term);
            Assert.Equal(new object[] { 300, new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month)) }, steps[0]);
            Assert.Equal(new object[] { 600, new DateTime(2024, 12, 31) }, steps[1]);   // a year after today, limited to 2020 + 4
        }

        [Fact]
        public void RefusesANameOutsideTheFolderAndKeepsTheStaffFileRules()
        {
            // Staff member 50 (ANNA) is denied right 30: her document goes to the central staff file 80, not to her own (81).
            _inst.Execute(ClientRecord + "INSERT INTO dbo.Person_v4 (Ps_Id, Ps_Nr, Ps_KurzName) VALUES (50, 3, 'ANNA');" +
                "INSERT INTO dbo.Personalie (Pl_Id, Ps_Id) VALUES (500, 50); INSERT INTO dbo.Mitarbeiter_Zeit_v4 (Pl_Id) VALUES (500);" +
                "INSERT INTO dbo.Akten (Akt_Id, Ps_Id, AVN_Id, flIDMit) VALUES (80, 40, 8, NULL), (81, 40, 8, 50);" +
                "INSERT INTO dbo.Aktenstruktur (AS_Id, Akt_Id, AS_Text, AS_SortNr) VALUES (10, 80, 'Mitarbeiterakte', 0), (11, 81, 'Mitarbeiterakte ANNA', 0);" +
                "INSERT INTO dbo.BRRecht (Re_Zugriff, Re_PsIdMa, Re_RfId) VALUES (2, 50, 30)");
            // x.pdf lies in the data folder, one level above Eingang. The descriptor's "../x.pdf"
            // is refused, so a.xml stays in the watch folder and x.pdf stays where it is.
            File.WriteAllText(Path.Combine(_inst.DataPath, "x.pdf"), "%PDF outside");
            Descriptor("a.xml", 1, 2020, "../x.pdf");
            // b has no staff short name and is left in the folder with its descriptor. c names
            // "anna" in lower case and is still matched to staff member 50; because of the denial
            // of right 30 it goes to central file 80.
            foreach (var name in new[] { "b.pdf", "c.pdf" }) File.WriteAllText(Path.Combine(Watch, name), "%PDF " + name);
            Descriptor("b.xml", 8, 0, "b.pdf");
            Descriptor("c.xml", 8, 0, "c.pdf", "<MitarbeiterKurzname>anna</MitarbeiterKurzname>");

            // No extra arguments: no archive and no mail log entry.
            Run("");

            // Only c was filed, so its two files are gone, and a.xml, b.pdf and b.xml are left.
            Assert.Equal(new object[] { 80, "c" }, _inst.Rows("SELECT a.Akt_Id, a.AS_Text FROM dbo.DokumentInfo d JOIN dbo.Aktenstruktur a ON a.DI_Id = d.DI_Id").Single());
            Assert.Equal(new[] { "a.xml", "b.pdf", "b.xml" }, Directory.GetFiles(Watch).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(_inst.DataPath, "x.pdf")));
            // Joins the descriptions of all log entries, one per line, so each message can be
            // found in one string.
            var log = string.Join("\n", _inst.Rows("SELECT Beschreibung FROM dbo.tAutoAufgabeProtokoll").Select(r => r[0]));
            Assert.Contains("'../x.pdf' verweist nicht auf eine Datei im Importordner", log);
            Assert.Contains("Mitarbeiter-Kurzname nicht angegeben", log);
            Assert.Contains("Mitarbeiterakte individuell pflegen' ist für den Mitarbeiter 'anna' (MitId: 50) nicht gesetzt", log);
        }

        [Fact]
        public void TermCalculatorMovesDatesOffHolidaysAndWeekendsAndLimitsStepsOnTheDeclarationDate()
        {
            // Type 9 with five step rules. Step 200 is based on step 100 and step 600 on step 5,
            // so step 200 counts from the already moved date of step 100.
            _inst.Execute("INSERT INTO dbo.tTermType VALUES (9, 'Regeln'); INSERT INTO dbo.tTermStepType " +
                "(flTermType, dlStepType, dlBasedOnStepType, dlIncrement, dlIncrementType, dlDateModifier) VALUES " +
                "(9, 100, 0, 8, 0, 1), (9, 200, 100, 1, 1, 8), (9, 300, 0, 0, 0, 64), (9, 400, 0, 19, 0, 1), (9, 600, 5, 1, 2, 16)");
            // Base Thursday 18.12.2025; declaration 10.03.2025.
            var bavaria = Calculate((int)Holiday.FederalState.Bayern, 2018);
            Assert.Equal(new DateTime(2025, 12, 29), bavaria[100].Date);   // Fri 26.12. holiday, then the weekend
            Assert.Equal("Zweiter Weihnachtsfeiertag, Samstag, Sonntag", bavaria[100].DateModifiedBecause);
            Assert.Equal(new DateTime(2026, 3, 31), bavaria[200].Date);    // 29.01.2026: end of quarter
            Assert.Equal(new DateTime(2026, 1, 1), bavaria[300].Date);     // begin of next year
            Assert.Equal(new DateTime(2026, 1, 7), bavaria[400].Date);     // 06.01. Epiphany in Bavaria
            Assert.Equal(new DateTime(2022, 12, 31), bavaria[600].Date);   // 31.12.2026 limited to assessment year 2018 + 4

            var germany = Calculate((int)Holiday.FederalState.GesamtBRD, 2023);
            // Nationwide, Epiphany is no holiday, so base plus 19 days keeps its date.
            Assert.Equal(new DateTime(2026, 1, 6), germany[400].Date);
            Assert.Equal(new DateTime(2026, 12, 31), germany[600].Date);   // within three years: not limited
        }

        [Fact]
        public void DeadlineTypeComesFromTheTemplatesPropertyForTheDirection()
        {
            var props = Props("lFristtypEingang", "3").Replace("</PROPCOL>", "<ELEMENT NAME=\"lFristtypAusgang\" VBTYPE=\"3\" VALUE=\"4\" DEFAULT=\"1\"/></PROPCOL>");
            // Direction E reads lFristtypEingang and A reads lFristtypAusgang. A property string
            // without that element, or XML that does not parse, such as the unclosed "<PROPCOL",
            // yields 1.
            Assert.Equal(3, SqlOperations.getFristtypFromPropString(props, "E"));
            Assert.Equal(4, SqlOperations.getFristtypFromPropString(props, "A"));
            Assert.Equal(1, SqlOperations.getFristtypFromPropString(Props("sURL", "x"), "E"));
            Assert.Equal(1, SqlOperations.getFristtypFromPropString("<PROPCOL", "E"));
        }

        private Dictionary<int, WAC_TermStep> Calculate(int federalState, int assessmentYear)
        {
            // The base has a time of day, while the expected step dates are whole days.
            var term = new WAC_Term { BasedOnTermType = 9, BaseDate = new DateTime(2025, 12, 18, 9, 30, 0), DeclarationDate = new DateTime(2025, 3, 10),
                FederalState = federalState, AssessmentYear = assessmentYear };
            // The term is passed by ref. Steps are keyed by StepType, so two steps of the same
            // type would make ToDictionary throw.
            Assert.True(new TermCalculator().ReinitializeAndCalculate(ref term));
            return term.StepsTyped.Cast<WAC_TermStep>().ToDictionary(s => s.StepType);
        }

        /// <summary>
        /// Serves both as a template's stored properties and as input to getFristtypFromPropString;
        /// a second element is added by replacing the closing tag.
        /// </summary>
        private static string Props(string name, string value) =>
            $"<?xml version=\"1.0\"?><PROPCOL VERSIONOFFORMAT=\"103\" VERSIONOFDATA=\"0\"><ELEMENT NAME=\"{name}\" VBTYPE=\"3\" VALUE=\"{value}\" DEFAULT=\"1\"/></PROPCOL>";

        /// <summary>
        /// Values are inserted unescaped, so callers escape "&amp;" themselves, as with
        /// brief&amp;amp;co.pdf. The file number is always 10001, the number of client 17.
        /// </summary>
        private void Descriptor(string name, int aktentyp, int jahr, string dokument, string more = "") =>
            File.WriteAllText(Path.Combine(Watch, name), $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Import><Aktentyp>{aktentyp}</Aktentyp>" +
                $"<Aktennummer>10001</Aktennummer><Aktenjahr>{jahr}</Aktenjahr><Dokumentname>{dokument}</Dokumentname>{more}</Import>");

        /// <summary>
        /// MitarbeiterId=30 and AutoAufgabeId=7 are fixed, and the caller's arguments come between
        /// WatchPath and AutoAufgabeId.
        /// </summary>
        private void Run(string arguments) =>
            _inst.Run(Program, $"{_inst.Sleeper().Id} MitarbeiterId=30 WatchPath={Watch} {arguments} AutoAufgabeId=7");
    }
}
