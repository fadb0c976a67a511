/*
 * Works through a folder-based message queue for one organization. DoAll opens a business-object
 * library connection and stops unless the library's default queue id equals the configured
 * organization id. It then empties the failed folder, deleting two request types and moving every
 * other zip back for processing, and processes the first waiting zip until none are left. For each
 * zip, DoMessage unpacks it, reads the header, locks the message id, checks the tenant and looks
 * the message up in the library. It dispatches on the type string to a handler that pushes data to
 * the portal or runs a scheduler action, then moves or deletes the zip according to the result.
 * DefaultQueueId must be set by GetCorrectDefaultQueueId before any message is handled.
 */
using Akte.ServerProcesses.Separate.Helper;
using Common.App.ReWe.SDNDatenExport;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dorrinex.Business.Portal.Settings;
using Dorrinex.Service.MessageGateway.Contract;
using Common.Business.Global.CPM2.Messages;
using Common.Foundation.SDNFileUpload;
using Microsoft.Extensions.Logging;
using RConnect.Definitions;
using RConnect.Definitions.Enums;
using WAC.Applications.Global.Portal;
using WAC.Data;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Threading;

namespace Akte.Business.RConnect.Processor
{
    /// <summary>
    /// Holds per-run configuration taken from the arguments, plus the default queue id and
    /// connection flavour that DoAll determines once and every message handler then reads.
    /// </summary>
    class MessageProcessor : IDisposable
    {
        /// <summary>
        /// Scoped to the organization id; every unzip, lock, move and delete of message files goes
        /// through this one instance.
        /// </summary>
        private readonly FileOperations _fileOperations;
        /// <summary>
        /// Overwritten by the constructor; GetCorrectDefaultQueueId compares the library's default
        /// queue id against it with an exact, case-sensitive string comparison.
        /// </summary>
        private readonly string _organizationId = string.Empty;
        /// <summary>
        /// Null until GetCorrectDefaultQueueId runs. DoMessage compares header organization ids
        /// against it exactly, while the sync handlers compare it case-insensitively.
        /// </summary>
        private string DefaultQueueId { get; set; }
        /// <summary>
        /// Kept as text and converted with Convert.ToInt32 at each use; a non-numeric value throws
        /// FormatException, which the handlers catch, and they then report failure.
        /// </summary>
        private readonly string _psId;
        /// <summary>
        /// Bare file name of the full-sync trace file, which is looked up under
        /// DataPath\protokolle; the temporary copy names are derived from it.
        /// </summary>
        private readonly string _traceFileName;
        /// <summary>
        /// Set once in DoAll. It only selects the wording of log lines in the two sync handlers
        /// ("Firmen"/"Mandanten", "Benutzer"/"Mitarbeiter") and never changes what is sent.
        /// </summary>
        private bool _isSBSRewe;

        /// <summary>
        /// Only copies the arguments; no connection or COM object is created until DoAll is called.
        /// </summary>
        public MessageProcessor(Arguments arguments)
        {
            _organizationId = arguments.OrganizationId;
            _fileOperations = new FileOperations(arguments.OrganizationId);
            _psId = arguments.PsId;
            _traceFileName = arguments.TraceFileName;
        }

