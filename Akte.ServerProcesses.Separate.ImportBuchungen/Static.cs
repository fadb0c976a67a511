/*
 * Holds process-wide logging state for the import. On every access, Log writes the current
 * AutoAufgabeId and process id into the log4net global context, so later log lines carry the
 * current values, and returns the logger named after this class. Logging creates the task log
 * once, with the AutoAufgabeId at the time of first access, and reuses it afterwards.
 */
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace Akte.ServerProcesses.Separate.ImportBuchungen
{
    internal class Static
    {
        private static Helper.Logging _logging;
        private static int _processId;

        #region Properties

        internal static int AutoAufgabeId { get; set; }

        private static int ProcessId
        {
            get
            {
                // 0 stands for an id not read yet; the id is read once and cached.
                if (_processId == 0)
                {
                    _processId = Process.GetCurrentProcess().Id;
                }
                return _processId;
            }
        }

        /// <summary>
        /// Singleton-Property für das ObjektbezogeneLogging
        /// </summary>
        internal static ILog Log
        {
            get
            {
                log4net.GlobalContext.Properties["AutoAufgabeId"] = AutoAufgabeId;
                log4net.GlobalContext.Properties["ProcessId"] = ProcessId;
                return log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        /// <summary>
        /// Singleton-Property für die Loggingklasse
        /// </summary>
        internal static Helper.Logging Logging
        {
            get
            {
                if (_logging == null)
                {
                    // Later changes to AutoAufgabeId do not reach this instance.
                    _logging = new Helper.Logging(Helper.Enums.AufgabenArt.BuchungenAusAOC, AutoAufgabeId);
                }
                return _logging;
            }
        }

        #endregion
    }
}
