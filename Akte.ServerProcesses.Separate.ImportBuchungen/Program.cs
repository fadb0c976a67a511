/*
 * Entry point of the automatic booking import process. Main can first wait on a debug file, then
 * reads the task id from the command line and logs process details. It then runs BoImport in the
 * required order, Login, ConnectToLibrary and Process, with each step taken only if the previous
 * one succeeded. Exceptions from these steps are logged, and the business object is disposed in
 * every case.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using log4net;
using static Akte.ServerProcesses.Separate.Helper.Enums;
using Akte.ServerProcesses.Separate.Helper;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Akte.ServerProcesses.Separate.ImportBuchungen
{
    internal class Program
    {
        static void Main(string[] args)
        {
            DebugModeMethod();

            // AutoAufgabeId übernehmen
            try
            {
                // Takes the first argument containing AutoAufgabeId; for example,
                // "AutoAufgabeId=42" leaves "42" and sets the id to 42. Without "=", IndexOf
                // returns -1, so the whole argument is parsed, parsing fails and the id stays 0.
                var strAufgabeId = args.FirstOrDefault(x => x.Contains("AutoAufgabeId"));
                if (!string.IsNullOrEmpty(strAufgabeId))
                {
                    strAufgabeId = strAufgabeId.Substring(strAufgabeId.IndexOf("=") + 1);
                    int aufgabenId;
                    if (int.TryParse(strAufgabeId, out aufgabenId))
                    {
                        Static.AutoAufgabeId = aufgabenId;
                    }
                    Static.Log.Info($@"AutoAufgabeId: {Static.AutoAufgabeId}");
                }
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                // Rethrows, so a failure here ends the process before any import.
                throw;
            }

            Static.Log.Info(@"-------------------------------------------------------------------------------------");
            BoImport bo = null;

            Static.Log.Info($"AutoImport Start {DateTime.Now}");
            try
            {
                // Kept in its own try because reading MainModule can throw; such a failure is only
                // logged, and the import still runs.
                Process thisProc = Process.GetCurrentProcess();
                Static.Log.Debug($"{thisProc.ProcessName} Id={thisProc.Id} AutoAufgabeId={Static.AutoAufgabeId}");
                Static.Log.Debug(@"Prozess " + thisProc.ProcessName + @" " + thisProc.MainModule.FileName);
            }
            catch (Exception ex)
            {
                Static.Log.Debug($@"Fehler bei der Protokollierung des Prozesses: {ex}");
            }

            try
            {
                // Static.Logging is first created here, after AutoAufgabeId has been set, so the
                // task log caches the right id.
                bo = new BoImport(args, Static.Log)
                {
                    Logging = Static.Logging
                };

                Static.Log.Info(@"Temporärer Pfad des Dienstes: " + Path.GetTempPath());
                if (bo.ParentExited)
                {
                    Static.Log.Info(@"Parent exited");
                }
                // Login machen für SQL-Helper
                var loggedIn = bo.Login();
                Static.Log.Info($@"Login Mitarbeiter erfolgreich: {loggedIn}");
                // The early return still passes through the finally below, which disposes bo.
                if (!loggedIn) return;

                // die AkteMain-Library nutzen
                bool connected = bo.ConnectToLibrary();
                Static.Log.Info($@"connected = {connected}");
                if (!connected)
                {
                    Static.Log.Warn(@"Connection failed");
                    return;
                }

                bo.Process();
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                Static.Logging.LogEntry(LogLevel.Fatal, ex.Message);
            }
            finally
            {
                // bo is still null if the constructor threw.
                bo?.Dispose();
            }
            Static.Log.Info($"AutoImport Ende  {DateTime.Now}");
            Static.Log.Info(@"-------------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Blocks while the debug file exists, checking once a second; the program continues only
        /// once the file is deleted.
        /// </summary>
        private static void DebugModeMethod()
        {
            const string debugFile = @"c:\temp\_AutoImport.txt";
            if (File.Exists(debugFile))
            {
                Static.Log.Info($@"Die Debug-Datei '{debugFile}' ist vorhanden. Das Programm verbleibt solange in der While-Schleife, bis die Datei nicht mehr existiert.");
            }

            while (File.Exists(debugFile))
            {
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