        /// <summary>
        /// Runs one full pass. It configures the connection, opens the library, verifies the
        /// tenant, requeues failed messages and drains the processing queue. Any exception is
        /// logged with its inner exception, and the finally block releases the library and the COM
        /// tools object whether the pass succeeded or not.
        /// </summary>
        internal void DoAll()
        {
            IBOLibrary boLibrary = null;
            object bsTools = null;
            try
            {
                // The same data path feeds the connection builder, the COM INI call and the
                // DatabaseInformation, so all three point at one data directory.
                string rconnectDataPath = Static.DataPath;
                ConnectionBuilder.DataPath = rconnectDataPath;
                ResourceConnection.CurrentConnectionType = PortalRequest.GetRConnectionType();
                Static.Protokolliere($"ConnectionType: {ResourceConnection.CurrentConnectionType}");
                // Only the DorrinexReWe connection type counts as the SBS variant; every other
                // type leaves the flag false.
                _isSBSRewe = ResourceConnection.CurrentConnectionType.Value == ResourceConnection.ConnectionType.DorrinexReWe;

                // Created through COM interop and released in the finally block with
                // FinalReleaseComObject. The INI call is made only when a data path exists, so an
                // empty path leaves the tool's defaults in place.
                bsTools = new Interop.srvBS.BSToolsClass();
                if (!string.IsNullOrWhiteSpace(rconnectDataPath))
                {
                    ((dynamic)bsTools).BS_gsLeseIniDatei("DATAPATH=" + rconnectDataPath, "", "");
                }

                var database = new DatabaseInformation("DataPath=" + rconnectDataPath, "");
                Static.Protokolliere($"Processor.Bo.DoAll: database.LogicalPath='{database.LogicalPath ?? "null"}'");

                boLibrary = ResourceConnection.ConnectToLibrary(ResourceConnection.CurrentConnectionType.Value, string.Empty,
                    string.Empty, database, OpenMode.Normal);

                // Without a library nothing can be looked up, so the run ends here; the finally
                // block then has only the COM object to release.
                if (boLibrary == null)
                {
                    Static.Protokolliere(TraceEventType.Error, "Die Verbindung zur BOLibrary kann nicht hergestellt werden.");
                    return;
                }

                // A mismatch ends the run before any file is touched, so no message of another
                // tenant is moved, deleted or processed. If reading the queue id throws, the
                // exception reaches the outer catch instead.
                if (!GetCorrectDefaultQueueId(boLibrary))
                {
                    Static.Protokolliere(TraceEventType.Error, $"LMG Fehlkonfiguration: organizationId {_organizationId} und DefaultQueueId {DefaultQueueId} stimmen nicht überein.");
                    return;
                }


                // Each zip in the failed folder is opened once here. CpmSyncRequest and
                // AntiMoneyLaunderingDataForClientRequest zips are deleted, and all others go back
                // to the processing folder so the loop below retries them in this same run.
                var failedMessages = _fileOperations.GetFailedMessages();
                foreach (var item in failedMessages)
                {
                    if (CheckIsMessageToDeleteInFailedFolder(item, boLibrary))
                    {
                        Static.Protokolliere(TraceEventType.Information, $"DoAll: Die CpmSyncRequest-bezogene Datei wird aus dem FailedProcess-Ordner gelöscht. Datei='{item}'");
                        _fileOperations.Delete(item);
                    }
                    else
                    {
                        _fileOperations.MoveMessage(item, FileOperations.ProcessResult.Process);
                    }
                }

                var queue = _fileOperations.GetMessagesForProcessing();

                // allCount counts every attempt, processedCount only the handlers that returned
                // true; both appear in the closing log line.
                int allCount = 0;
                int processedCount = 0;


                // The folder is re-read after every message because DoMessage moves or deletes the
                // zip it handled. The loop ends only once GetMessagesForProcessing returns an
                // empty sequence.
                while (queue.Any())
                {
                    allCount++;
                    if (DoMessage(queue.First(), boLibrary))
                    {
                        processedCount++;
                    }
                    queue = _fileOperations.GetMessagesForProcessing();
                }

                Static.Protokolliere($"{allCount} Nachrichten wurden verarbeitet, davon {processedCount} erfolgreich");
                boLibrary.Dispose();

            }
            catch (Exception err)
            {
                // The inner exception is logged as a separate entry so that its own message and
                // stack trace also appear in the log.
                Static.Protokolliere(TraceEventType.Error, err);
                if (err.InnerException != null)
                {
                    Static.Protokolliere(TraceEventType.Error, err.InnerException);
                }
            }
            finally
            {
                // Runs on every path, including the early returns above, so the library is
                // disposed even when tenant validation fails.
                if (boLibrary != null)
                {
                    boLibrary.Dispose();
                }

                if (bsTools != null)
                {
                    // Only a real COM wrapper is released; FinalReleaseComObject drops all
                    // runtime-callable wrapper references at once.
                    if (Marshal.IsComObject(bsTools)) Marshal.FinalReleaseComObject(bsTools);
                }
            }

        }

        /// <summary>
        /// Zwei Anforderungstypen (CpmSyncRequest/AntiMoneyLaunderingDataForClientRequestare können 
        /// im Failed-Ordner gelassen werden, bis z.B. die Daten für die Firma von CPM/EIC abgelegt sind.
        /// Danach können die Anforderungen aus dem Failed-Ordner gelöscht werden.
        /// </summary>
        /// <param name="item">Name der Zip-Datei der Nachricht</param>
        /// <param name="boLibrary"></param>
        /// <returns>true = im Failed-Ordner muss gelöscht werden, false = im Failed-Ordner bleiben</returns>
        private bool CheckIsMessageToDeleteInFailedFolder(string item, IBOLibrary boLibrary)
        {
            // Both temporary names start as null so the finally block can tell whether UnZip
            // produced anything to delete.
            string headerTempFileName = null;
            string tempFileName = null;
            try
            {
                // If unzipping or deserializing throws, the catch logs it and the method returns
                // false, so the zip is moved back to processing rather than deleted.
                _fileOperations.UnZip(item, out headerTempFileName, out tempFileName);
                DorrinexMessageDescription dorrinexMessageDescription = Static.DeserializeHeader<DorrinexMessageDescription>(headerTempFileName);
                if (dorrinexMessageDescription != null)
                {
                    // Exact, case-sensitive comparison of the header's message type; a null header
                    // or any other type falls through to false.
                    if (dorrinexMessageDescription.MessageType == "CpmSyncRequest" ||
                        dorrinexMessageDescription.MessageType == "AntiMoneyLaunderingDataForClientRequest")
                    {
                        Static.Protokolliere(TraceEventType.Information, $"CheckIsMessageToDeleteInFailedFolder: MessageType = \"{dorrinexMessageDescription.MessageType}\"; Return-Wert=true");
                        return true;
                    }
                }
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }
            finally
            {
                // Cleanup runs only when both temporary names were set; if UnZip failed partway,
                // nothing is deleted here.
                if (!string.IsNullOrEmpty(headerTempFileName) &&
                    !string.IsNullOrEmpty(tempFileName))
                {
                    _fileOperations.Delete(new List<string>
                    {
                        headerTempFileName,
                        tempFileName
                    });
                }
            }

            Static.Protokolliere(TraceEventType.Information, "CheckIsMessageToDeleteInFailedFolder: Return-Wert=false");
            return false;
        }

