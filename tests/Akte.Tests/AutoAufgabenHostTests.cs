/*
 * Runs the task host against a test installation and checks what it starts, records and ends, then
 * calls the host's due-check and argument builder directly. The integration tests write a shell
 * script as the task program, insert rows into tAutoAufgabenArt, tAutoAufgabe, tAutoAufgabeMandant
 * and tAutoAufgabeSubProcesses, and start the host with the id of a process from
 * installation.Sleeper(). They then poll the files the script writes and the database rows until
 * the host acts. They rely on sh, chmod and /proc, so they need a Linux host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Akte.ServerProcesses.AutoAufgabenHost;
using Akte.ServerProcesses.AutoAufgabenHost.DataItems;
using Xunit;

namespace Akte.Tests
{
    public class AutoAufgabenHostTests
    {
        private const string Host = "NG/Serverprozesse/Akte.ServerProcesses.AutoAufgabenHost.exe";

        /// <summary>A task program that writes its arguments to NG/&lt;last argument&gt;.txt and keeps running.</summary>
        private static void WriteTaskProgram(Installation installation)
        {
            var file = Path.Combine(installation.DataPath, "NG", "task.sh");
            // The loop leaves the last argument in "last", so a run ending in AutoAufgabeId=1
            // writes NG/AutoAufgabeId=1.txt. The exec replaces the shell with sleep under the same
            // process id, which keeps the recorded child id valid for the /proc checks.
            File.WriteAllText(file, "#!/bin/sh\nfor a; do last=$a; done\necho \"$@\" > \"$(dirname \"$0\")/$last.txt\"\nexec sleep 600\n");
            // The host starts the script directly, so it must be executable.
            using (var chmod = System.Diagnostics.Process.Start("chmod", $"+x \"{file}\"")) chmod.WaitForExit();
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked before each sleep of 100 ms, for up to seconds × 10 tries;
            // WaitFor(c, 60) tries 600 times, and with 0 seconds it returns false without
            // checking.
            for (int i = 0; i < seconds * 10; i++, Thread.Sleep(100))
                if (condition()) return true;
            return false;
        }

        [Fact]
        public void StartsDueTasksWithTheirArgumentsRecordsThemAndKillsThemWhenTheServiceEnds()
        {
            using (var installation = new Installation())
            {
                WriteTaskProgram(installation);
                installation.Execute("INSERT INTO dbo.tAutoAufgabenArt (idAutoAufgabenArt, AutoAufgabenArt, ProcessExe) VALUES (100, 100, 'task.sh')");
                // Rhythmus 2 with RhythmusCount 1 means one minute in the rhythm table below; @p0
                // to @p3 are the id, AusfuehrungAb and the time window.
                const string task = "INSERT INTO dbo.tAutoAufgabe (idAutoAufgabe, flArt, ProcessParams, Ps_Id_Mitarbeiter_Ausfuehrung, Rhythmus, RhythmusCount, AusfuehrungAb, ZeitfensterVon, ZeitfensterBis) VALUES (@p0, 100, 'X=1', 5, 2, 1, @p1, @p2, @p3)";
                // Only task 1 is due: task 2 may run from an hour on, and task 3's window starts
                // in an hour.
                installation.Execute(task, 1, null, null, null);
                installation.Execute(task, 2, DateTime.Now.AddHours(1), null, null);
                installation.Execute(task, 3, null, DateTime.Now.AddHours(1), DateTime.Now.AddHours(2));
                installation.Execute("INSERT INTO dbo.tAutoAufgabeMandant (flAutoAufgabeId, flPsIdMandantKanzlei) VALUES (1, 7), (1, 8)");
                var service = installation.Sleeper();
                // A child recorded before a reboot whose id now belongs to another process.
                var unrelated = installation.Sleeper();
                // The row's start time is a day old, so the process now under that id must not be
                // killed.
                installation.Execute("INSERT INTO dbo.tAutoAufgabeSubProcesses (NgPath, ProcId, ProcName, ProcStartTime) VALUES (@p0, @p1, 'task.sh', @p2)",
                    Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), unrelated.Id, DateTime.Now.AddDays(-1));

                // The service's process id is the host's only argument; when that process ends,
                // the host is to end.
                var host = installation.Start(Host, service.Id.ToString());
                var started = Path.Combine(installation.DataPath, "NG", "AutoAufgabeId=1.txt");
                Assert.True(WaitFor(() => File.Exists(started) && File.ReadAllText(started).Length > 0, 60), installation.Output(host));

                // The script echoes all its arguments: the service id first, then X=1 from
                // ProcessParams and the appended MitarbeiterId, Mandant and AutoAufgabeId pairs.
                Assert.Equal($"{service.Id} X=1 MitarbeiterId=5 Mandant=7,8 AutoAufgabeId=1\n", File.ReadAllText(started));
                // Exactly one row left means the stale row is gone and the started child is the
                // row that remains.
                Assert.True(WaitFor(() => installation.Rows("SELECT ProcId FROM dbo.tAutoAufgabeSubProcesses").Count == 1, 10));
                var child = (int)installation.Scalar("SELECT ProcId FROM dbo.tAutoAufgabeSubProcesses");
                Assert.True(WaitFor(() => installation.Scalar("SELECT LetzteAusfuehrung FROM dbo.tAutoAufgabe WHERE idAutoAufgabe = 1") != null, 10));
                Assert.False(File.Exists(Path.Combine(installation.DataPath, "NG", "AutoAufgabeId=2.txt")));
                Assert.False(File.Exists(Path.Combine(installation.DataPath, "NG", "AutoAufgabeId=3.txt")));
                Assert.False(unrelated.HasExited);

                service.Kill();
                Assert.True(host.WaitForExit(40000), installation.Output(host));
                // With no /proc entry, the child with this id has ended.
                Assert.False(Directory.Exists("/proc/" + child));
            }
        }

        [Fact]
        public void ClosesAtStartTheChildRecordedUnderTheFullPathOfItsProgram()
        {
            using (var installation = new Installation())
            {
                var service = installation.Sleeper();
                // Recorded while its name was still the path of the program that runs it.
                var child = installation.Sleeper();
                // ProcName is a full path here, not a bare program name, yet the start time
                // matches the child's.
                installation.Execute("INSERT INTO dbo.tAutoAufgabeSubProcesses (NgPath, ProcId, ProcName, ProcStartTime) VALUES (@p0, @p1, @p2, @p3)",
                    Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), child.Id,
                    Path.Combine(installation.DataPath, "Dorrinex.ServiceHosts.WindowsServiceHost"), child.StartTime);

                var host = installation.Start(Host, service.Id.ToString());
                Assert.True(child.WaitForExit(60000), installation.Output(host));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void KillsTheTasksItStartedWhenTheServiceHasAlreadyEndedOrTheHostFails(bool databaseError)
        {
            using (var installation = new Installation())
            {
                WriteTaskProgram(installation);
                installation.Execute("INSERT INTO dbo.tAutoAufgabenArt (idAutoAufgabenArt, AutoAufgabenArt, ProcessExe) VALUES (100, 100, 'task.sh')");
                // Rhythmus 0 makes the task due at every check, with no wait.
                installation.Execute("INSERT INTO dbo.tAutoAufgabe (idAutoAufgabe, flArt, Rhythmus, RhythmusCount) VALUES (1, 100, 0, 0)");
                var service = installation.Sleeper();
                if (databaseError)
                {
                    // Stamping the started task fails.
                    installation.Execute("ALTER TABLE dbo.tAutoAufgabe ADD CONSTRAINT kaputt CHECK (LetzteAusfuehrung IS NULL)");
                }
                else
                {
                    // The host starts with the service already gone, so it must still start,
                    // record and then kill its task.
                    service.Kill();
                    service.WaitForExit();
                }

                var host = installation.Start(Host, service.Id.ToString());
                Assert.True(WaitFor(() => installation.Rows("SELECT ProcId FROM dbo.tAutoAufgabeSubProcesses").Count == 1, 30), installation.Output(host));
                var child = (int)installation.Scalar("SELECT ProcId FROM dbo.tAutoAufgabeSubProcesses");

                Assert.True(host.WaitForExit(40000), installation.Output(host));
                // This output line marks the case where the host found no process for the service
                // id.
                if (!databaseError) Assert.Contains("Process-Status (vor while-Schleife): ist NULL", installation.Output(host));
                Assert.False(Directory.Exists("/proc/" + child));
            }
        }

        /// <summary>
        /// No constructor runs for this object, so CheckProcessStart is tested only as far as it
        /// works without constructor-set state.
        /// </summary>
        private static readonly object Host001 = FormatterServices.GetUninitializedObject(typeof(BoAbstract));

        private static bool CheckProcessStart(AutoAufgabe aufgabe)
            => (bool)typeof(BoAbstract).GetMethod("CheckProcessStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Host001, new object[] { aufgabe });

        [Theory]
        [InlineData(0, 0, 0, true)]         // Dauerhaft: always
        [InlineData(1, 30, -31, true)]      // Sekunden
        [InlineData(1, 30, -29, false)]
        [InlineData(2, 15, -16 * 60, true)] // Minuten
        [InlineData(2, 15, -14 * 60, false)]
        [InlineData(3, 2, -121 * 60, true)] // Stunden
        [InlineData(3, 2, -119 * 60, false)]
        [InlineData(4, 1, -25 * 3600, true)] // Tage
        [InlineData(4, 1, -23 * 3600, false)]
        [InlineData(5, 2, -15 * 86400, true)] // Wochen: RhythmusCount weeks
        [InlineData(5, 2, -13 * 86400, false)]
        [InlineData(9, 1, -99 * 86400, false)] // unknown rhythm never starts
        public void EachRhythmIsDueAfterItsCountOfUnits(short rhythmus, int count, int lastRunSecondsAgo, bool due)
        {
            // The units are 1 seconds, 2 minutes, 3 hours, 4 days and 5 weeks. For example, 5 with
            // count 2 is due after 14 days: 15 days ago is due, 13 is not.
            Assert.Equal(due, CheckProcessStart(new AutoAufgabe { Rhythmus = rhythmus, RhythmusCount = count, LetzteAusfuehrung = DateTime.Now.AddSeconds(lastRunSecondsAgo) }));
        }

        [Fact]
        public void ArgumentsWithAnEmptyMandantList()
        {
            var param = new ProcessParams(new AutoAufgabe { IdAutoAufgabe = 4, ProcessExe = "Serverprozesse/X.exe", ProcessParams = "", PsIdMitarbeiter = 3, MandantenList = new List<AutoAufgabeMandant>() }, "/daten");

            Assert.Equal("/daten/NG/Serverprozesse/X.exe", param.Fullname);
            // The empty ProcessParams leaves the leading space before MitarbeiterId, and an empty
            // list gives "Mandant=" with nothing after it.
            Assert.Equal(" MitarbeiterId=3 Mandant= AutoAufgabeId=4", param.Args);
        }
    }
}
