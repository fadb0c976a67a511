/*
 * Runs the CPM program twice against a prepared installation, checks what its passes leave in the
 * database, the outbox and the log, and then calls two helpers of the jobs directly. CpmTests
 * seeds settings, clients, service agreements and an incoming agreements file, and starts the
 * program. It polls until the first run shows every expected trace, kills it, and starts a second
 * run on the same data to see that nothing already done is repeated. CpmRuleTests points
 * StubSettings.DataPath at a fresh temp folder, reaches a private method through reflection on an
 * object built without its constructor, and reads intervals from an ini file written there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Akte.ServerProcesses.Separate.Cpm;
using Akte.Stubs;
using Xunit;
using Einstellungen = WAC.Applications.Global.Portal.SqlOperations.Einstellungen;

namespace Akte.Tests
{
    /// <summary>The CPM background jobs (008) run as a program on an installation of their own.</summary>
    public class CpmTests : IDisposable
    {
        /// <summary>
        /// Passed to Start as it stands, with the id of a process from Sleeper as its first
        /// argument and AutoAufgabeId after it.
        /// </summary>
        private const string Program = "NG/Serverprozesse/Akte.ServerProcesses.Separate.Cpm.exe";
        /// <summary>
        /// xUnit creates a new instance of the class for each fact, so every test gets its own
        /// installation, and Dispose releases it afterwards.
        /// </summary>
        private readonly Installation _inst = new Installation();

        public void Dispose() => _inst.Dispose();

        [Fact]
        public void AllFourPassesRunAndTheNextPassSendsNothingTwice()
        {
            // Both agreements use the same Lohn template id. The second one finished before the
            // date stored below, and the test expects only the first to be marked finished.
            const string agreement = "2f0e4b5a-1111-4222-8333-444455556666", old = "3f0e4b5a-1111-4222-8333-444455556666";
            const string lohn = "aaaaaaaa-1111-4222-8333-444455556666";
            var since = new DateTime(2024, 1, 1);
            // A sync request stored as 150 minutes old; the first run is expected to answer it
            // with exactly one _FullSyncFailedResponse_ file in Portal/Ausgang.
            _inst.Execute("INSERT INTO dbo.Einstellungen (Ein_Schluessel, Ein_Datum, Ein_String) VALUES ('LastReceivedCpmSyncRequestMsg', @p0, 'MessageTextBody=Sync;MsgGuid=1b7c')",
                DateTime.Now.AddMinutes(-150));
            // The wait below expects the run to move this stored date past the start time, which
            // shows that the finished-agreements pass completed.
            _inst.Execute("UPDATE dbo.Einstellungen SET Ein_Datum = @p0 WHERE Ein_Schluessel = 'AutoAufgFinishedServiceAgreements'", since);
            // Two files for clients 10 and 20; afterwards only client 10 is expected in
            // Portal_Organization.
            _inst.Execute("INSERT INTO dbo.Akten (Akt_Id, Ps_Id) VALUES (100, 10), (200, 20); INSERT INTO dbo.MandantZusatz VALUES (10, 8), (20, 5)");
            // Agreement 1 counts two processes with none finished, yet dlAnzVorgBeendet is
            // expected to be 2 afterwards, although the file lists only its Lohn process.
            _inst.Execute("INSERT INTO dbo.tAuftrag_CPM (idAuftragCPM, GUIDServiceagreement, dlAnzahlVorgaenge, dlAnzVorgBeendet) VALUES (1, @p0, 2, 0), (2, @p1, 1, 0)", agreement, old);
            _inst.Execute("INSERT INTO dbo.tAuftrag_CPMVorgang (flAuftragCPM, GUIDVorgang, dcVorgangsName, ddtPeriodenEnde) VALUES " +
                "(1, @p0, 'Lohn', '2023-12-31'), (1, @p1, 'Fibu', NULL), (2, @p0, 'Lohn', '2022-12-31')", lohn, Guid.NewGuid());
            // The incoming file gives the first agreement one Lohn process with begin, end and
            // last active period, and the old agreement only an end. The stored ddBeendetAm is
            // expected to be the process's Ende, not the agreement's BeendetAm.
            Directory.CreateDirectory(Path.Combine(_inst.DataPath, "Portal/Eingang"));
            File.WriteAllText(Path.Combine(_inst.DataPath, "Portal/Eingang/BeendeteServicevereinbarungen.json"),
                "{ \"Mandanten\": [ { \"Name\": \"Muster GmbH\", \"Id\": \"99999999-1111-4222-8333-444455556666\", \"Servicevereinbarungen\": [\n" +
                $"  {{ \"Id\": \"{agreement}\", \"BeendetAm\": \"2024-07-01T10:00:00\", \"Vorgaenge\": [ {{ \"IdVorlage\": \"{lohn}\", \"Name\": \"Lohn\",\n" +
                "     \"Beginn\": \"2024-01-01T00:00:00\", \"Ende\": \"2024-06-30T00:00:00\", \"LetzteAktivePeriode\": \"06/2024\" } ] },\n" +
                $"  {{ \"Id\": \"{old}\", \"BeendetAm\": \"2023-05-01T10:00:00\", \"Vorgaenge\": [ {{ \"IdVorlage\": \"{lohn}\", \"Ende\": \"2023-04-30T00:00:00\" }} ] }} ] }} ] }}");
            _inst.Setting("Portal", "QueueId", "5e1d0f00-0000-4000-8000-00000000abcd");
            // One-second intervals let the licence sync and the finished-agreements pass repeat
            // within the wait, which needs at least two SyncOnlineLicenses calls in the output.
            _inst.Setting("Entwicklung", "SrvPrcOnlineLizenzIntervallSekunden", "1");
            _inst.Setting("Entwicklung", "SrvPrcFinishedServiceAgreementsIntervallSekunden", "1");
            // Taken before the start, so the wait can tell a date written by this run from the
            // seeded one.
            var started = DateTime.Now;

            // Start returns while the program keeps running; the test polls and then kills the
            // process.
            var first = _inst.Start(Program, $"{_inst.Sleeper().Id} AutoAufgabeId=1");
            // One condition per pass: the stored agreements date has moved, the licence sync was
            // called twice, the full sync has ended, and an organization row exists.
            Wait(() => (DateTime?)_inst.Scalar("SELECT Ein_Datum FROM dbo.Einstellungen WHERE Ein_Schluessel = 'AutoAufgFinishedServiceAgreements'") > started
                && Count(_inst.Output(first), "Aufruf PortalRequest.SyncOnlineLicenses") >= 2 && _inst.Output(first).Contains("Cpm.Fullsync - Ende")
                && _inst.Rows("SELECT Ps_Id FROM dbo.Portal_Organization").Count > 0, first);
            // Killing the first run and waiting for its exit keeps the two runs from working on
            // the same database and folders at once.
            first.Kill();
            first.WaitForExit();
            var second = _inst.Start(Program, $"{_inst.Sleeper().Id} AutoAufgabeId=1");
            // The second run must report that an action was already done for this case. The outbox
            // checks below count files from both runs, so Single shows that neither message was
            // sent twice.
            Wait(() => _inst.Output(second).Contains("bereits zu diesem Fall geschehen") && _inst.Output(second).Contains("OhnePortal = 0"), second);
            second.Kill();

            var output = _inst.Output(first);
            // Only the first run's output is searched for these log lines.
            Assert.Contains("Keine Lohn-Lizenz vorhanden", output);
            Assert.Contains("ERROR Cpm.General - Der Lizenzserver hat den Abgleich der Online-Lizenzen abgelehnt", output);
            var outbox = Directory.GetFiles(Path.Combine(_inst.DataPath, "Portal/Ausgang")).Select(Path.GetFileName).ToList();
            Assert.Single(outbox, f => f.Contains("_FullSyncFailedResponse_"));
            Assert.Single(outbox, f => f.Contains("_OrganizationCreate_"));
            Assert.Equal(new object[] { 10 }, _inst.Rows("SELECT Ps_Id FROM dbo.Portal_Organization").Select(r => r[0]));
            Assert.Equal(new object[] { "06/2024", new DateTime(2024, 1, 1), new DateTime(2024, 6, 30) },
                _inst.Rows("SELECT dcEndeperiode, ddtPeriodenBeginn, ddtPeriodenEnde FROM dbo.tAuftrag_CPMVorgang WHERE flAuftragCPM = 1 AND dcVorgangsName = 'Lohn'")[0]);
            // The row that is finished belongs to agreement 1; the Single check below confirms
            // that the older agreement was not marked finished too.
            Assert.Equal(new object[] { 1, new DateTime(2024, 6, 30), 2 }, _inst.Rows("SELECT idAuftragCPM, ddBeendetAm, dlAnzVorgBeendet FROM dbo.tAuftrag_CPM WHERE ddBeendetAm IS NOT NULL")[0]);
            Assert.Single(_inst.Rows("SELECT 1 FROM dbo.tAuftrag_CPM WHERE ddBeendetAm IS NOT NULL"));
        }

        /// <summary>
        /// Counts non-overlapping matches, and Escape makes the dot in the search text literal: two
        /// log lines containing "Aufruf PortalRequest.SyncOnlineLicenses" give 2.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        private void Wait(Func<bool> done, Process process)
        {
            // Polls up to 600 times at 100 ms, about a minute, and stops as soon as done holds.
            // The assert calls done once more and shows the process's output as the message if it
            // fails.
            for (int i = 0; i < 600 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), _inst.Output(process));
        }
    }

    /// <summary>The rules of the CPM jobs, run in this process.</summary>
    [Collection("InProcess")]
    public class CpmRuleTests : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) gives each test instance a folder of its
        /// own.
        /// </summary>
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "akte_cpm" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// StubSettings.DataPath and Helper.Static.Log are static and shared with the other
        /// InProcess classes, so each constructor sets them again before the test body.
        /// </summary>
        public CpmRuleTests()
        {
            Directory.CreateDirectory(_dataPath);
            StubSettings.DataPath = _dataPath;
            Akte.ServerProcesses.Separate.Helper.Static.Log = log4net.LogManager.GetLogger(typeof(CpmRuleTests));
        }

        /// <summary>
        /// Deletes the folder recursively, including the stubs.ini written by the interval test.
        /// </summary>
        public void Dispose() => Directory.Delete(_dataPath, true);

        [Fact]
        public void GetValueFromEinStringReadsTheTrimmedValueOfTheKeyIgnoringCase()
        {
            // GetUninitializedObject skips the constructor, so only the arguments passed through
            // Invoke matter; the separator between pairs is ';'.
            var monitoring = FormatterServices.GetUninitializedObject(typeof(BoFullsyncMonitoring));
            var method = typeof(BoFullsyncMonitoring).GetMethod("GetValueFromEinStringInEinstellungen", BindingFlags.NonPublic | BindingFlags.Instance);
            string Value(string einString, string key) => (string)method.Invoke(monitoring, new object[] { new Einstellungen { EinString = einString }, key, ';' });

            // The key matches ignoring case and the value is trimmed. A missing key gives null,
            // and so does a pair with a second '='.
            Assert.Equal("Sync bitte", Value("MessageTextBody= Sync bitte ;MsgGuid=1b7c", "MessageTextBody"));
            Assert.Equal("1b7c", Value("MessageTextBody=Sync;msgguid=1b7c", "MsgGuid"));
            Assert.Null(Value("MessageTextBody=Sync", "MsgGuid"));
            Assert.Null(Value("MsgGuid=a=b", "MsgGuid"));
        }

        [Fact]
        public void GetIntervallReadsSecondsFromEntwicklungElseTheDefault()
        {
            // The test writes the values that GetIntervall is expected to find into stubs.ini in
            // the data folder.
            var ini = Path.Combine(_dataPath, "stubs.ini");
            Ini.Write(ini, "Entwicklung", "Eins", "5");
            Ini.Write(ini, "Entwicklung", "Zwei", "abc");
            Ini.Write(ini, "Anderes", "Drei", "7");

            // Only a number in section Entwicklung counts: 5 gives five seconds, while "abc" or a
            // key in another section fall back to the given 60. Without a default argument, a
            // missing key yields one day.
            Assert.Equal(TimeSpan.FromSeconds(5), StaticCpm.GetIntervall("Eins", 60));
            Assert.Equal(TimeSpan.FromSeconds(60), StaticCpm.GetIntervall("Zwei", 60));
            Assert.Equal(TimeSpan.FromSeconds(60), StaticCpm.GetIntervall("Drei", 60));
            Assert.Equal(TimeSpan.FromDays(1), StaticCpm.GetIntervall("Fehlt"));
        }
    }
}
