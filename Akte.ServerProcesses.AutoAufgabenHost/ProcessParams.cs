/*
 * Derives a job's executable path, dataPath\NG\ProcessExe, and its argument string; ProcessParams
 * "x", PsIdMitarbeiter 5, clients 12 and 13 and job 7 give "x MitarbeiterId=5 Mandant=12,13
 * AutoAufgabeId=7".
 */
using Akte.ServerProcesses.AutoAufgabenHost.DataItems;
using System;
using System.IO;
using System.Linq;

namespace Akte.ServerProcesses.AutoAufgabenHost
{
 internal class ProcessParams
 {
  public ProcessParams(AutoAufgabe aufgabe, string dataPath)
  {
   this.Fullname = Path.Combine(dataPath, "NG", aufgabe.ProcessExe);
   this.Args = aufgabe.ProcessParams + " MitarbeiterId=" + aufgabe.PsIdMitarbeiter.ToString()
    + " Mandant=" + String.Join(",", aufgabe.MandantenList.Select(x => x.PsIdMandantKanzlei))
    + " AutoAufgabeId=" + aufgabe.IdAutoAufgabe.ToString();
  }

  public string Fullname { get; private set; }

  public string Args { get; private set; }
 }
}
