/*
 * Runs a separately started server process: it signs in a configured staff member, connects to a
 * business-object library and opens a client by id. The constructor stores the logger in Static,
 * prepares the resource connection and creates a COM tools object that later calls share. Login
 * checks that the launching process is still alive and is the expected service host. It then gets
 * the password, either by decrypting a command-line value or by reading and decrypting the stored
 * one, checks it and registers the staff member. ConnectToLibrary must succeed before OpenMandant,
 * and Dispose closes the client, disposes the library, releases the COM object and cleans up the
 * resource connection, in that order.
 */
using Interop.srvBS;
using log4net;
using log4net.Appender;
using log4net.Config;
using RConnect.Definitions;
using RConnect.Definitions.Enums;
using Sbs.Rewe.Sys.Login;
using Sbs.Rewe.Sys.Login.Common;
using Sbs.Rewe.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WAC.Applications.Global.Base;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.Separate.Helper
{
    public class BoBase : IDisposable
    {
        /// <summary>
        /// Late-bound COM tools object created in the constructor, used by
        /// SetKonfigurierterMitarbeiter and released in Dispose.
        /// </summary>
        private dynamic _bstools;
        /// <summary>
        /// Set by Login before either login path runs, because LoginAkte reads stored credentials
        /// through it; SqlOperationObject creates it lazily otherwise.
        /// </summary>
        private SqlOperations _sqlOperations;

        protected string[] Args;

        protected IBOLibrary BoLibrary { get; private set; }

        protected IMandant Mandant { get; private set; }

        protected ProcessParam ProcessParam { get; private set; }
        

        protected string DataPath { get; }

        public bool ParentExited { get; private set; }

        public Logging Logging { get; set; }

        public BoBase(string[] args, ILog logger)
        {
            // The logger is assigned before anything else so that Static and every later step have
            // one to write to.
            Static.Log = logger;

            Static.RConnectPrepare();

            // DataPath is copied only after RConnectPrepare has run.
            DataPath = Static.DataPath;

            ProcessParam = new ProcessParam(args);

            _bstools = new Interop.srvBS.BSToolsClass();
            // The data path is handed to the tools object as a KEY=value string, and only when it
            // is not blank.
            if (!string.IsNullOrWhiteSpace(Static.DataPath))
            {
                _bstools.BS_gsLeseIniDatei($"DATAPATH={Static.DataPath}", "", "");
            }
        }

        /// <summary>
        /// Looks for another process with the same process name and the same executable file,
        /// leaving out the given process by id, so a lone instance yields false.
        /// </summary>
        public static bool IsProcessRunning(Process process)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(process.ProcessName).Where(p => p.Id != process.Id && p.MainModule.FileName == process.MainModule.FileName);
            if (processes == null)
            {
                return false;
            }

            return processes.Any();
        }

        public virtual void Dispose()
        {
            // The client is closed before the library is disposed, because it was obtained from
            // that library through GetMandantById.
            if (Mandant != null)
            {
                CloseMandant();
            }

            Static.Log.Info("Bo.Dispose");

            BoLibrary?.Dispose();
            if (_bstools != null)
            {
                // The COM object is released explicitly instead of being left to the garbage
                // collector.
                if (Marshal.IsComObject(_bstools)) Marshal.FinalReleaseComObject(_bstools);
            }

            // Pairs with RConnectPrepare in the constructor and runs last.
            Static.RConnectCleanup();
        }

        public bool IsSchedulerProcessExited()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // and that case counts as the scheduler having exited.
                var p = System.Diagnostics.Process.GetProcessById(ProcessParam.ProcessId);
                if (p == null)
                {
                    return true;
                }

                return p.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        public bool SetKonfigurierterMitarbeiter()
        {
            int idMitarbeiter = ProcessParam.MitarbeiterId;
            bool isAspMandant = ProcessParam.IsAspMandant;
            // Registers the staff member from the process parameters and then reads the
            // registration back; a null result counts as failure and nothing is written to the
            // tools object.
            PortalRequest.SetAngemeldeterMitarbeiterSimple(idMitarbeiter, isAspMandant);

            var personInfo = PortalRequest.GetAngemeldeterMitarbeiterEx();
            if (personInfo == null)
            {
                return false;
            }

            // The short name goes into the tools object before the two lookups below, which read
            // the PFADE section of the ini file named by psWacIni; the paths found are only
            // logged.
            _bstools.BS_gsLeseIniDatei("KURZNAME=" + personInfo.Kurzname, "", "");
            string mtaDir = _bstools.BS_gsLeseIniDatei(_bstools.psWacIni, "PFADE", "MTA");
            Static.Log.Info($"Vom Serverprozess verwendetes Metafile-Verzeichnis: {mtaDir};");
            string mtaProtDir = _bstools.BS_gsLeseIniDatei(_bstools.psWacIni, "PFADE", "MTAPROT");
            Static.Log.Info($"Vom Serverprozess verwendetes MTAPROT-Verzeichnis: {mtaProtDir};");

            return true;
        }

        public bool Login()
        {
            string msg = "Der für die automatische Aufgabe hinterlegte Mitarbeiter konnte nicht angemeldet werden. ";
            // Two checks run before any credentials are touched: the launching process must still
            // be alive and must be the expected service host. Each failure goes to the file log
            // and also to Logging when one is set.
            if (IsSchedulerProcessExited())
            {
                string msg2 = "Ein aufrufender Prozess wurde beendet.";
                Static.Log.Error(msg);
                Static.Log.Error(msg2);
                Logging?.LogEntry(Enums.LogLevel.Error, $"{msg}{msg2}");
                return false;
            }

            if (!IsInvokedBySchedulerProcess())
            {
                string msg2 = "Es liegt eine unzulässige Konstellation vor.";
                Static.Log.Error(msg);
                Static.Log.Error(msg2);
                Logging?.LogEntry(Enums.LogLevel.Error, $"{msg}{msg2}");
                return false;
            }

            // Created here so that LoginAkte can query stored credentials; the setup type decides
            // which of the two paths supplies the password.
            _sqlOperations = new SqlOperations();
            if (ReweApplicationSettings.GetSetupType() == SetupType.Rewe)
            {
                return LoginSbs(msg);
            }

            return LoginAkte(msg);
        }

        private bool LoginSbs(string msg)
        {
            string msg2;

            string packedvalue = UnCryptSbs(ProcessParam.Crypted);
            // Null or empty covers both a missing parameter and an exception inside UnCryptSbs.
            if (string.IsNullOrEmpty(packedvalue))
            {
                msg2 = "Problem bei der Entschlüsselung der übergebenen Zugangsdaten.";
                Static.Log.Warn(msg);
                Static.Log.Warn(msg2);
                Logging?.LogEntry(Enums.LogLevel.Warn, $"{msg}{msg2}");
                return false;
            }

            // The decrypted value must have at least two '|'-separated parts, and the second is
            // the password; for example "a|b" splits into 2 parts and gives "b", while "ab" gives
            // 1 part and fails the format check.
            string[] split = packedvalue.Split(new char[] { '|' });
            if (split.Length < 2)
            {
                msg2 = "Problem bei der Prüfung der Zugangsdaten (ungültiges Format).";
                Static.Log.Warn(msg);
                Static.Log.Warn(msg2);
                Logging?.LogEntry(Enums.LogLevel.Warn, $"{msg}{msg2}");
                return false;
            }
            string password = split[1];

            // The password check runs inside the scope returned by GetTL for the data path, and
            // that scope is disposed whether the check passes or fails.
            using (Functions.GetTL(DataPath))
            {
                var login = LoginFactory.Create(LoginType.Rewe);
                if (!login.CheckUserPassword(ProcessParam.MitarbeiterId, password))
                {
                    password = null;
                    Static.Log.Warn(msg);
                    // A lock message from the check is logged as a general hint; any other message
                    // is logged exactly as returned.
                    if (login.CheckUserPasswordMeldung.Contains("Ihr Benutzer wurde gesperrt"))
                    {
                        Static.Log.Warn("Möglicherweise wurde Ihr Benutzer gesperrt oder das Kennwort geändert.");
                    }
                    else
                    {
                        Static.Log.Warn(login.CheckUserPasswordMeldung);
                    }

                    Logging?.LogEntry(Enums.LogLevel.Warn, $"{msg}Ggf. besitzt dieser zwischenzeitlich ein geändertes Kennwort oder ggf. ist er gesperrt.");
                    return false;
                }

                // Only a verified password is stored for the current user, and the staff member is
                // registered after the scope has closed.
                UserDataStore.CurrentUserPassword = password;
            }

            return SetKonfigurierterMitarbeiter();
        }

        private bool LoginAkte(string msg)
        {
            string msg2;

            string crypted;
            string name;
            // A missing row and a null stored value both end the login; the short name read with
            // it is needed by Crypt to cut the decrypted result.
            if (!_sqlOperations.GetUserParams(ProcessParam.MitarbeiterId, out crypted, out name) || crypted == null)
            {
                msg2 = "Problem bei der Prüfung der Zugangsdaten.";
                Static.Log.Error(msg);
                Static.Log.Error(msg2);
                Logging?.LogEntry(Enums.LogLevel.Error, $"{msg}{msg2}");
                return false;
            }

            using (Functions.GetTL(DataPath))
            {
                var login = LoginFactory.Create(LoginType.Rewe);
                // UnCrypt returns null only when the decryption call throws.
                var password = UnCrypt(crypted, name);
                if (password == null)
                {
                    msg2 = "Problem bei der Prüfung der Zugangsdaten.";
                    Static.Log.Warn(msg);
                    Static.Log.Warn(msg2);
                    Logging?.LogEntry(Enums.LogLevel.Warn, $"{msg}{msg2}");
                    return false;
                }
                if (!login.CheckUserPassword(ProcessParam.MitarbeiterId, password))
                {
                    password = null;
                    Static.Log.Warn(msg);
                    if (login.CheckUserPasswordMeldung.Contains("Ihr Benutzer wurde gesperrt"))
                    {
                        Static.Log.Warn("Möglicherweise wurde Ihr Benutzer gesperrt oder das Kennwort geändert.");
                    }
                    else
                    {
                        Static.Log.Warn(login.CheckUserPasswordMeldung);
                    }

                    Logging?.LogEntry(Enums.LogLevel.Warn, $"{msg}Ggf. besitzt dieser zwischenzeitlich ein geändertes Kennwort oder ggf. ist er gesperrt.");
                    return false;
                }

                UserDataStore.CurrentUserPassword = password;
            }

            return SetKonfigurierterMitarbeiter();
        }

        /// <summary>
        /// Prüft, ob der Prozess mit der übergebenen Prozess-ID der Serverprozess ist.
        /// Damit wird verhindert, dass die Anwendung direkt von einem User geöffnet werden kann.
        /// </summary>
        /// <returns></returns>
        private bool IsInvokedBySchedulerProcess()
        {
            try
            {
                // An id with no running process throws ArgumentException and yields false.
                var p = System.Diagnostics.Process.GetProcessById(ProcessParam.ProcessId);
                if (p == null)
                {
                    return false;
                }

                // Both names are lower-cased, so the comparison ignores case but otherwise needs
                // the exact process name.
                return p.ProcessName.ToLower() == "Dorrinex.ServiceHosts.WindowsServiceHost".ToLower();
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public bool ConnectToLibrary()
        {
            Static.Log.Debug("Bo.ConnectToLibrary: Start");
            // Cleared first so that a failed or throwing connection attempt leaves BoLibrary null.
            BoLibrary = null;

            try
            {
                var database = new DatabaseInformation($"DataPath={Static.DataPath}", "");
                Static.Log.Debug($"Bo.ConnectToLibrary: database.LogicalPath='{database.LogicalPath ?? "null"}'");

                var sql = new SqlOperations();

                // The connection type comes from the portal and is stored globally on
                // ResourceConnection; if it has no value, .Value throws and the catch below
                // returns false.
                ResourceConnection.CurrentConnectionType = PortalRequest.GetRConnectionType();
                Static.Log.Info($"ResourceConnection.CurrentConnectionType={ResourceConnection.CurrentConnectionType}");

                // Opened read-write, with empty strings for the two string arguments.
                BoLibrary = ResourceConnection.ConnectToLibrary(ResourceConnection.CurrentConnectionType.Value, string.Empty, string.Empty, database, OpenMode.ReadWrite);
                
                if (BoLibrary == null)
                {
                    Static.Log.Warn("Die Verbindung zur BOLibrary kann nicht hergestellt werden.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                return false;
            }
        }

        private SqlOperations SqlOperationObject
        {
            get
            {
                // Created on first access when Login has not already set it.
                if (_sqlOperations == null)
                {
                    _sqlOperations = new SqlOperations();
                }

                return _sqlOperations;
            }
        }

        public bool OpenMandant(int idMandant)
        {
            // Any open client is closed first, so a failed call leaves no client open.
            if (Mandant != null)
            {
                CloseMandant();
            }

            // Id 0 is rejected without using the library; any other id needs a successful
            // ConnectToLibrary, because BoLibrary is dereferenced.
            if (idMandant == 0)
            {
                Static.Log.Warn($"Mandant/Kanzlei mit der Id {0} konnte nicht geöffnet werden.");
                return false;
            }

            Mandant = BoLibrary.GetMandantById(idMandant);
            // A client that loads with number 0 is closed, which sets Mandant to null so that the
            // check below reports the failure.
            if (Mandant?.MandantNr == 0)
            {
                CloseMandant();
            }

            if (Mandant == null)
            {
                Static.Log.Warn($"Mandant/Kanzlei mit der Id {idMandant} konnte nicht geöffnet werden.");
                return false;
            }

            // The log line names the opened object as a firm (Kanzlei) or a client (Mandant),
            // depending on IsKanzlei.
            var msg = Mandant.IsKanzlei() ? "Kanzlei" : "Mandant";
            Static.Log.Info($@"{msg} Nr {Mandant.MandantNr} wurde geöffnet.");
            return true;
        }

        public void CloseMandant()
        {
            Static.Log.Debug("Bo.CloseMandant");

            // Works when nothing is open: the null-conditional skips Dispose, and the property is
            // cleared either way.
            Mandant?.Dispose();
            Mandant = null;
        }

        public virtual void Process()
        {
            // Virtual hook for the process work; the base version only writes a debug line.
            Static.Log.Debug("base.Process()");
        }

        /// <summary>
        /// Neuversion als Rückgabeparameter
        /// Hat zu vielen Verwirrungen geführt!
        /// </summary>
        /// <param name="crypted"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        string UnCrypt(string crypted, string name)
        {
            // Crypt changes the string in place through the ref parameter, so the changed string
            // is returned on success and null on an exception.
            if (Crypt(ref crypted, name, false))
            {
                return crypted;
            }
            return null;
        }

        /// <summary>
        /// Diese kopierten Funktionen sind Wiederfindungen von Codes, 
        /// welche ursprünglich in der WACDLL (CBSToolBasis+CBSTool) zu finden waren
        /// und nun externalisiert werden sollen bzw. ausserhalb der WACDLL
        /// benötigt werden.
        /// </summary>
        /// <param name="crypt"></param>
        /// <param name="name"></param>
        /// <param name="encrypt"></param>
        bool Crypt(ref string crypt, string name, bool encrypt)
        {
            try
            {
                // Moeglicherweise ist es notwendig, einen umfangreichen Buffer anzulegen
                StringBuilder buffer = new StringBuilder();
                // Ruft die CryptRoutine mit der zu verwendenden Verschluesselungsmethode 5=RC4-Key auf.
                BSCryptClass bsCrypt = new BSCryptClass();
                buffer = buffer.Append(bsCrypt.gsCryptStringRC4Key(5, crypt, ref encrypt));
                // The first name.Length characters of the RC4 result are dropped; for example, a
                // 3-character name and the result "abcpw1" leave "pw1". A result shorter than the
                // name makes Remove throw, and the catch turns that into false.
                crypt = buffer.Remove(0, name.Length).ToString();
                buffer.Clear();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Diese kopierten Funktionen sind Wiederfindungen von Codes, 
        /// welche ursprünglich in der WACDLL (CBSToolBasis+CBSTool) zu finden waren
        /// und nun externalisiert werden sollen bzw. ausserhalb der WACDLL
        /// benötigt werden.
        /// </summary>
        /// <param name="encrypted"></param>
        string UnCryptSbs(string encrypted)
        {
            try
            {
                // A null or empty input returns null without creating the COM object.
                if (string.IsNullOrEmpty(encrypted))
                {
                    return null;
                }

                string zeichen = "RC4_KEY_PLACEHOLDER";

                BSCryptClass bsCrypt = new BSCryptClass();
                bool encrypt = false;
                // The hex-encoded input goes through the RC4 routine with the fixed key string,
                // and encrypt is passed as false.
                var result = bsCrypt.gsCryptStringRC4Hex(encrypted, zeichen, ref encrypt);
                // The COM object is released right after its single use.
                if (Marshal.IsComObject(bsCrypt)) Marshal.FinalReleaseComObject(bsCrypt);
                return result;
            }
            catch
            {
                // Any exception, including one from the COM call, yields null, which LoginSbs
                // reports as a decryption problem.
                return null;
            }
        }

    }
}
