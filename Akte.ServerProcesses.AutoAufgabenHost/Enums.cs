/*
 * Rhythmus is the unit of a job's RhythmusCount; Dauerhaft makes a job due on every check.
 */
namespace Akte.ServerProcesses.AutoAufgabenHost
{
 enum AufgabenArt
 {
  DateiImportAktenmanager = 0,
  BuchungenAusAOC = 1,
  CpmMonitoring = 2,
  GalreVik = 3
 }

 enum Rhythmus
 {
  Dauerhaft = 0,
  Sekunden = 1,
  Minuten = 2,
  Stunden = 3,
  Tage = 4,
  Wochen = 5
 }
}
