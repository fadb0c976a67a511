/*
 * Two enums: task kinds, sent to the log table as their integer value, and log severities ordered
 * from All (0) to Off (6).
 */
namespace Akte.ServerProcesses.Separate.Helper
{
	public class Enums
	{
		public enum AufgabenArt
		{
			None = -1,
			DateiImportAktenmanager,
			BuchungenAusAOC,
			CpmMonitoring,
			GalreVik,
			AkteImporter,
			Devisenkurse,
            PortalnachrichtenLoeschen,
            MandantenImport,
            SmartConnectSync
        }

		public enum LogLevel
		{
			All = 0,
			Debug = 1,
			Info = 2,
			Warn = 3,
			Error = 4,
			Fatal = 5,
			Off = 6
		}
	}
}
