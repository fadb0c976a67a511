/*
 * Imports booking lists that arrive as return-booking portal messages into the finance-accounting
 * project of each configured tenant. Process walks ProcessParam.MandantIds in order, and
 * ProcessMandant handles one tenant from open to close. GetNachrichten loads the tenant's messages
 * through a management object that is disposed before any import starts. ImportNachrichten then
 * validates, locks, imports and unlocks each message through one shared booking importer. The
 * tenant state (Mandant) is set by OpenMandant and released by CloseMandant, and GetNachrichten
 * and ImportNachrichten read it without a null check. Whether the scheduler process has exited is
 * checked after each tenant, after loading the messages and after each imported message, and any
 * of these checks stops the run early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using WAC.Applications.Global.Portal;
using WAC.Applications.Portal.Conversation;
using WAC.Business.RConnect.Base;
using WAC.Business.ReWe.GDPdU;
using WAC.Business.Rewe.OneClick.Import;
using RConnect.Definitions;
using RConnect.Definitions.Enums;
using Akte.ServerProcesses.Separate.Helper;
using static Akte.ServerProcesses.Separate.Helper.Enums;

namespace Akte.ServerProcesses.Separate.ImportBuchungen
{
    /// <summary>
    /// Verarbeitet alle Nachrichten, die nicht von einem Server verarbeitet werden.
    /// </summary>
    internal class BoImport : BoBase
    {
        /// <summary>
        /// Shared by all three scheduler-exit checks, so the same text reaches the log in each
        /// case.
        /// </summary>
        private const string MessageSchedulerBeendet = "Der DORRINEX Scheduler Server wurde beendet. Der automatische Buchungsimport wird ebenfalls beendet.";

        /// <summary>
        /// Initialisierung der Businessklasse
        /// </summary>
        /// <param name="args">Kommandozeilenargumente an das Service</param>
        /// <param name="logger">Logger für die Protokollierung</param>
        public BoImport(string[] args, log4net.ILog logger) : base(args, logger) { } // Konstruktor

        /// <summary>
        /// Importiert alle Nachrichten, die nicht von einem Server verarbeitet werden.
        /// </summary>
        public override void Process()
        {
            // Keeps the base-class step ahead of any tenant work.
            base.Process();

            // With an empty list no tenant is opened, and the method ends after the base step.
            var mandanten = ProcessParam.MandantIds;

            // Mandantendatenbank der Reihe nach verarbeiten
            foreach (var idMandant in mandanten)
            {
                // ProcessMandant catches its own exceptions, so one failing tenant does not stop
                // the remaining ones.
                ProcessMandant(idMandant);

                // Scheduler Server wurde beendet, Dienst ebenfalls beenden
                if (IsSchedulerProcessExited())
                {
                    Static.Log.Warn(MessageSchedulerBeendet);
                    // The check runs after the tenant is finished, so only the later tenants are
                    // skipped.
                    break;
                }
            }
        } // Process

        /// <summary>
        /// Any exception is logged to both the log file and the task log and is then swallowed.
        /// CloseMandant runs in the finally block in every case, including both early returns.
        /// </summary>
        private void ProcessMandant(int idMandant)
        {
            try
            {
                Static.Log.Debug($"ProcessMandant Id {idMandant} started");

                var success = OpenMandant(idMandant);
                if (!success)
                {
                    return;
                }
                // Guards against OpenMandant reporting success without setting Mandant, which all
                // later calls here need.
                if (Mandant == null)
                {
                    Static.Log.Info("call ConnectToMandant first");
                    return;
                }

                Static.Log.Info($"Die Verarbeitung von {Mandant.MandantKanzlei()} {Mandant.MandantNr} beginnt."); 

                var nachrichten = GetNachrichten();

                // Checked before the import, which is the step that changes data, so an exit stops
                // the tenant before anything is imported.
                if (IsSchedulerProcessExited())
                {
                    Static.Log.Warn(MessageSchedulerBeendet);
                    return;
                }

                ImportNachrichten(nachrichten);

                Static.Log.Info($"Die Verarbeitung von {Mandant.MandantKanzlei()} {Mandant.MandantNr} ist beendet.");
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                // Written as Fatal to the task log even though the run goes on with the next
                // tenant.
                Static.Logging.LogEntry(LogLevel.Fatal, ex.Message);
            }
            finally
            {
                CloseMandant();
            }
        }

        /// <summary>
        /// Fetches the current tenant's return-booking messages and logs each one with a running
        /// number. The management object is disposed in the finally block even when the query
        /// throws; the exception then reaches ProcessMandant. If no management object is available,
        /// an empty list is returned, which ImportNachrichten treats as nothing to do.
        /// </summary>
        private IEnumerable<IPortalNachrichtRueckBuchungen> GetNachrichten()
        {
            IEnumerable<IPortalNachrichtRueckBuchungen> list = new List<IPortalNachrichtRueckBuchungen>(); 
            var verwaltung = BoLibrary.GetPortalNachrichtenVerwaltung();
            List<IPortalNachrichtRueckBuchungen> rb;

            if (verwaltung == null)
            {
                Static.Log.Info("PortalNachrichtenVerwaltung is null");
                return list;
            }

            // Passed to the query together with the four completion types below, so deleted
            // messages are not requested.
            var auchGeloeschte = false;
            var erledigungsarten = new List<PortalNachrichtErledigungsart>()
            {
                PortalNachrichtErledigungsart.Ignoriert,
                PortalNachrichtErledigungsart.Erledigt,
                PortalNachrichtErledigungsart.Rejected,
                PortalNachrichtErledigungsart.Verloren,
            };
            try
            {
                rb = verwaltung.GetPortalNachrichtenRueckBuchungen(Mandant.MandantNr, Mandant.IsKanzlei(), auchGeloeschte, erledigungsarten);
                // Only numbers the log lines, starting at 1.
                int i = 0;
                // für die Logdatei
                foreach (var item in rb)
                {
                    i++;
                    Static.Log.Info($"{i} {item.Empfangen} {item.Beschreibung}");
                }
                // Temporär zum Testen wird max. 1 Nachricht importiert
                list = rb;
                if (Mandant.MandantNr == 1001)
                {
                    const string computernameDorrinex = @"testhost.example";
                    var computername = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
                    if (computername == computernameDorrinex)
                    {
                        Static.Log.Info("COMPUTERNAME " + computername + " für Test wird max. 1 Nachricht importiert.");
                        list = rb
                            .Where(x => x.Empfangen >= new DateTime(2023, 10, 6))
                            .Take(1);
                    }
                }
                // The logged count is the number of messages ImportNachrichten will receive.
                Static.Log.Info($"Anzahl der zu importierenden Nachrichten: {list.Count()}");
            }
            finally
            {
                // Also when the query or the logging throws. The list is fully built before this
                // point, so it stays usable after the management object is disposed.
                verwaltung.Dispose();
            }

            return list;
        }

        /// <summary>
        /// Imports each message in turn through one booking importer taken from the tenant's
        /// finance-accounting project. A message is skipped and disposed when Validate marks it
        /// invalid, when it is already processed, or when Lock fails because it is held elsewhere.
        /// Once locked, a message is unlocked and disposed in the inner finally on every path. A
        /// StartImport result of 0 counts as success; statuses are then set, a GDPdU copy is made
        /// and the message is updated.
        /// </summary>
        private void ImportNachrichten(IEnumerable<IPortalNachrichtRueckBuchungen> nachrichten)
        {
            // Declared outside the loop, but set for every message that reaches the import before
            // it is read.
            int ret;
            bool imported;

            // Any() lets an empty tenant return before the project is opened.
            if (!nachrichten.Any())
            {
                Static.Log.Info("Keine Nachrichten zu importieren.");
                return;
            }

            // The cast to IFibuProject gives access to GetBuchungsImport and GetWJ. A project of
            // another type throws InvalidCastException, which ProcessMandant catches and logs.
            var project = (RConnect.Definitions.Fibu.IFibuProject)Mandant.GetProject(ProjektSachgebiet.FinanceAccounting, 0);
            if (project == null)
            {
                var message = "Das FibuProjekt konnte nicht geöffnet werden.";
                Static.Log.Warn(message);
                Static.Logging.LogEntry(LogLevel.Warn, message);
                return;
            }

            var buchungsImport = project.GetBuchungsImport();
            // Set once for all messages of this tenant; per message, only DefaultBuchungsdatum
            // and, for MTA messages, BelegOrdner change.
            buchungsImport.WarnungenUnterdrueckenDefault = true;
            buchungsImport.ConfigDatei = string.Empty;

            
            try
            {
                foreach (var nachricht in nachrichten)
                {
                    // Validate writes IsValid on the message itself, and that value is read right
                    // after.
                    Validate(nachricht, project);
                    if (!nachricht.IsValid)
                    {
                        var utext = Protokolleintrag(nachricht, "Die Nachricht wurde nicht importiert: Wirtschaftsjahr nicht vorhanden");
                        Static.Log.Warn(utext);
                        Static.Logging.LogEntry(LogLevel.Warn, utext);
                        // Skipped messages are disposed here, because the inner finally only
                        // covers locked ones.
                        nachricht.Dispose();
                        continue;
                    }

                    //BUGFIX #9719294 - Nachricht kann bereits verarbeitet sein
                    if (nachricht.IsVerarbeitet) // Nachricht ist bereits verarbeitet
                    {
                        Static.Log.Info(Protokolleintrag(nachricht, "Die Nachricht ist bereits verarbeitet."));
                        nachricht.Dispose();
                        continue;
                    }

                    // Nachricht wird von einem Server verarbeitet und ist daher gesperrt
                    // den Rest kann der Server erledigen
                    if (!nachricht.Lock())
                    {
                        // No Unlock here, because this process never acquired the lock.
                        Static.Log.Info(Protokolleintrag(nachricht, "Die Nachricht ist für die Verarbeitung gesperrt."));
                        nachricht.Dispose();
                        continue;
                    }

                    // From here on the lock is held, so every exit from this block, whether by
                    // continue or by an exception, passes through the finally that unlocks.
                    try
                    {
                        Static.Log.Info("----------");
                        Static.Log.Info($"----- Beginn Import der Nachricht {nachricht.Beschreibung} {nachricht.Empfangen} {nachricht.Buchungsmonat}");
                        Static.Log.Info($"----- Mandant {Mandant.MandantKanzlei()} {nachricht.MandantNr}");
                        Static.Log.Info("----- Pfad der Nachricht " + nachricht.Datei);

                        // für automatische Nummernvergabe - Logik ist in den Contents
                        buchungsImport.DefaultBuchungsdatum = nachricht.Buchungsmonat;

                        // The file name passed to StartImport, which is later handed to the
                        // automatic task as well.
                        string nachrichtenName;

                        if (nachricht is IPortalNachrichtRueckBuchungenMta mta)  // MTA
                        {
                            // The continue still runs the finally below, so the message is
                            // unlocked and disposed, and no task entry is written.
                            if (!mta.Extract())
                            {
                                Static.Log.Info(Protokolleintrag(nachricht, "Der Anhang der Nachricht konnte nicht extrahiert werden"));
                                continue;
                            }

                            // Gives the importer the folder of the extracted attachment before the
                            // import starts.
                            buchungsImport.BelegOrdner = mta.BelegOrdner;
                            nachrichtenName = mta.MtaFileName;
                            ret = buchungsImport.StartImport(mta.MandantNr, mta.IsKanzlei, nachrichtenName);
                        }
                        else
                        {
                            nachrichtenName = nachricht.Datei;
                            ret = buchungsImport.StartImport(nachricht.MandantNr, nachricht.IsKanzlei, nachrichtenName);
                        }

                        Static.Log.Info(Protokolleintrag(nachricht, $"Ergebnis Import: {ret}"));
                        Static.Log.Info($"Anzahl Import-Meldungen: {buchungsImport.Fehlermeldungen.Count}");

                        // Collects the text for the automatic task: first the overall result line,
                        // then the warning and error lines from the importer.
                        var dbmsg = new List<string>();
                        imported = false;
                        if (ret == 0) // erfolgreich importiert
                        {
                            imported = true;

                            // Stati setzen
                            nachricht.SetMessageStati(Mandant.MandantId, ProcessParam.MitarbeiterId);

                            // GDPdU-Kopie erstellen
                            nachricht.GdPdUSicherung(Mandant.MandantId);

                            var text = "Die Nachricht wurde importiert.";
                            dbmsg.Add(text);
                            Static.Log.Info(Protokolleintrag(nachricht, text));
                        }
                        // The two conditions exclude each other; any nonzero ret, whatever its
                        // value, is handled as a failed import.
                        if (ret != 0) // nicht alle Nachrichten importiert
                        {
                            imported = false;
                            var text = "Beim Import der Nachricht sind Probleme aufgetreten.";
                            dbmsg.Add(text);
                            Static.Log.Warn(Protokolleintrag(nachricht, text));
                            Static.Logging.LogEntry(LogLevel.Warn, text);
                        }

                        // die Meldungen aus dem BuchungsImport übernehmen
                        foreach (var entry in buchungsImport.Fehlermeldungen)
                        {
                            if (string.IsNullOrEmpty(entry)) continue; // Zeile ohne Inhalt

                            // Importer lines are sorted by prefix. For example, "Protokoll Warn
                            // Konto fehlt" is stored as "Warnung: Konto fehlt". An entry starting
                            // with "Protokoll Info" reaches only the log file, not the task.
                            if (entry.StartsWith("Protokoll Info"))
                            {
                                Static.Log.Info(entry);
                            }
                            else  if (entry.StartsWith("Protokoll Warn"))
                            {
                                dbmsg.Add(entry.Replace("Protokoll Warn", "Warnung:"));
                                Static.Log.Warn(entry);
                                Static.Logging.LogEntry(LogLevel.Warn, entry);
                            }
                            else // ohne Prefix als Error - wie bisher
                            {
                                // Replace changes only entries that carry the "Protokoll Error"
                                // prefix; any other entry is stored unchanged and still counted as
                                // an error.
                                dbmsg.Add(entry.Replace("Protokoll Error", "Error:"));
                                Static.Log.Error(entry);
                                Static.Logging.LogEntry(LogLevel.Fatal, entry);
                            }
                        }

                        // Joins the collected lines into one text, one line per entry.
                        const string separator = "\n";

                        // Only the concrete class has the automatic-task method, so messages of
                        // other types get no task entry.
                        if (nachricht is PortalNachrichtRueckBuchungen pnrb)
                        {
                            pnrb.SetAutomatischeAufgaben(imported, string.Join(separator, dbmsg.ToArray()), nachrichtenName);
                        }
                        
                        if (imported) // Importstatus nur setzen wenn erfolgreich
                        {
                            // Persists the message; a failed import leaves the message without
                            // this update.
                            nachricht.Update(true); 
                        }
                    }
                    //BUGFIX #11585882 bei Selbstbucher="Signatur ist ungültig" bzw. "Administrator hat den Dienst beendet" - Exception: Die actPortalNachricht muss gesetzt sein
                    //              fehlgeschlagene Buchungslisten müssen wieder freigegeben werden (wichtig bei Userabbruchen)
                    finally
                    {
                        Static.Log.Info($"----- Ende Import der Nachricht {nachricht.Beschreibung} {nachricht.Empfangen} {nachricht.Buchungsmonat}");
                        Static.Log.Info($"----- Mandant {Mandant.MandantKanzlei()} {nachricht.MandantNr}");
                        Static.Log.Info("----- Pfad der Nachricht " + nachricht.Datei);
                        Static.Log.Info("----------");
                        // Unlock runs before Dispose, so the lock is released while the object is
                        // still usable.
                        nachricht.Unlock();
                        nachricht.Dispose();
                    }

                    // Scheduler Server wurde während der Verarbeitung der Buchungslisten beendet, 
                    // Die Buchungslisten dieses Mandanten wurden verarbeitet, die übrigen nicht
                    if (IsSchedulerProcessExited())
                    {
                        // Reached only after the current message is finished and unlocked; the
                        // remaining messages of this tenant are not imported.
                        Static.Log.Warn(MessageSchedulerBeendet);
                        Static.Logging.LogEntry(LogLevel.Warn, MessageSchedulerBeendet);
                        break;
                    }

                } //foreach nachrichten
            }
            finally
            {
                // Also when an exception ends the loop.
                buchungsImport.Dispose();
                // The importer is disposed before the project it was taken from.
                project.Dispose();
            }
        } // ImportNachrichten

        /// <summary>
        /// Only MTA messages are checked for a fiscal year; every other message is marked valid.
        /// </summary>
        private void Validate(IPortalNachrichtRueckBuchungen nachricht, RConnect.Definitions.Fibu.IFibuProject project)
        {
            var buli = nachricht as IPortalNachrichtRueckBuchungenMta;
            if (buli != null)
            {
                nachricht.IsValid = HasValidWj(buli, project);
            }
            else
            {
                nachricht.IsValid = true;
            }
        }

        /// <summary>
        /// Returns true only when the message belongs to the open tenant, with the same number and
        /// the same Kanzlei flag, and the project has a fiscal year for its booking month.
        /// </summary>
        private bool HasValidWj(IPortalNachrichtRueckBuchungenMta nachricht, RConnect.Definitions.Fibu.IFibuProject project)
        {
            if (Mandant == null)
            {
                return false;
            }
            if (nachricht.MandantNr != Mandant.MandantNr)
            {
                return false;
            }
            if (nachricht.IsKanzlei != Mandant.IsKanzlei())
            {
                return false;
            }
            if (project == null) return false;

            var buchungsMonat = nachricht.Buchungsmonat;
            // First tries the booking-month value itself.
            var wj = project.GetWJ(buchungsMonat);
            if (wj != null) return true;

            // Falls back to the first and last day of that month, so a fiscal year covering only
            // part of the month still counts. For a February in a non-leap year, DaysInMonth gives
            // 28, so days 1 and 28 are tried. The ?? skips the second lookup when the first finds
            // a year.
            var daysInMonth = DateTime.DaysInMonth(buchungsMonat.Year, buchungsMonat.Month);
            var monatsanfang = new DateTime(buchungsMonat.Year, buchungsMonat.Month, 1);
            var monatsende = new DateTime(buchungsMonat.Year, buchungsMonat.Month, daysInMonth);
            wj = project.GetWJ(monatsanfang) ?? project.GetWJ(monatsende);
            return wj != null;
        }

        /// <summary>
        /// Builds log text such as "Nachricht &lt;Beschreibung&gt; &lt;Empfangen&gt;: Die Nachricht
        /// ist bereits verarbeitet.".
        /// </summary>
        private static string Protokolleintrag(IPortalNachrichtRueckBuchungen nachricht, string message)
        {
            return "Nachricht " + nachricht.Beschreibung + " " +
                   $"{nachricht.Empfangen}: " + message;
        }

    } // BoImport
} // namespace Akte.ServerProcesses.Separate.ImportBuchungen
