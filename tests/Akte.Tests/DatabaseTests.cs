/*
 * Tests database work of the server-process helpers and of the CPM code, run in this process:
 * storing log entries and cleaning them up, a table lookup, saving a finished service agreement,
 * and a fetch that fails and is tried again. Each test instance gets its own Installation, points
 * StubSettings.DataPath at it and sets the shared log. That is why the class belongs to InProcess,
 * which InProcessCollection declares with parallel runs disabled so that no test changes those
 * static values under another. Private members are reached through reflection on objects created
 * without their constructor.
 */
using System;
using System.IO;
using System.Threading;
using Akte.ServerProcesses.Separate.Helper;
using Akte.Stubs;
using Xunit;
using static Akte.ServerProcesses.Separate.Helper.Enums;
using Agreement = Dorrinex.Business.Global.PortalApiHelper.BeendeteServicevereinbarungen;

namespace Akte.Tests
{
    /// <summary>Tests that run the programs' code in this process share the stand-ins' static settings.</summary>
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public class InProcessCollection { }

    [Collection("InProcess")]
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Created per test instance and disposed after each test.
        /// </summary>
        private readonly Installation _installation = new Installation();

        /// <summary>
        /// Set in the constructor, before any test body, so that code called by the test works on
        /// this installation and logs to this class's logger.
        /// </summary>
        public DatabaseTests()
        {
            StubSettings.DataPath = _installation.DataPath;
            Static.Log = log4net.LogManager.GetLogger(typeof(DatabaseTests));
        }

        public void Dispose() => _installation.Dispose();

        [Fact]
        public void LogEntryIsStoredWithItsKindAndTaskId()
        {
            // LogEntry returns whether the entry was stored; 17 is the task id expected back in
            // flAutoAufgabeId.
            Assert.True(new Logging(AufgabenArt.GalreVik, 17).LogEntry(LogLevel.Warn, "Text"));

            // The kind is stored as a key into tAutoAufgabenArt, hence the join. ProcessId must be
            // this test process's id, because Logging runs inside it.
            var row = _installation.Rows("SELECT p.LogLevel, p.Beschreibung, a.AutoAufgabenArt, p.ProcessId, p.flAutoAufgabeId " +
                "FROM dbo.tAutoAufgabeProtokoll p JOIN dbo.tAutoAufgabenArt a ON a.idAutoAufgabenArt = p.flArt")[0];
            Assert.Equal(new object[] { (short)LogLevel.Warn, "Text", (int)AufgabenArt.GalreVik, System.Diagnostics.Process.GetCurrentProcess().Id, 17 }, row);
        }

        [Fact]
        public void CleanupDeletesEntriesOlderThanSixMonthsAtMostEveryFourteenDays()
        {
            const string insert = "INSERT INTO dbo.tAutoAufgabeProtokoll (LogLevel, Beschreibung, ErstelltAm) VALUES (2, @p0, @p1)";
            // One entry seven months old and one five months old: only the first lies beyond the
            // six-month limit.
            _installation.Execute(insert, "sieben", DateTime.Now.AddMonths(-7));
            _installation.Execute(insert, "fuenf", DateTime.Now.AddMonths(-5));
            var logging = new Logging(AufgabenArt.None, null);

            // The test polls for the stored date up to 100 times at 100 ms, which leaves the
            // cleanup time to complete after the call returns.
            logging.CheckAndDeleteLogEntries();
            DateTime? stored = null;
            for (int i = 0; i < 100 && stored == null; i++, Thread.Sleep(100))
                stored = (DateTime?)_installation.Scalar("SELECT Ein_Datum FROM dbo.Einstellungen WHERE Ein_Schluessel = 'ServerProcessesLastDateDeleteLog'");

            Assert.NotNull(stored);
            // The stored date is the time of this cleanup, from which the fourteen-day limit
            // counts.
            Assert.True(stored > DateTime.Now.AddMinutes(-1));
            Assert.Equal("fuenf", _installation.Scalar("SELECT Beschreibung FROM dbo.tAutoAufgabeProtokoll"));

            // A second call right after the first finds a recent date, so the new seven-month-old
            // entry survives and two rows remain. The half-second sleep gives any cleanup time to
            // show before counting.
            _installation.Execute(insert, "wieder sieben", DateTime.Now.AddMonths(-7));
            logging.CheckAndDeleteLogEntries();
            Thread.Sleep(500);
            Assert.Equal(2, _installation.Scalar("SELECT COUNT(*) FROM dbo.tAutoAufgabeProtokoll"));
        }

        [Fact]
        public void TableExistLooksTheNameUpInSysTables()
        {
            var sql = new Akte.ServerProcesses.AutoAufgabenHost.SqlOperationsAufgabenSettings();

            // Checked with an existing table and with a name that does not exist.
            Assert.True(sql.TableExist("tAutoAufgabe"));
            Assert.False(sql.TableExist("tGibtEsNicht"));
        }

