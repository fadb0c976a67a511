/*
 * Sets up and tears down an assembly-resolve hook that loads missing assemblies first from an
 * install folder found in the registry and then from the executing assembly's folder, and offers
 * small helpers for global flags and configuration values. RConnectPrepare must run first: it
 * fixes DataPath from the executing assembly's location, checks the ini files and subscribes the
 * resolver. RConnectCleanup unsubscribes it and clears the cached install path. Messages go
 * through the settable ILogger, which by default forwards to the log4net Log property.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Data;
using WAC.Runtime.InteropServices;
using WAC.Applications.Global.Base;
using Microsoft.Extensions.Logging;

namespace Akte.ServerProcesses.Separate.Helper
{
    public class Static
    {
        const string DEV_EXPRESS_VERSION = "v24.2";

        /// <summary>
        /// Backing field for Logger; null until the first read or until a caller assigns one.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// Lazily creates an adapter over Log on first read, so Log must already be assigned before
        /// anything is logged through it.
        /// </summary>
        public static ILogger Logger
        {
            get
            {
                if (_logger == null)
                {
                    _logger = new AssemblyResolveLogger();
                }
                return _logger;
            }
            set { _logger = value; }
        }

        /// <summary>
        /// Set only by RConnectPrepare; GetGlobalValueBool passes it on, so it stays null until
        /// preparation has run.
        /// </summary>
        internal static string DataPath { get; private set; }
        internal static log4net.ILog Log { get; set; }
        /// <summary>
        /// Caches the registry lookup in GetAkteInstallPath; both RConnectPrepare and
        /// RConnectCleanup reset it to null so the next lookup reads the registry again.
        /// </summary>
        private static string AktePath { get; set; }

        /// <summary>
        /// Reads the flag with the given key through the COM object while the handle from
        /// Functions.GetTL is open. Any exception is logged at Info level and yields false.
        /// </summary>
        public static bool GetGlobalValueBool(int key)
        {
            try
            {
                bool isSet = false;
                using (var tl = Functions.GetTL(DataPath))
                {
                    using (var cw = new COMWrapper("WACyGlobalValues.CGlobalValues"))
                    {
                        var value = cw.PropertyGet("WAC_pvGlobalValue", new object[] { key });
                        // Only a boxed bool true counts as set; null or a value of any other type
                        // gives false.
                        isSet = value is bool && (bool)value;
                    }
                }
                return isSet;
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                return false;
            }
        }

        #region tomain.dll integration for PELRIRO RConnect
        /// <summary>
        /// The ini checks run before the resolver is registered, so when either check throws, no
        /// handler is added.
        /// </summary>
        internal static void RConnectPrepare()
        {
            AktePath = null;

            DataPath = DetectDatapathByExecutingAssembly();
            string daten_ini_path = Path.Combine(DataPath, "DATEN.ini");
            IniFile daten_ini = new IniFile(daten_ini_path);

            // The IniFile object is created before this existence check; the check alone decides
            // whether the missing-file exception is thrown.
            if (!File.Exists(daten_ini_path))
            {
                throw new FileNotFoundException("Die Datei " + daten_ini_path + " wurde nicht gefunden.");
            }
            else if (daten_ini.GetString("RELATIV", "NGDaten") == null)
            {
                throw new ApplicationException("Der Eintrag NGDaten wurde in der " + daten_ini_path + " nicht gefunden.");
            }
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            Log.Info("CurrentDomain_AssemblyResolve");
        }

        internal static void RConnectCleanup()
        {
            // A new delegate built from the same static method compares equal to the subscribed
            // one, so this removes the handler added in RConnectPrepare.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AktePath = null;
        }

        /// <summary>
        /// Expects the layout root\a\b\assembly.dll: daten.ini must be in root, two levels above
        /// the assembly, and tomain.ini in a, one level above. It returns root. A missing file
        /// throws FileNotFoundException carrying only the file name.
        /// </summary>
        internal static string DetectDatapathByExecutingAssembly()
        {
            DirectoryInfo assemblyDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
            string dataDirectory = assemblyDirectory.Parent.Parent.FullName;

            if (!File.Exists(Path.Combine(dataDirectory, "daten.ini")))
            {
                throw new FileNotFoundException("daten.ini");
            }

            if (!File.Exists(Path.Combine(assemblyDirectory.Parent.FullName, "tomain.ini")))
            {
                throw new FileNotFoundException("tomain.ini");
            }

            return dataDirectory;
        }

        /// <summary>
        /// Returning null tells the runtime that this handler could not supply the assembly. The
        /// names listed below get null at once, so no file lookup is tried for them. All other
        /// names are searched in two places, and a failure in the last one throws.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string[] parts = args.Name.Split(",".ToCharArray());
            string name = parts[0].ToLower();

            // für folgende Assemblies nicht behandeln
            if (name == "rconnect.definitions.xmlserializers")
            {
                return null;
            }
            else if (name == "tampa.accounting.records.utils.xmlserializers")
            {
                return null;
            }
            else if (name == "wac.applications.global.portal.xmlserializers")
            {
                return null;
            }
            else if (name == "dorrinex.resources.images100.resources")
            {
                return null;
            }
            else if (name == "dorrinex.skins.resources")
            {
                return null;
            }
            else if (name == "wac.business.global.importzbr.resources")
            {
                return null;
            }
            else if (name == "common_cs.resources")
            {
                return null;
            }
            else if (name == "basis.tools.resources.resources")
            {
                return null;
            }
            else if (name == "uamanagement.xmlserializers")
            {
                return null;
            }
            else if (name == "common.business.global.cpm2.messages.xmlserializers")
            {
                return null;
            }
            else if (name == "common.foundation.global.connectsdn.xmlserializers")
            {
                return null;
            }
            else if (name == "akte.business.rconnect.processor.resources")
            {
                return null;
            }
            else if (name == "wac.applications.global.startfenster")
            {
                return null;
            }
            else if (name == "uniarchiv.xmlserializers")
            {
                return null;
            }
            else if (name == "dorrinex.business.portal.settings.xmlserializers")
            {
                return null;
            }
            else if (name == "wac.applications.portal.onlinekasse.xmlserializers")
            {
                return null;
            }
            else if (name == "akteimporter.xmlserializers")
            {
                return null;
            }
            else if (name == "akteimporter.resources")
            {
                return null;
            }
            // folgende Assemblies werden von Akte bereit gestellt werden
            else if (name == "devexpress.xtratreelist." + DEV_EXPRESS_VERSION + ".resources")
            {
                return null;
            }
            else if (name == "devexpress.xtrawizard." + DEV_EXPRESS_VERSION + ".resources")
            {
                return null;
            }
            else if (name == "devexpress.xtragrid." + DEV_EXPRESS_VERSION + ".resources")
            {
                return null;
            }
            else if (name == "devexpress.xtraeditors." + DEV_EXPRESS_VERSION + ".resources")
            {
                return null;
            }
            else if (name == "devexpress.spreadsheet." + DEV_EXPRESS_VERSION + ".core.resources")
            {
                return null;
            }

            // immer als erste Option den Akte-Assemblies-Ordner besuchen und dort nachsehen, ob die Datei vorhanden ist
            var akteInstallPath = GetAkteInstallPath();
            // Null or "" from GetAkteInstallPath skips this branch, so only the executing
            // directory is tried.
            if (akteInstallPath?.Length > 0)
            {
                string fileNameOnRegPath;
                // This comparison is case-sensitive because it uses the original parts[0], not the
                // lower-cased name; only an exact match loads an .exe instead of a .dll.
                if (parts[0] == "AkteImporter")
                {
                    fileNameOnRegPath = Path.Combine(new string[] { akteInstallPath, @"Assemblies", parts[0] + ".exe" });
                }
                else
                {
                    fileNameOnRegPath = Path.Combine(new string[] { akteInstallPath, @"Assemblies", parts[0] + ".dll" });
                }
                try
                {
                    return Assembly.LoadFile(fileNameOnRegPath);
                }
                catch (Exception ex)
                {
                    Logger.LogInformation("Akte-Assemblies- oder AdminTools-Verzeichnis: " + akteInstallPath);
                    Logger.LogError(ex, "Problem beim Zugriff auf die Datei: " + fileNameOnRegPath);
                    Logger.LogError(ex.Message);
                }
            }

            // Assemblies aus dem Verzeichnis der ausführenden Assembly laden
            string fileNameOnExecDir = Path.Combine(new string[] { Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), parts[0] + ".dll" });
            try
            {
                return Assembly.LoadFile(fileNameOnExecDir);
            }
            catch (Exception ex)
            {
                // The second and last location failed, so the error is logged and rethrown as an
                // ApplicationException.
                var message = fileNameOnExecDir + ": " + ex.Message;
                Logger.LogError(message);
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// Tries six registry values in a fixed order, first the WOW6432Node and then the native
        /// view of each key, and stops at the first one that is not empty. The result is cached in
        /// AktePath.
        /// </summary>
        private static string GetAkteInstallPath()
        {
            if (AktePath != null)
            {
                return AktePath;
            }
            // suche in der Registry nach dem AKTE-Install-Pfad
            string akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\DORRINEX\Setup\Destinations", "WACAT", "")?.ToString();
            if (string.IsNullOrEmpty(akteInstallPath))
            {
                akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\DORRINEX\Setup\Destinations", "WACAT", "")?.ToString();
            }
            if (string.IsNullOrEmpty(akteInstallPath))
            {
                akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\10it.exe", "Path", "")?.ToString();
            }
            if (string.IsNullOrEmpty(akteInstallPath))
            {
                akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\10it.exe", "Path", "")?.ToString().ToLower();
            }
            if (string.IsNullOrEmpty(akteInstallPath))
            {
                akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\SRP.exe", "Path", "")?.ToString();
            }
            if (string.IsNullOrEmpty(akteInstallPath))
            {
                akteInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SRP.exe", "Path", "")?.ToString();
            }

            // Appending string.Empty turns a null result into "", so a failed lookup is also
            // cached and the registry is not read again until AktePath is reset.
            AktePath = akteInstallPath + string.Empty;

            Logger.LogInformation("AktePath=" + AktePath);

            return AktePath;
        }
        #endregion

        /// <summary>
        /// Both an empty value and a failed read come back as null, so callers only need to check
        /// for null.
        /// </summary>
        public static string GetConfigValue(string section, string key)
        {
            try
            {
                string value = new WAC.Configuration.Configuration().GetConfigValue(section, key);
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }
                return value;
            }
            catch (Exception ex)
            {
                Static.Log.Error("Fehler beim Lesen aus Konfiguration [" + section + "]/" + key + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adapts ILogger calls to the log4net Log property so that the resolver's messages reach
        /// the same log.
        /// </summary>
        private class AssemblyResolveLogger : ILogger
        {
            public IDisposable BeginScope<TState>(TState state)
            {
                // Scopes are not supported; a caller that disposes the result must allow for null.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            /// <summary>
            /// Warning and Error map to Warn and Error; every other level, including Critical and
            /// Debug, is written as Info. The message text comes from the supplied formatter.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                switch (logLevel)
                {
                    case LogLevel.Warning:
                        Static.Log.Warn(formatter(state, exception));
                        break;
                    case LogLevel.Error:
                        Static.Log.Error(formatter(state, exception));
                        break;
                    case LogLevel.Information:
                    default:
                        Static.Log.Info(formatter(state, exception));
                        break;
                }
            }
        }
    }
}
