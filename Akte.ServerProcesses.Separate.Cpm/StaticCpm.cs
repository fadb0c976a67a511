using System;
using Akte.ServerProcesses.Separate.Helper;
using log4net;

namespace Akte.ServerProcesses.Separate.Cpm
{
    #region StaticCpm

	/// <summary>
	/// allgemeine Funktionen, Variablen und Properties für CPM.
	/// </summary>
	static class StaticCpm
	{
		/// <summary>
		/// Logger für allgemeine CPM-Nachrichten.
		/// </summary>
		internal static ILog LogGeneral
		{
			// Looked up on every access; log4net returns the same logger instance for the same
			// name.
			get { return LogManager.GetLogger("Cpm.General"); }
		}

		/// <summary>
		/// Logger für CPM-Fullsync-Nachrichten.
		/// </summary>
		internal static ILog LogFullsync
		{
			get { return LogManager.GetLogger("Cpm.Fullsync"); }
		}

        /// <summary>
        /// Ermittelt das konfigurierte Intervall (Zyklus) zwischen zwei Synchronisationen ausgehend von den Prozess-Parametern.
        /// </summary>
        /// <param name="key">Der Name der Konfigurationsoption mit dem Intervall in Sekunden.</param>
        /// <param name="defaultSeconds">Der Standard-Wert im Fall, dass der übergebene Konfigurationsschlüssel nicht gefunden wird.</param>
        /// <returns>Konstantes Intervall in Sekunden (Fall key gefunden wird) oder Standard-Intervall in Sekunden (Fall key nicht gefunden wird)</returns>
        internal static TimeSpan GetIntervall(string key, double defaultSeconds = 86400)
        {
	        // The interval is always read from the section "Entwicklung", whatever the key.
	        var intervallString = Helper.Static.GetConfigValue("Entwicklung", key);
            
            // An empty or non-numeric value falls back to the default. Parsing uses the current
            // culture, so the decimal separator depends on the server locale; zero or negative
            // values are not rejected.
            if (!string.IsNullOrEmpty(intervallString) && double.TryParse(intervallString, out var intervallSeconds))
            {
                LogGeneral.Info(string.Format("Intervall aus Konfiguration gelesen: {0}s ({1}h)", intervallSeconds, TimeSpan.FromSeconds(intervallSeconds).TotalHours));
                return TimeSpan.FromSeconds(intervallSeconds);
            }

            // The default of 86400 seconds equals 24 hours.
            LogGeneral.Info(string.Format("Verwende Standard-Intervall: {0}s ({1}h)", defaultSeconds, TimeSpan.FromSeconds(defaultSeconds).TotalHours));
            return TimeSpan.FromSeconds(defaultSeconds);
        }
	}
	#endregion
}
