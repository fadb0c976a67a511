/*
 * Shared static logging access for the process: a log4net logger whose global context carries the
 * current AutoAufgabeId and process ID, plus one lazily built Logging instance that also takes
 * AutoAufgabeId.
 */
using Akte.ServerProcesses.Separate.Helper;
using static Akte.ServerProcesses.Separate.Helper.Enums;

using WAC.Common.KOrg.TransferableObjectSystem;
using WAC.Common.KOrg.TransferableObjectSystem.ObjectMapping;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    internal static class Static
    {
        private static Logging _logging;
        private static int _processId;

        internal static int AutoAufgabeId { get; set; }

        /// <summary>
        /// Cached on first read; 0 marks it as not yet read.
        /// </summary>
        private static int ProcessId
        {
            get
            {
                if (_processId == 0)
                    _processId = System.Diagnostics.Process.GetCurrentProcess().Id;

                return _processId;
            }
        }

        internal static log4net.ILog Log
        {
            get
            {
                // Set on every access, so log entries carry the AutoAufgabeId current at that
                // moment.
                log4net.GlobalContext.Properties["AutoAufgabeId"] = AutoAufgabeId;
                log4net.GlobalContext.Properties["ProcessId"] = ProcessId;
                return log4net.LogManager.GetLogger(
                    System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
            }
        }

        internal static Logging Logging
        {
            get
            {
                // Built once with the AutoAufgabeId of the first access; later changes to
                // AutoAufgabeId don't reach it, so set that first.
                if (_logging == null)
                    _logging = new Logging(AufgabenArt.DateiImportAktenmanager, AutoAufgabeId);

                return _logging;
            }
        }
    }
}
