/*
 * Row holder that SqlOperations.GetMandanten fills with id, GUID-parsable org id and number.
 */
namespace Akte.ServerProcesses.Separate.GalreVik
{
	internal class Mandant
	{
		internal int MandantId { get; set; }
		internal string OrgIdMandant { get; set; }
		internal int MandantNr { get; set; }
	}
}
