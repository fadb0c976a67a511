/*
 * One job row as read by GetAutoAufgaben, with its client list. Null columns keep the default
 * value, so an unset date is DateTime.MinValue, which CheckProcessStart treats as not set.
 */
using System;
using System.Collections.Generic;

namespace Akte.ServerProcesses.AutoAufgabenHost.DataItems
{
 class AutoAufgabe
 {
  public int IdAutoAufgabe { get; set; }

  public int AutoAufgabenArt { get; set; }

  public string ProcessParams { get; set; }

  public int PsIdMitarbeiter { get; set; }

  public DateTime LetzteAusfuehrung { get; set; }

  public DateTime AusfuehrungAb { get; set; }

  public DateTime ZeitfensterVon { get; set; }

  public DateTime ZeitfensterBis { get; set; }

  public short Rhythmus { get; set; }

  public int RhythmusCount { get; set; }

  public List<AutoAufgabeMandant> MandantenList { get; set; }

  public string ProcessExe { get; set; }

  public string Bezeichnung { get; set; }
 }
}
