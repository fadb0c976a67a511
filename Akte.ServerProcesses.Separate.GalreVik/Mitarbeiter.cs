/*
 * Row holder filled by SqlOperations.GetMitarbeiterMitPortalLogin; SaveHashString writes
 * Hashstring back, keyed by IdPersonalie.
 */
namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal class Mitarbeiter
	{
		internal int IdPerson { get; set; }
		internal int IdPersonalie { get; set; }
		internal string MemberId { get; set; }
		internal int Nummer { get; set; }
		internal string Kurzname { get; set; }
		internal string Hashstring { get; set; }
	}
}
