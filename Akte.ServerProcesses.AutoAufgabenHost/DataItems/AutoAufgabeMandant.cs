/*
 * One client link of a job, read from tAutoAufgabeMandant.
 */
namespace Akte.ServerProcesses.AutoAufgabenHost.DataItems
{
 class AutoAufgabeMandant
 {
  public int IdAutoAufgabeMandant { get; set; }

  public int AutoAufgabeId { get; set; }
  public int PsIdMandantKanzlei { get; set; }
 }
}
