

/*
 * Declares a contract that yields an SQL string per type number and Rechtearten value.
 */
namespace Akte.ServerProcesses.Separate.GalreVik
{
	interface IUserRightsReader
	{
		int AnzahlRechtetypen { get; }

		string GenerateSQL(int typ, Static.Rechtearten rechteart);
	}
}