        [Fact]
        public void FinishedAgreementUpdatesOnlyItsMatchingProcesses()
        {
            Guid agreement = Guid.NewGuid(), other = Guid.NewGuid(), template = Guid.NewGuid();
            _installation.Execute("INSERT INTO dbo.tAuftrag_CPM (idAuftragCPM, GUIDServiceagreement) VALUES (1, @p0), (2, @p1)", agreement, other);
            // Under agreement 1, row A carries the template id, while Lohn and Anderer share a
            // second random id. Under agreement 2, Lohn carries the template id.
            _installation.Execute("INSERT INTO dbo.tAuftrag_CPMVorgang (flAuftragCPM, GUIDVorgang, dcVorgangsName) VALUES " +
                "(1, @p0, 'A'), (1, @p1, 'Lohn'), (1, @p1, 'Anderer'), (2, @p0, 'Lohn')", template, Guid.NewGuid());
            var ende = new DateTime(2024, 6, 30);

            // Called without any job object. Vorgaenge is filled by a collection initializer
            // without new, so the agreement object must supply a non-null list itself.
            Akte.ServerProcesses.Separate.Cpm.SqlOperations.SaveFinishedServiceAgreement(new Agreement.BeendeteServicevereinbarung
            {
                Id = agreement,
                Vorgaenge = { new Agreement.Vorgang { IdVorlage = template, Name = "LOHN", Ende = ende, LetzteAktivePeriode = "06/2024" } },
            });

            // A row is updated when its template id matches or its name matches ignoring case
            // ("LOHN" against "Lohn"), but only under the agreement's own order. A matches by id,
            // Lohn by name, Anderer by neither, and agreement 2's Lohn stays empty although its id
            // matches.
            var rows = _installation.Rows("SELECT flAuftragCPM, dcVorgangsName, ddtPeriodenEnde, dcEndeperiode FROM dbo.tAuftrag_CPMVorgang ORDER BY flAuftragCPM, dcVorgangsName");
            Assert.Equal(new object[] { 1, "A", ende, "06/2024" }, rows[0]);
            Assert.Equal(new object[] { 1, "Anderer", null, null }, rows[1]);
            Assert.Equal(new object[] { 1, "Lohn", ende, "06/2024" }, rows[2]);
            Assert.Equal(new object[] { 2, "Lohn", null, null }, rows[3]);
        }

        [Fact]
        public void AnAgreementThatFailsToSaveIsFetchedAgain()
        {
            Guid agreement = Guid.NewGuid(), template = Guid.NewGuid();
            var since = new DateTime(2024, 1, 1);
            _installation.Setting("Portal", "QueueId", "5e1d0f00-0000-4000-8000-00000000abcd");
            _installation.Execute("UPDATE dbo.Einstellungen SET Ein_Datum = @p0 WHERE Ein_Schluessel = 'AutoAufgFinishedServiceAgreements'", since);
            // One agreement with one Lohn process, fetched from the stored since date onward.
            _installation.Execute("INSERT INTO dbo.tAuftrag_CPM (idAuftragCPM, GUIDServiceagreement, dlAnzahlVorgaenge) VALUES (1, @p0, 1);" +
                "INSERT INTO dbo.tAuftrag_CPMVorgang (flAuftragCPM, GUIDVorgang, dcVorgangsName) VALUES (1, @p1, 'Lohn')", agreement, template);
            Directory.CreateDirectory(Path.Combine(_installation.DataPath, "Portal/Eingang"));
            File.WriteAllText(Path.Combine(_installation.DataPath, "Portal/Eingang/BeendeteServicevereinbarungen.json"),
                $"{{ \"Mandanten\": [ {{ \"Name\": \"M\", \"Id\": \"{Guid.NewGuid()}\", \"Servicevereinbarungen\": [ {{ \"Id\": \"{agreement}\", " +
                $"\"BeendetAm\": \"2024-07-01T10:00:00\", \"Vorgaenge\": [ {{ \"IdVorlage\": \"{template}\", \"Ende\": \"2024-06-30T00:00:00\" }} ] }} ] }} ] }}");
            // The private fetch is run directly on an object built without its constructor, so
            // only the settings, the database and the incoming file decide what happens.
            var job = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Akte.ServerProcesses.Separate.Cpm.BoServiceAgreements));
            var run = typeof(Akte.ServerProcesses.Separate.Cpm.BoServiceAgreements).GetMethod("DoGetFinishedServiceAgreementsProcess", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            object Stored() => _installation.Scalar("SELECT Ein_Datum FROM dbo.Einstellungen WHERE Ein_Schluessel = 'AutoAufgFinishedServiceAgreements'");

            // A database error while the process is updated.
            _installation.Execute("ALTER TABLE dbo.tAuftrag_CPMVorgang ADD CONSTRAINT kaputt CHECK (ddtPeriodenEnde IS NULL)");
            // The check constraint rejects any non-null ddtPeriodenEnde, so saving the agreement
            // fails. The stored date must stay at since so that the next run fetches the same
            // agreement again, and ddBeendetAm stays null.
            run.Invoke(job, null);
            Assert.Equal(since, Stored());
            Assert.Null(_installation.Scalar("SELECT ddBeendetAm FROM dbo.tAuftrag_CPM"));

            _installation.Execute("ALTER TABLE dbo.tAuftrag_CPMVorgang DROP CONSTRAINT kaputt");
            // One second of slack before the second run; the stored date must move forward only
            // now that the save succeeds.
            var before = DateTime.Now.AddSeconds(-1);
            run.Invoke(job, null);
            // ddBeendetAm takes the Ende of the agreement's process from the file.
            Assert.Equal(new DateTime(2024, 6, 30), _installation.Scalar("SELECT ddBeendetAm FROM dbo.tAuftrag_CPM"));
            Assert.True((DateTime)Stored() > before);
        }
    }
}
