/*
 * Runs as a host that starts and supervises the job executables listed in tAutoAufgabe for as long
 * as the parent process in Static.ProcessId lives. Process closes children recorded from an
 * earlier run in this program's directory, starts the jobs that are due, then polls once a second
 * and every 60 seconds works the GalreVik queue and rechecks all jobs. Started children are kept
 * in a static list matched by executable path and mirrored in tAutoAufgabeSubProcesses, and their
 * Exited events remove them from both. After Process returns, CloseSubProcesses ends whatever
 * still runs.
 */
using Akte.ServerProcesses.AutoAufgabenHost.DataItems;
using Akte.ServerProcesses.Separate.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.AutoAufgabenHost
{
 public class BoAbstract : BoBase
 {
  /// <summary>
  /// Created by Process, so the other methods need Process to have run first.
  /// </summary>
  private SqlOperationsAufgabenSettings _sqlOp;
  private Logging _logging;
  /// <summary>
  /// A GalreVik job taken from the queue while its executable still ran; RunQueue retries it before
  /// the queue, and the next successful GalreVik start clears it.
  /// </summary>
  private AutoAufgabe _aufgabeTmp;
  /// <summary>
  /// Set once CloseSubProcesses stops waiting; from then on Process_Exited leaves the list and the
  /// table to CloseSubProcesses.
  /// </summary>
  private bool _closeAllSubProcesses;
  /// <summary>
  /// Started children, matched to jobs by their full executable path. Process_Exited changes it on a
  /// pool thread, so every access locks it.
  /// </summary>
  private static List<System.Diagnostics.Process> _processList = new List<System.Diagnostics.Process>();

  // FIFO
  private Queue<AutoAufgabe> _queue = new Queue<AutoAufgabe>();

  public BoAbstract(string[] args, log4net.ILog logger) : base(args, logger)
  {

  }

  /// <summary>
  /// Returns only when the parent process has exited or cannot be found; if GetProcessById finds no
  /// process, the loop is skipped and Process returns right after the first start round.
  /// </summary>
  public override void Process()
  {
   base.Process();

   this._sqlOp = new SqlOperationsAufgabenSettings();
   this._logging = new Logging(Akte.ServerProcesses.Separate.Helper.Enums.AufgabenArt.None, null);

   if (!this._sqlOp.TableExist("tAutoAufgabe"))
				{
    return;
				}

   // Runs before the first start round, so leftovers of an earlier run are closed before new
   // children start.
   this._sqlOp.CheckAndCloseSubProcess();

   this.RunSubProcesses();

   // Countdown in seconds that drops by one per loop pass; the queue and jobs are worked when it
   // reaches 0, so the first recheck comes about 60 seconds after the first start round.
   int wait = 60;
   Static.Log.Info($"Process-Id: {Static.ProcessId}");
   System.Diagnostics.Process proc = null;
   try
   {
    // Throws ArgumentException when no process has this ID.
    proc = System.Diagnostics.Process.GetProcessById(Static.ProcessId);
   }
   catch (ArgumentException)
   {
    // The parent has already exited.
   }
   if (proc != null)
				{
    Static.Log.Info($"Process-HasExited (vor while-Schleife): {proc.HasExited}");
   }
   else
				{
    Static.Log.Info($"Process-Status (vor while-Schleife): ist NULL");
   }

   while (proc != null && !proc.HasExited)
   {
    if (wait == 0)
				{
     this.RunQueue();
     // rekursiv suppresses the warning for missing executables, so it is logged only in the first
     // round.
     this.RunSubProcesses(true);
     // Runs on a pool thread so the one-second loop is not held up by log cleanup.
     Task.Run(() => { this._logging.CheckAndDeleteLogEntries(); });
     wait = 60;
				}

    System.Threading.Thread.Sleep(1000);
    wait--;
   }

   if (proc != null)
				{
    Static.Log.Info($"Process-HasExited (nach while-Schleife): {proc.HasExited}.");
   }
   else
				{
    Static.Log.Info($"Process-Status (nach while-Schleife): ist NULL");
				}
  }

  /// <summary>
  /// Reads the jobs anew on each call, so table changes take effect on the next 60-second round; a
  /// job starts only if it is due, its executable is not already running from this host and its
  /// file exists.
  /// </summary>
  private void RunSubProcesses(bool rekursiv = false)
  {
   List<AutoAufgabe> aufgaben = this._sqlOp.GetAutoAufgaben();


   foreach (AutoAufgabe aufgabe in aufgaben)
   {
    if (this.CheckProcessStart(aufgabe))
    {
     // PortalNachrichtenLoeschen beta-abhängig
     if (this.IsPortalnachrichtenLoeschen(aufgabe) && !Akte.ServerProcesses.Separate.Helper.Static.GetGlobalValueBool(179))
     {
      Static.Log.Info("Aufgabenart '" + Akte.ServerProcesses.Separate.Helper.Enums.AufgabenArt.PortalnachrichtenLoeschen.ToString() + "' ist im Beta-Modus und der Beta-Key ist nicht aktiv.");
      continue;
     }
     var param = new ProcessParams(aufgabe, this.DataPath);
     lock (_processList)
     {
      // Children are found by full executable path, so two jobs naming the same executable share
      // one running child.
      var proc = _processList.Where(x => x.StartInfo.FileName == param.Fullname).FirstOrDefault();
      if (proc != null && !proc.HasExited)
      {
       // Continuous jobs are skipped silently. Of the others only GalreVikService is
       // queued, at most once per job ID.
       if(aufgabe.Rhythmus != (short)Rhythmus.Dauerhaft)
						{
        Static.Log.Info("Prozess '" + proc.ProcessName + "' läuft schon.");
        if(aufgabe.AutoAufgabenArt == (int)Akte.ServerProcesses.Separate.Helper.Enums.AufgabenArt.GalreVik)
							{
         Static.Log.Info($"Prüfung des Prozesses für Aufgabenart: {aufgabe.AutoAufgabenArt}; Anzahl Einträge in Warteschlange: {this._queue.Count}");
         if (!this._queue.Any(x => x.IdAutoAufgabe == aufgabe.IdAutoAufgabe))
         {
          Static.Log.Info($"Prozess '{proc.ProcessName}' in Warteschlange einfügen (AutoAufgabeId: {aufgabe.IdAutoAufgabe}).");
          this._queue.Enqueue(aufgabe);
         }
							}
						}
       continue;
      }

      // Here the entry is missing or has exited; an exited one whose Exited event has not yet run
      // is removed together with its row.
      proc = _processList.Where(x => x.StartInfo.FileName == param.Fullname).FirstOrDefault();
      if (proc != null)
      {
       _processList.Remove(proc);
       this._sqlOp.DeleteSubProcess(proc.Id);
       proc.Dispose();
      }
     }


     // A missing file skips the job without touching LetzteAusfuehrung, so it is checked again
     // every round.
     if (!System.IO.File.Exists(param.Fullname))
					{
      if(!rekursiv)
							{
       Static.Log.Warn("Der Prozess " + param.Fullname + " ist nicht vorhanden.");
							}
      continue;
					}

     this.StartProcess(aufgabe, param);
    }
   }
  }

  /// <summary>
  /// The parent ID goes first, then the job arguments: parent 812 and Args "a MitarbeiterId=5
  /// Mandant=12 AutoAufgabeId=7" give "812 a MitarbeiterId=5 Mandant=12 AutoAufgabeId=7".
  /// </summary>
  private void StartProcess(AutoAufgabe aufgabe, ProcessParams param)
  {
   Static.Log.Debug("Prozess-Einstellung " + aufgabe.ProcessParams);
   var proc = new System.Diagnostics.Process();
   // Needed for the Exited event to be raised at all.
   proc.EnableRaisingEvents = true;
   proc.StartInfo.FileName = param.Fullname;
   proc.StartInfo.Arguments = $"{Static.ProcessId} {param.Args}";
   proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
   proc.StartInfo.UseShellExecute = false;
   proc.Exited += Process_Exited;
   Static.Log.Info($"Prozess starten: {proc.StartInfo.FileName} (AutoAufgabenId: {aufgabe.IdAutoAufgabe})");
   Static.Log.Debug($"Prozess-Parameter: {proc.StartInfo.Arguments}");
   try
			{
    // Id and StartTime exist only after Start, so the list entry and the database row follow it.
    proc.Start();
    lock (_processList)
    {
     _processList.Add(proc);
    }

    this._sqlOp.SaveSubProcess(proc);

    Static.Log.Debug($"Prozess gestartet: Id = {proc.Id}");
    if(aufgabe.AutoAufgabenArt == (int)Akte.ServerProcesses.Separate.Helper.Enums.AufgabenArt.GalreVik)
					{
     // Any GalreVik start clears the parked queue job, whether or not it is this one.
     _aufgabeTmp = null;
					}
   }
   catch (Exception ex)
			{ 
    Static.Log.Error(ex);
   }
   finally
			{
    // Runs even when Start throws, so a failed job waits for its next interval like one that ran.
    this._sqlOp.UpdateLetzteAusfuehrung(aufgabe);
   }
  }

  /// <summary>
  /// Runs on a pool thread when a child ends; it drops the child from list and table and releases
  /// its handle.
  /// </summary>
  private void Process_Exited(object sender, EventArgs e)
  {
   var proc = sender as System.Diagnostics.Process;
   if(proc != null && !this._closeAllSubProcesses)
			{
    lock (_processList)
    {
     _processList.Remove(proc);
     this._sqlOp.DeleteSubProcess(proc.Id);
     proc.Dispose();
    }
			}
  }

  /// <summary>
  /// Starts at most one queued job per 60-second round: the parked job first, otherwise the oldest
  /// queue entry; if that job's executable still runs, the job is parked and tried again next
  /// round.
  /// </summary>
  private void RunQueue()
  {
   AutoAufgabe aufgabe = null;
   if (this._aufgabeTmp != null)
   {
    aufgabe = this._aufgabeTmp;
   }
   else if (this._queue.Any())
   {
    Static.Log.Info($"Warteschlange abarbeiten (Anzahl: {this._queue.Count})...");
    aufgabe = this._queue.Dequeue();
    Static.Log.Info($"Prozess '{aufgabe.Bezeichnung}' aus Warteschlange entfernt.");
    Static.Log.Info($"Warteschlange Anzahl: {this._queue.Count}...");
   }



   if (aufgabe != null)
   {
    ProcessParams param = new ProcessParams(aufgabe, this.DataPath);
    lock (_processList)
    {
     var proc = _processList.Where(x => x.StartInfo.FileName == param.Fullname).FirstOrDefault();

     if (proc == null || proc.HasExited)
     {
      if (proc != null)
      {
       _processList.Remove(proc);
       this._sqlOp.DeleteSubProcess(proc.Id);
       proc.Dispose();
      }
      this.StartProcess(aufgabe, param);
     }
     else
     {
      Static.Log.Info($"Prozess '{aufgabe.Bezeichnung}' läuft noch, Aufgabe (AutoAufgabenId: {aufgabe.IdAutoAufgabe}) aus Warteschlange zwischenspeichern.");
      this._aufgabeTmp = aufgabe;
     }
    }
   }
  }

  private bool IsPortalnachrichtenLoeschen(AutoAufgabe aufgabe)
  {
   return aufgabe != null && aufgabe.AutoAufgabenArt == (int)Akte.ServerProcesses.Separate.Helper.Enums.AufgabenArt.PortalnachrichtenLoeschen;
  }

  /// <summary>
  /// A job is due when now is after AusfuehrungAb, inside the daily time window if both ends are
  /// set, and its interval since LetzteAusfuehrung has passed. Unset dates read as
  /// DateTime.MinValue, so they pass the first check and make any interval due.
  /// </summary>
  private bool CheckProcessStart(AutoAufgabe aufgabe)
  {
   DateTime now = DateTime.Now;
   if (aufgabe.AusfuehrungAb >= now)
		{
    return false;
		}

   if (aufgabe.ZeitfensterVon != DateTime.MinValue && aufgabe.ZeitfensterBis != DateTime.MinValue)
		{
    // Only the time of day counts: with 08:00 to 18:00, a check at 19:30 fails because
    // ZeitfensterBis is earlier than now.
    if (aufgabe.ZeitfensterVon.TimeOfDay > now.TimeOfDay || aufgabe.ZeitfensterBis.TimeOfDay < now.TimeOfDay)
				{
     return false;
				}
		}

   switch ((Rhythmus)aufgabe.Rhythmus)
   {
    case Rhythmus.Dauerhaft:
     return true;
    case Rhythmus.Sekunden:
     if (aufgabe.LetzteAusfuehrung.AddSeconds(aufgabe.RhythmusCount) < now)
     {
      return true;
     }
     break;
    case Rhythmus.Minuten:
     // Example: last run at 10:00 with RhythmusCount 15 gives true only after 10:15.
     if (aufgabe.LetzteAusfuehrung.AddMinutes(aufgabe.RhythmusCount) < now)
     {
      return true;
     }
     break;
    case Rhythmus.Stunden:
     if (aufgabe.LetzteAusfuehrung.AddHours(aufgabe.RhythmusCount) < now)
     {
      return true;
     }
     break;
    case Rhythmus.Tage:
     if (aufgabe.LetzteAusfuehrung.AddDays(aufgabe.RhythmusCount) < now)
     {
      return true;
     }
     break;
    case Rhythmus.Wochen:
     if (aufgabe.LetzteAusfuehrung.AddDays(aufgabe.RhythmusCount * 7) < now)
     {
      return true;
     }
     break;
    default:
     return false;
   }
   return false;
  }

  /// <summary>
  /// Holds the list lock but releases it in each Monitor.Wait, so Exited handlers can remove
  /// children; waits at least one second, and after about ten seconds with children still running,
  /// kills them and deletes their rows.
  /// </summary>
  internal void CloseSubProcesses()
  {
   int wait = 10;

   lock (_processList)
   {
    do
    {
     if (wait == 0)
     {
      Static.Log.Info("Separate Prozesse nach Ablauf der Zeit beenden...");
      this._closeAllSubProcesses = true;
      foreach (var proc in _processList.Where(x => !x.HasExited))
      {
       this._sqlOp.DeleteSubProcess(proc.Id);
       BoAbstract.CloseProcess(proc);
      }
      break;
     }

     // Waits with the list released, so children that exit meanwhile can remove themselves.
     System.Threading.Monitor.Wait(_processList, 1000);
     wait--;
    }
    while (_processList.Where(x => !x.HasExited).Count() > 0);
   }
  }

  internal static void CloseProcess(System.Diagnostics.Process proc)
  {
   try
   {
    proc.CloseMainWindow();
    proc.Kill();
   }
   catch (InvalidOperationException)
   {
    // The process exited after it was found still running.
   }
   proc.Close();
  }
 }
}