        /// <summary>
        /// Handles one queued zip and returns true only when the type handler reported success.
        /// processResult starts as FailedProcess and becomes Processed only in that case; it
        /// decides where the zip ends up in the finally block.
        /// </summary>
        internal bool DoMessage(string messageZipName, IBOLibrary boLibrary)
        {
            var isMessageSuccessfullyProcessed = false;
            FileOperations.ProcessResult processResult = FileOperations.ProcessResult.FailedProcess;
            string headerTempFileName = null;
            string tempFileName = null;
            DorrinexMessageDescription dorrinexMessageDescription = null;
            try
            {
                // Die Nachricht entpacken
                _fileOperations.UnZip(messageZipName, out headerTempFileName, out tempFileName);
                // Den Nachrichtenheader deserialisieren
                dorrinexMessageDescription = Static.DeserializeHeader<DorrinexMessageDescription>(headerTempFileName);

                // The early return still passes through the finally block, which calls Unlock for
                // this id and moves the zip only if IsLocked is false afterwards.
                if (_fileOperations.IsLocked(dorrinexMessageDescription.MessageId))
                {
                    Static.Protokolliere(TraceEventType.Warning, $"Die Nachricht {dorrinexMessageDescription.MessageId} ist gesperrt und wird daher nicht verarbeitet.");
                    return false;
                }
                // The lock is taken after the header is read and before any tenant check or
                // processing, so every later exit passes through the Unlock in the finally block.
                _fileOperations.Lock(dorrinexMessageDescription.MessageId);

                Static.Protokolliere($"NetworkMemberId: {dorrinexMessageDescription.NetworkMemberId}\nOrganizationId : {dorrinexMessageDescription.OrganizationId}\nMessageId      : {dorrinexMessageDescription.MessageId}");

                var messageOrganizationId = dorrinexMessageDescription.OrganizationId;
                // Exact, case-sensitive match against the library's default queue id. A mismatch
                // returns false with processResult still FailedProcess, so the zip goes to the
                // failed folder once it is unlocked.
                if (DefaultQueueId != messageOrganizationId)
                {
                    Static.Protokolliere(TraceEventType.Error, $"Die Default-TenantId {DefaultQueueId} stimmt nicht mit der OrganizationId {messageOrganizationId} der Nachricht überein.");
                    return false;
                }

                // Die Nachricht suchen
                IPortalNachricht nachricht = boLibrary.GetPortalNachrichtenVerwaltung().GetPortalNachricht(dorrinexMessageDescription.MessageId);

                // An unknown message id is raised as an exception; the catch below logs it and the
                // zip is treated as failed.
                if (nachricht == null)
                {
                    throw new Exception($"Die Nachricht {dorrinexMessageDescription.MessageId} hat ein unbekanntes Format");
                }

                // Die Nachricht verarbeiten
                isMessageSuccessfullyProcessed = DoMessage(nachricht, boLibrary);
                // Only this branch upgrades the result to Processed; a false from the handler
                // leaves FailedProcess.
                if (isMessageSuccessfullyProcessed)
                {
                    Static.Protokolliere($"Die Nachricht {dorrinexMessageDescription.MessageId} wurde erfolgreich verarbeitet.");
                    processResult = FileOperations.ProcessResult.Processed;
                }
                else
                {
                    Static.Protokolliere($"Die Nachricht {dorrinexMessageDescription.MessageId} konnte nicht verarbeitet werden.");
                }

                // Das Objekt freigeben
                nachricht.Dispose();
            }
            catch (Exception err)
            {
                // Every exception from unpacking to dispatch ends here and is logged at
                // Information level; isMessageSuccessfullyProcessed stays false and processResult
                // stays FailedProcess.
                Static.Protokolliere(TraceEventType.Information, err.ToString());
            }
            finally
            {
                // Entpackte Dateien wieder löschen
                _fileOperations.Delete(new List<string>
                {
                    headerTempFileName,
                    tempFileName
                });

                // Skipped when the header could not be read, since no message id is known then.
                if (dorrinexMessageDescription != null) _fileOperations.Unlock(dorrinexMessageDescription.MessageId);
                // The zip is moved only when no lock on the message id is left after this release.
                // A message still held elsewhere stays where it is; one without a readable header goes to failed.
                if (dorrinexMessageDescription == null || !_fileOperations.IsLocked(dorrinexMessageDescription.MessageId))
                {
                    _fileOperations.MoveOrDeleteMessage(messageZipName, processResult);
                }

            }

            // True only when the type handler succeeded; lock conflicts, tenant mismatches and
            // exceptions all yield false.
            return isMessageSuccessfullyProcessed;
        }

        /// <summary>
        /// Routes a library message to its handler by the Typ string, using exact case-sensitive
        /// matches. A message that is not IPortalNachrichtDaten, or whose type is not listed, is
        /// logged as unimplemented and returns false.
        /// </summary>
        private bool DoMessage(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            var messageDaten = nachricht as IPortalNachrichtDaten;

            if (messageDaten == null)
            {
                Static.Protokolliere(TraceEventType.Error, "Die Verarbeitung dieses Nachrichtentyps ist nicht implementiert.");
                return false;
            }

            switch (messageDaten.Typ)
            {
                case "Bestätigung Zugang Premiumpartner":
                    return DoMessageAccountingConnectedToPremiumPartner(nachricht, boLibrary);
                case "CpmRequest":
                    return DoMessageCpmFullsyncRequest(nachricht, boLibrary);
                case "RueckSocialNetwork":
                    return DoMessageRueckSocialNetwork(nachricht, boLibrary);
                case "SocialNetwork":
                    return DoMessageSocialNetwork(nachricht, boLibrary);
                case "AntiMoneyLaunderingDataForClientRequest":
                    return DoMessageAntMonLaundForClient(nachricht, boLibrary);
                case "OrganizationDetailsUpdate":
                    // The message content is not read; the handler resends the client record of
                    // the configured person id instead.
                    return DoMessageOrganizationDetailsUpdate();
                case "ClientFullSyncRequest":
                    return DoMessageClientFullSyncRequest(nachricht, boLibrary);
                case "EmployeeSyncRequest":
                    return DoMessageEmployeeSyncRequest(nachricht, boLibrary);
                default:
                    Static.Protokolliere(TraceEventType.Error, $"Die Verarbeitung des Nachrichtentyps '{messageDaten.Typ}' ist nicht implementiert.");
                    return false;
            }
        }

