/*
 * Runs four jobs in one process. Main may first wait on a debug file, then logs the start. For
 * each job in turn it creates the job, calls Process and disposes it at once, and after the last
 * one it sleeps forever so the process stays up. An exception during startup is logged, and the
 * finally block disposes whatever is still referenced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Akte.ServerProcesses.Separate.Helper;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Akte.ServerProcesses.Separate.Cpm
{
    internal class Program
    {
        #region Methods

        /// <summary>
        /// Starts four background jobs and then keeps the main thread alive, because the jobs run
        /// on pool threads that end with the process.
        /// </summary>
        private static void Main(string[] args)
        {
            BoFullsyncMonitoring boFullsyncMonitoring = null;
            BoMandantenPortale boMandantenPortale = null;
            BoOnlineLizenzen boOnlineLizenzen = null;
            BoServiceAgreements boServiceAgreements = null;

            try
            {
                // Waits here while the debug file exists, before any job starts.
                DebugModeMethod();

                var process = Process.GetCurrentProcess();
                // String.Join with an empty separator runs the arguments together, so "a" and "b"
                // are logged as "ab".
                StaticCpm.LogGeneral.Info($"ProcessName={process.ProcessName} und Startargumente=" + String.Join(String.Empty, args));

                // Monitor CpmFullsync
                boFullsyncMonitoring = StartFullsyncMonitoring(args, process);
                // Disposal comes straight after start while the job's background loop keeps
                // running, so the loop must not depend on state that Dispose releases.
                boFullsyncMonitoring?.Dispose();
                boFullsyncMonitoring = null;

                // The jobs start in a fixed order. If a constructor or Process throws, the later
                // jobs never start and control goes to the catch.
                boMandantenPortale = StartBoMandantenPortale(args, process);
                boMandantenPortale?.Dispose();
                boMandantenPortale = null;

                boOnlineLizenzen = StartBoOnlineLizenzen(args, process);
                boOnlineLizenzen?.Dispose();
                boOnlineLizenzen = null;

                boServiceAgreements = StartBoServiceAgreements(args, process);
                boServiceAgreements?.Dispose();
                boServiceAgreements = null;

                // Avoid dying of main thread
                while (true)
                {
                    // This loop has no exit, so the catch and finally blocks run only when an
                    // exception is thrown.
                    Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional call skips logging when LogGeneral is null, so the catch
                // cannot throw a NullReferenceException at this point.
                StaticCpm.LogGeneral?.Error(ex);
            }
            finally
            {
                // Each local is set to null right after its own Dispose. The only instance still
                // referenced here is one whose Dispose call threw, and it gets disposed a second
                // time.
                boFullsyncMonitoring?.Dispose();
                boMandantenPortale?.Dispose();
                boOnlineLizenzen?.Dispose();
                boServiceAgreements?.Dispose();
            }
        }

        private static void DebugModeMethod()
        {
            var debugPath = @"c:\Temp\_cpmfullsyncmonitoring.txt";
            // wasSet only decides whether the notice is logged; the loop below checks the file
            // again on each pass.
            var wasSet = File.Exists(debugPath);

            if (wasSet)
            {
                StaticCpm.LogGeneral.Info($"Die Debug-Datei '{debugPath}' ist vorhanden. " + 
                    "Das Programm verbleibt solange in der While-Schleife, bis die Datei nicht mehr existiert.");
            }

            // Stops waiting once a debugger attaches or the file is deleted, checked once per
            // second.
            while (File.Exists(debugPath) && !System.Diagnostics.Debugger.IsAttached)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Each Start helper follows the same steps. It constructs the job with the command-line
        /// args, logs it through its ToString and calls Process, then returns the instance for Main
        /// to dispose.
        /// </summary>
        private static BoFullsyncMonitoring StartFullsyncMonitoring(string[] args, Process process)
        {
            var boFullsyncMonitoring = new BoFullsyncMonitoring(args);
            StaticCpm.LogGeneral.Info($"'{process.ProcessName}.{boFullsyncMonitoring}' wird gestartet.");
            // Main starts the next job only after Process returns, so a Process that blocks would
            // keep the later jobs from starting.
            boFullsyncMonitoring.Process();

            return boFullsyncMonitoring;
        }

        private static BoMandantenPortale StartBoMandantenPortale(string[] args, Process process)
        {
            var boMandantenPortale = new BoMandantenPortale(args);
            StaticCpm.LogGeneral.Info($"'{process.ProcessName}.{boMandantenPortale}' wird gestartet.");
            boMandantenPortale.Process();

            return boMandantenPortale;
        }

        private static BoOnlineLizenzen StartBoOnlineLizenzen(string[] args, Process process)
        {
            var boOnlineLizenzen = new BoOnlineLizenzen(args);
            StaticCpm.LogGeneral.Info($"'{process.ProcessName}.{boOnlineLizenzen}' wird gestartet.");
            boOnlineLizenzen.Process();

            return boOnlineLizenzen;
        }

        private static BoServiceAgreements StartBoServiceAgreements(string[] args, Process process)
        {
            // Unlike the other three jobs, this one also receives the general logger in its
            // constructor.
            var boServiceAgreements = new BoServiceAgreements(args, StaticCpm.LogGeneral);
            StaticCpm.LogGeneral.Info($"'{process.ProcessName}.{boServiceAgreements}' wird gestartet.");
            boServiceAgreements.Process();

            return boServiceAgreements;
        }

        #endregion Methods
    }
}