        /// <summary>
        /// Resets the portal logins for the configured person id and then resends the office
        /// employees. Any exception, including a non-numeric _psId, is logged and turned into
        /// false.
        /// </summary>
        private bool DoMessageRueckSocialNetwork(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            try
            {
                var psId = Convert.ToInt32(_psId);

                PortalRequest.ResetPortalLogins(new List<int> { psId });
                DoSendKanzleiMitarbeiterToSdn(psId);

                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// Same as the RueckSocialNetwork handler but without the login reset.
        /// </summary>
        private bool DoMessageSocialNetwork(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            try
            {
                var psId = Convert.ToInt32(_psId);
                DoSendKanzleiMitarbeiterToSdn(psId);

                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// Looks up the person by _psId and sends its client record. A non-empty error text from
        /// SendMandantToSdn is logged and returns false; an empty one means success.
        /// </summary>
        private bool DoMessageOrganizationDetailsUpdate()
        {
            try
            {
                var personInfo = PersonInfo.Get(Convert.ToInt32(_psId));
                var errorText = PortalRequest.SendMandantToSdn(personInfo.Ps_Nr, false);
                if (!string.IsNullOrEmpty(errorText))
                {
                    Static.Protokolliere(TraceEventType.Error, $"Problem beim Senden des Mandanten (ID={_psId}) an DORRINEX Online:\r\n" + errorText);
                    return false;
                }
                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// Has no catch of its own; exceptions from the person lookup or the send reach the calling
        /// handler's catch.
        /// </summary>
        private void DoSendKanzleiMitarbeiterToSdn(int psId)
        {
            var personInfo = PersonInfo.Get(psId);
            PortalRequest.SendKanzleiMitarbeiterToSdn(personInfo.Ps_Nr, false);
        }

        /// <summary>
        /// Parses the requested client ids and the tenant id from the message file and triggers a
        /// full client sync. It returns false when parsing failed or the tenant differs. An empty
        /// list means all clients, and an error text from the send is only logged, so the method
        /// still returns true.
        /// </summary>
        private bool DoMessageClientFullSyncRequest(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            try
            {
                var anforderungsTyp = _isSBSRewe ? "Firmen" : "Mandanten";

                var mandanten = GetMandantenFromClientFullSyncRequestContentFile(nachricht.Datei, boLibrary, out var tenantId);

                if (mandanten == null)
                {
                    Static.Protokolliere(TraceEventType.Information, $"Die {anforderungsTyp} konnten aus der Nachricht nicht ermittelt werden.");
                    return false;
                }
                // Case-insensitive, unlike the tenant check in DoMessage: a tenant "ABC" in the
                // file matches a DefaultQueueId "abc".
                if (tenantId.ToLower() != DefaultQueueId.ToLower())
                {
                    Static.Protokolliere(TraceEventType.Information, $"Die Tenant-ID {tenantId} aus der Nachricht stimmt nicht mit der Tenant-ID des Systems {DefaultQueueId} überein. Es werden keine Daten gesendet.");
                    return false;
                }

                // With one id the text reads "1 angeforderten", with three it reads "3
                // angeforderte"; zero ids switch to the "alle" wording.
                if (mandanten.Count > 0)
                {
                    Static.Protokolliere($"Das Senden für {mandanten.Count} angeforderte{(mandanten.Count == 1 ? "n" : "")} {anforderungsTyp} wird durchgeführt.");
                }
                else
                {
                    Static.Protokolliere($"Das Senden für alle {anforderungsTyp} wird durchgeführt.");
                }

                // The portal log goes to the shared log file only when logging is switched on;
                // otherwise an empty name is passed.
                var addOnlineLogFile = Static._writeLog ? Static.LogFile : "";

                var addOnline = new DorrinexOnline();
                addOnline.SendClientFullSyncCommand(mandanten, addOnlineLogFile, out var errorText);
                if (!string.IsNullOrEmpty(errorText))
                {
                    Static.Protokolliere(errorText);
                }

                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// The parser fills tenantId through the ref parameter. On an exception the method returns
        /// null and tenantId stays empty, which the caller treats as unreadable.
        /// </summary>
        private List<Guid> GetMandantenFromClientFullSyncRequestContentFile(string contentFile, IBOLibrary boLibrary, out string tenantId)
        {
            tenantId = string.Empty;
            try
            {
                return new RequestParser().ParseClientFullSyncRequest(contentFile, ref tenantId);
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return null;
        }

        /// <summary>
        /// Mirrors the client sync handler for employees: null ids or a tenant mismatch return
        /// false, an empty list sends all employees, and an error text from the send is only
        /// logged.
        /// </summary>
        private bool DoMessageEmployeeSyncRequest(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            try
            {
                var anforderungsTyp = _isSBSRewe ? "Benutzer" : "Mitarbeiter";

                var mitarbeiter = GetMitarbeiterFromEmployeeSyncRequestContentFile(nachricht.Datei, boLibrary, out var tenantId);

                if (mitarbeiter == null)
                {
                    Static.Protokolliere(TraceEventType.Information, $"Die {anforderungsTyp} konnten aus der Nachricht nicht ermittelt werden.");
                    return false;
                }
                if (tenantId.ToLower() != DefaultQueueId.ToLower())
                {
                    Static.Protokolliere(TraceEventType.Information, $"Die Tenant-ID {tenantId} aus der Nachricht stimmt nicht mit der Tenant-ID des Systems {DefaultQueueId} überein. Es werden keine Daten gesendet.");
                    return false;
                }

                if (mitarbeiter.Count > 0)
                {
                    Static.Protokolliere($"Das Senden für {mitarbeiter.Count} angeforderte{(mitarbeiter.Count == 1 ? "n" : "")} {anforderungsTyp} wird durchgeführt.");
                }
                else
                {
                    Static.Protokolliere($"Das Senden für alle {anforderungsTyp} wird durchgeführt.");
                }

                // Each run gets its own log file, because the local time in yyyyMMdd-HHmmss form
                // is part of the name.
                var addOnlineLogFile = Path.Combine(Static.LogPath, $"EmployeeSyncRequest{DateTime.Now:yyyyMMdd-HHmmss}.log");

                var addOnline = new DorrinexOnline();
                addOnline.SendEmployeeSyncCommand(mitarbeiter, addOnlineLogFile, out var errorText);
                if (!string.IsNullOrEmpty(errorText))
                {
                    Static.Protokolliere(errorText);
                }

                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// Same contract as the client variant: on failure it returns null and tenantId stays
        /// empty.
        /// </summary>
        private List<Guid> GetMitarbeiterFromEmployeeSyncRequestContentFile(string contentFile, IBOLibrary boLibrary, out string tenantId)
        {
            tenantId = string.Empty;
            try
            {
                return new RequestParser().ParseEmployeeSyncRequest(contentFile, ref tenantId);
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return null;
        }

        /// <summary>
        /// Runs a FullSyncAction for the tenant and returns true only when the reported error count
        /// is exactly the string "0". An empty or non-zero count is thrown as an exception so that
        /// the catch logs it and sends a full-sync-failed response; the method then returns false.
        /// </summary>
        private bool DoMessageCpmFullsyncRequest(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            bool postWorked = false;

            try
            {
                var operationIdAndTags = WAC.Applications.Global.Portal.DorrinexOnline.GetOperationIdAndTags(0, 0, Static.DataPath);
                // Results in the form "TenantId=<queue id>;<operation id and
                // tags>,Source:10itLmgPlugin", with the operation part supplied by DorrinexOnline
                // for the data path.
                string messageContent = $"TenantId={DefaultQueueId};{operationIdAndTags},Source:10itLmgPlugin";

                var schedulerAction = new FullSyncAction();
                string message = string.Empty;
                string errorCount = string.Empty, warningCount = string.Empty, logfile = string.Empty;

                // The logger is a process-wide static that the action writes to, so it is set
                // before Execute; SendFullSyncFailedResponseToSdn later replaces it with a
                // different logger.
                Common.Business.Global.CPM2.Messages.Static.Logger = new RconnectProcessorLogger();

                schedulerAction.Execute(boLibrary, messageContent, ref errorCount, ref warningCount, ref message, ref logfile);

                postWorked = errorCount == "0";

                if (!postWorked)
                {
                    var errorMessage = $"schedulerAction.Execute: Fehleranzahl: {errorCount} - Warnungen-Anzahl: {warningCount} - Fehlernachricht:  {message} - Logdatei: {logfile}";
                    Static.Protokolliere(errorMessage);
                    // Throwing here sends control into the catch below, which is what triggers the
                    // failure response.
                    throw new System.ApplicationException(errorMessage);
                }

                Static.Protokolliere($"schedulerAction.Execute: Logdatei {logfile}");
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
                SendFullSyncFailedResponseToSdn(boLibrary);
            }

            return postWorked;
        }

        /// <summary>
        /// Sends a FullSyncFailedResponse. Its FileNames field holds the trace file path followed
        /// by the log files mentioned in that trace, joined by the action's separator. A missing
        /// trace or missing log entries are logged and the response is sent with less, and any
        /// error is logged without being rethrown.
        /// </summary>
        private void SendFullSyncFailedResponseToSdn(IBOLibrary boLibrary)
        {
            try
            {
                var sdnSyncEvaluationAction = new FullSyncFailedResponseAction();

                // Das Senden der Nachricht muss mit einer Trace-Datei durchgeführt werden, die zur ausgeführten Synchronisation gehört.
                var traceFileFullsync = Path.Combine(Static.DataPath, @"protokolle", GetDorrinextracefullsyncXmlFileName());

                // Stays null when the trace file does not exist and then interpolates as an empty
                // FileNames value.
                string fileNames = null;

                string warningCount = string.Empty, errorCount = string.Empty, logfile = string.Empty, message2 = string.Empty;
                if (File.Exists(traceFileFullsync))
                {
                    fileNames = traceFileFullsync;

                    string logFilesForFullSyncFailedResponse = null;
                    // The trace is read from a copy; the result is null when all five copy
                    // attempts fail.
                    string traceFileFullsyncTmp = CreateFullsyncTmpFile(traceFileFullsync);

                    if (!string.IsNullOrEmpty(traceFileFullsyncTmp))
                    {
                        logFilesForFullSyncFailedResponse = GetSdnLogFilesForFullSyncFailedResponse(traceFileFullsyncTmp, sdnSyncEvaluationAction);
                    }

                    // Called even when no copy was made; with a null path the FileInfo constructor
                    // throws, the method's own catch logs it, and nothing is deleted.
                    DeleteFullsyncTmpFiles(traceFileFullsyncTmp);

                    if (!string.IsNullOrEmpty(logFilesForFullSyncFailedResponse))
                    {
                        // For example, a trace path T and the log files "a.log" and "b.log" give
                        // T, separator, "a.log", separator, "b.log".
                        fileNames += $"{sdnSyncEvaluationAction.FileNamesPathSeparator}{logFilesForFullSyncFailedResponse}";
                    }
                    else
                    {
                        message2 += $@"Das Senden der Nachricht wird ohne .log-Dateien durchgeführt, da sie in der Trace-Datei nicht gefunden werden konnten. Name der Trace-Datei '{traceFileFullsync}'.";
                    }
                }
                else
                {
                    message2 += $@"SendFullSyncFailedResponseToSdn: Das Senden der Nachricht wird ohne Trace-Datei durchgeführt, da sie nicht gefunden werden konnte. Dadurch können auch keine .log-Dateien ermittelt werden. Name der gesuchten Trace-Datei: '{traceFileFullsync}'.";
                }

                if (!string.IsNullOrEmpty(message2))
                {
                    Static.Protokolliere(message2);
                }

                // {0} interpolates the constant zero, so the text always contains "KanzleiId=0;".
                string messageContent = $@"TenantId={DefaultQueueId};KanzleiId={0};FileNames={fileNames};";
                string message1 = string.Empty;
                errorCount = string.Empty;
                warningCount = string.Empty;
                logfile = string.Empty;

                // A fresh GUID is generated for every response, so two failure responses never
                // share an operation id.
                string operationId = Guid.NewGuid().ToString();
                messageContent += $"OperationId={operationId};";


                Common.Business.Global.CPM2.Messages.Static.Logger = new WAC.Applications.Global.Portal.Logger();
                sdnSyncEvaluationAction.Execute(boLibrary, messageContent, ref errorCount, ref warningCount, ref message1, ref logfile);

                // Success is judged only by LastExceptionMessage. The error and warning counts
                // returned by Execute are not checked, and a non-empty message is rethrown so that
                // the catch logs the response as not sent.
                if (!string.IsNullOrEmpty(sdnSyncEvaluationAction.LastExceptionMessage))
                {
                    throw new ApplicationException(sdnSyncEvaluationAction.LastExceptionMessage);
                }

                Static.Protokolliere($"FullSyncFailedResponse-Nachricht versendet");
            }
            catch (Exception err)
            {
                Static.Protokolliere($"FullSyncFailedResponse-Nachricht nicht versendet, da ein Fehler aufgetreten ist.");
                Static.Protokolliere(TraceEventType.Error, err);
            }
        }

        /// <summary>
        /// Returns the configured trace file name unchanged.
        /// </summary>
        private string GetDorrinextracefullsyncXmlFileName()
        {
            return this._traceFileName;
        }

        /// <summary>
        /// "trace.xml" becomes "traceTmp". Replace removes every ".xml" in the name, not only the
        /// extension.
        /// </summary>
        private string GetDorrinextracefullsyncXmlTmpFileNameWithoutExtension()
        {
            return this._traceFileName.Replace(".xml", "") + "Tmp";
        }

        /// <summary>
        /// Tries up to five copies with the suffixes 0 to 4, overwriting any existing file: if
        /// copying to "traceTmp0.xml" throws, "traceTmp1.xml" is tried next. It returns the first
        /// path that was copied, or null when all five attempts fail.
        /// </summary>
        private string CreateFullsyncTmpFile(string traceFileFullsync)
        {
            var fileName = GetDorrinextracefullsyncXmlTmpFileNameWithoutExtension();
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    var traceFileFullsyncTmp = Path.Combine(Static.DataPath, @"protokolle", $"{fileName}{i}.xml");
                    File.Copy(traceFileFullsync, traceFileFullsyncTmp, true);

                    return traceFileFullsyncTmp;
                }
                catch (Exception err)
                {
                    Static.Protokolliere($"{nameof(CreateFullsyncTmpFile)}. Fehler im Durchgang {i}");
                    Static.Protokolliere(TraceEventType.Error, err);
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes every file in the copy's directory whose name starts with the temp prefix, so
        /// all numbered copies are removed, not only the one passed in. A failure on one file is
        /// logged and the loop continues with the next.
        /// </summary>
        private void DeleteFullsyncTmpFiles(string traceFileFullsyncTmp)
        {
            try
            {
                var fileInfo = new FileInfo(traceFileFullsyncTmp);
                var pathFileFullsyncTmp = fileInfo.DirectoryName;
                if (pathFileFullsyncTmp == null)
                {
                    return;
                }
                var filesFullsyncTmp = Directory.GetFiles(pathFileFullsyncTmp, GetDorrinextracefullsyncXmlTmpFileNameWithoutExtension() + "*");

                foreach (var file in filesFullsyncTmp)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception err)
                    {
                        Static.Protokolliere(TraceEventType.Error, err);
                    }
                }
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }
        }

        /// <summary>
        /// Scans the trace for ApplicationData text that mentions an SDNFile log. It extracts each
        /// log path once and joins the paths with the action's separator. On a read or XML error it
        /// logs the error and returns whatever it had collected until then, which may be empty.
        /// </summary>
        private string GetSdnLogFilesForFullSyncFailedResponse(string traceFileFullsync, FullSyncFailedResponseAction fullSyncFailedResponseAction)
        {
            Static.Protokolliere($"GetSdnLogFilesForFullSyncFailedResponse: Start");
            string logFilesForFullSyncFailedResponse = string.Empty;
            try
            {
                var traceContent = File.ReadAllText(traceFileFullsync);

                //
                // Die Struktur der trace-Datei ist für die gültige Anzeige im Windows Event Viewer bestimmt.
                // Der root-Knoten wird für den Zugriff mittels XmlReaders eingefügt.
                //
                traceContent = $"<root>{traceContent}</root>";

                // The reader walks the wrapped text node by node, so no full document tree is
                // built.
                XmlReader reader = XmlReader.Create(new StringReader(traceContent));
                // Set by an ApplicationData start element and cleared by any end element, so only
                // text that appears before the next closing tag is examined.
                bool isApplicationData = false;

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "ApplicationData")
                            {
                                isApplicationData = true;
                            }
                            break;
                        case XmlNodeType.Text:
                            if (isApplicationData)
                            {
                                var value = reader.Value;

                                // Both substrings are matched case-sensitively; text without
                                // "SDNFile" or without ".log" is ignored.
                                if (value.IndexOf("SDNFile") > -1 && value.IndexOf(".log") > -1)
                                {
                                    //
                                    // Z.B.: Logdatei: etc\StartFullsync2\protokolle\log\sdnsync_1702190000315_001.log
                                    //
                                    var logFilePath = string.Empty;

                                    // "logfile" is checked first and 7 characters are skipped
                                    // after it; otherwise 9 characters are skipped after
                                    // "logdatei:". With the example above, the trimmed remainder
                                    // starts at "etc\".
                                    if (value.ToLower().IndexOf("logfile") > -1)
                                    {
                                        logFilePath = value.Substring(value.ToLower().IndexOf("logfile") + 7).Trim();
                                    }
                                    else if (value.ToLower().IndexOf("logdatei:") > -1)
                                    {
                                        logFilePath = value.Substring(value.ToLower().IndexOf("logdatei:") + 9).Trim();
                                    }
                                    if (!string.IsNullOrEmpty(logFilePath))
                                    {
                                        // Cuts the path after the first ".log", so "x.log (ok)"
                                        // becomes "x.log".
                                        logFilePath = logFilePath.Substring(0, logFilePath.ToLower().IndexOf(".log") + 4);
                                        // Duplicates are filtered with a substring search on the
                                        // joined list, so a path that is contained in one already
                                        // collected is skipped as well.
                                        if (string.IsNullOrEmpty(logFilesForFullSyncFailedResponse))
                                        {
                                            logFilesForFullSyncFailedResponse = logFilePath;
                                        }
                                        else if (logFilesForFullSyncFailedResponse.IndexOf(logFilePath) == -1)
                                        {
                                            logFilesForFullSyncFailedResponse = logFilesForFullSyncFailedResponse + $"{fullSyncFailedResponseAction.FileNamesPathSeparator}" + logFilePath;
                                        }
                                    }
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            isApplicationData = false;
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                Static.Protokolliere($"GetSdnLogFilesForFullSyncFailedResponse: Fehler beim Ermitteln der Log-Dateien.");
                Static.Protokolliere(TraceEventType.Error, err);
            }

            Static.Protokolliere($"GetSdnLogFilesForFullSyncFailedResponse: Ende. Ermittelte Log-Dateien='{logFilesForFullSyncFailedResponse}'");
            return logFilesForFullSyncFailedResponse;
        }

        /// <summary>
        /// Sends anti-money-laundering data for the requested clients, or for all clients when the
        /// list is empty. If the parser returned null, reading Count throws and the catch returns
        /// false. An error text from the send is only logged, and the result stays true.
        /// </summary>
        private bool DoMessageAntMonLaundForClient(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            try
            {
                var mandanten = GetMandantenFromAntMonLaundContentFile(nachricht.Datei, boLibrary);
                Static.Protokolliere(TraceEventType.Information, $"Ermittelte Anzahl von Mandanten = {mandanten.Count} vom Aufruf {nameof(GetMandantenFromAntMonLaundContentFile)}");

                // Unlike the employee sync, this log file name has no timestamp, so every run uses
                // the same file.
                var addOnlineLogFile = Path.Combine(Static.LogPath, "AntMonLaundForClient.log");
                var addOnline = new DorrinexOnline();
                string errorText;

                // The bool overload with false is used for the all-clients case; the list overload
                // is used only when explicit ids were found.
                if (mandanten.Count > 0)
                {
                    Static.Protokolliere("Das Senden für explizit angeforderte Mandanten wird durchgeführt.");
                    addOnline.SendAntiMoneyLaunderingDataSyncCommand(mandanten, addOnlineLogFile, out errorText);
                }
                else
                {
                    Static.Protokolliere("Das Senden für alle Mandanten wird durchgeführt.");
                    addOnline.SendAntiMoneyLaunderingDataSyncCommand(false, addOnlineLogFile, out errorText);
                }

                if (!string.IsNullOrEmpty(errorText))
                {
                    Static.Protokolliere(errorText);
                }

                return true;
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return false;
        }

        /// <summary>
        /// The tenant id from the parser is discarded, so this request type is not checked against
        /// DefaultQueueId.
        /// </summary>
        private List<Guid> GetMandantenFromAntMonLaundContentFile(string contentFile, IBOLibrary boLibrary)
        {
            try
            {
                var parser = new RequestParser();
                return parser.ParseAntiMoneyLaunderingRequest(contentFile, out var tenantId);
            }
            catch (Exception err)
            {
                Static.Protokolliere(TraceEventType.Error, err);
            }

            return null;
        }

        /// <summary>
        /// Runs the onboarding data export for the message's client and, on success, activates that
        /// client's central receipt register and records the message as processed. A message
        /// already marked as processed returns true without exporting anything.
        /// </summary>
        private bool DoMessageAccountingConnectedToPremiumPartner(IPortalNachricht nachricht, IBOLibrary boLibrary)
        {
            if (nachricht.IsVerarbeitet)
            {
                Static.Protokolliere(TraceEventType.Information, $"Die Nachricht {nachricht.Beschreibung} ist bereits verarbeitet.");
                return true;
            }

            int mandantId = nachricht.MandantNr;
            bool isKanzlei = nachricht.IsKanzlei;

            // With client 12 and a non-office client the list reads masterdata, target=akte,
            // debug=false, mandant=12, Kanzleimandant=False.
            var args = new List<string> {
            "masterdata",
            "target=akte",
            "debug=false",
            "mandant=" + mandantId,
            "Kanzleimandant=" + isKanzlei
        };


            // Optional flags are appended only when a marker file exists, so by default neither is
            // added.
            AddTestArg("skipUpload", ref args);
            AddTestArg("keepTempFiles", ref args);


            var dataCategory = nachricht.GetOnboardingDataCategory();
            // Produces "Onboarding=<category>?<yyyy-MM-dd>;ExportBeschreibung=" followed by the
            // argument list joined with "|".
            var schedulerActionParam = $"Onboarding={dataCategory}?{DateTime.Now.ToString("yyyy-MM-dd")};";
            schedulerActionParam += $"ExportBeschreibung={String.Join("|", args)}";

            var reweschedulerAction = new Common.App.ReWe.SDNDatenExport.SchedulerAction();

            Static.Protokolliere($"scheduleraction: {schedulerActionParam}");

            string warningCount = "";
            string errorCount = "";
            string logfile = "";
            string errorMsg = "";
            bool sent = false;
            try
            {
                reweschedulerAction.SendDataOverPortal = true;
                reweschedulerAction.Execute(boLibrary, schedulerActionParam, ref errorCount, ref warningCount, ref errorMsg, ref logfile);
                // Success comes from ReweParameter.ErrorCount; the errorCount string filled by
                // Execute is only logged.
                sent = reweschedulerAction.ReweParameter.ErrorCount == 0;
            }
            catch (Exception err)
            {
                sent = false;
                Static.Protokolliere(TraceEventType.Error, err);
            }
            TraceEventType type = sent ? TraceEventType.Information : TraceEventType.Error;
            Static.Protokolliere(type, $"schedulerAction.Execute: sent={sent} {errorCount} Fehler, {warningCount} Warnungen, Logfile {logfile}");

            if (!String.IsNullOrEmpty(errorMsg))
            {
                Static.Protokolliere(type, 9000000, errorMsg);
            }

            // This block has no catch of its own. An exception here propagates to the catch in
            // DoMessage, which leaves the zip marked as failed even though the export was already
            // sent.
            if (sent)
            {
                IMandant mandant = boLibrary.GetMandant(nachricht.MandantNr, nachricht.IsKanzlei);
                var portalAppSetup = PortalAppSetupZentralesBelegregister.LoadOrCreate(mandant.MandantId.ToString());
                portalAppSetup.IsActivated = true;
                portalAppSetup.Save(mandant.MandantId.ToString());

                // mark the Message as Processed
                var sqlOperations = new SqlOperations(Static.DataPath);
                var nachrichtDaten = nachricht as IPortalNachrichtDaten;
                // Uses the library message's own Id to mark it processed, so a later copy of the
                // same message returns early at the IsVerarbeitet check.
                sqlOperations.UpdateAccountingConnectedMessageStatus(nachrichtDaten.Id);
                sqlOperations.PersistUploadAccountingConnectedMasterDataParams(mandant.MandantId,
                    reweschedulerAction.ReweParameter.ZbrOnBoardingStamm,
                    reweschedulerAction.ReweParameter.ZbrOnBoardingKonten,
                    reweschedulerAction.ReweParameter.ZbrOnBoardingWj);
            }

            return sent;
        }

        /// <summary>
        /// Adds the flag when a file named "&lt;argName&gt;.txt" exists either at the root of drive
        /// C or in the user's temporary folder; otherwise the list is left unchanged.
        /// </summary>
        private void AddTestArg(string argName, ref List<string> args)
        {
            bool found = false;
            if (File.Exists(@"c:\" + argName + ".txt"))
            {
                found = true;
            }

            string fullPath = Path.Combine(Path.GetTempPath(), argName + ".txt");
            found = found || File.Exists(fullPath);

            if (!found)
            {
                return;
            }

            args.Add(argName);
        }

        /// <summary>
        /// Stores the library's default queue id as text and reports whether it equals the
        /// configured organization id exactly. A failure while reading it is rethrown as an
        /// ApplicationException and aborts DoAll.
        /// </summary>
        private bool GetCorrectDefaultQueueId(IBOLibrary boLibrary)
        {
            try
            {
                DefaultQueueId = boLibrary.GetPortalInformation().GetDefaultQueueId().ToString();
            }
            catch (Exception err)
            {
                throw new ApplicationException($"Die DefaultQueueId konnte nicht ermittelt werden: {err.Message}", err.InnerException);
            }


            return DefaultQueueId == _organizationId;
        }

        /// <summary>
        /// Holds nothing to release; DoAll disposes the library and the COM object itself.
        /// </summary>
        public void Dispose()
        {
        }
    }


}
