/*
 * Imports one document described by an XML control file into a file structure (Akte) and moves it
 * to the document store. Process reads the XML and checks that the named document lies inside the
 * import folder. It then resolves the structure ids and the optional employee. AddToAkte writes
 * the database entries, after which Process archives, moves and optionally encrypts both files.
 * ReadFiles, the BackgroundWorker handlers and _fileList form a queue that runs one file at a
 * time. _xmlRootFilePath is shared state set by Process(string) before the parameterless Process
 * runs, so runs must not overlap.
 */
using Akte.ServerProcesses.Separate.Helper;
using static Akte.ServerProcesses.Separate.Helper.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WAC.Applications.Global.Portal;
using WAC.Common.KOrg.TransferableObjectSystem;
using WAC.Data;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    /// <summary>
    /// BusinessObjekt Digitalbar
    /// </summary>
    internal class BoDigitalbar : BoBase
    {
        /// <summary>
        /// Register name used when no subject register can take the document; AddToAkte creates a
        /// register with this name if its search finds none.
        /// </summary>
        internal const string REGISTER_NAME_WITHOUT_SUBJECT = "Dateiimport Aktenmanager";

        /// <summary>
        /// Full path of the XML control file being processed; its folder is also the only folder
        /// the document may come from.
        /// </summary>
        private string _xmlRootFilePath;
        /// <summary>
        /// Paths waiting while BgWorker is busy; ReadFiles fills it and Worker_RunWorkerCompleted
        /// takes entries from the end, one per completed run.
        /// </summary>
        private List<string> _fileList = new List<string>();
        /// <summary>
        /// Created by CreateBgWorker, which must run before ReadFiles or Dispose touch it.
        /// </summary>
        internal BackgroundWorker BgWorker;

        /// <summary>
        /// Instanziert ein neues BoDigitalbar-Objekt, setzt den eingestellten Mitarbeitenden und stellt den Datenbankzugriff her
        /// </summary>
        /// <param name="args"></param>
        public BoDigitalbar(string[] args) : base(args, Static.Log)
        {
        }

        /// <summary>
        /// Führt den Import eines bestimmten Archiveintrages aus
        /// </summary>
        public void Process(string xmlFilePath)
        {
            // The field must be set first, because the parameterless overload reads the path only
            // from it.
            _xmlRootFilePath = xmlFilePath;
            Process();
        }

        /// <summary>
        /// Führt den automatischen Import aller neuen Archiveinträge aus
        /// </summary>
        public override void Process()
        {
            // Split once so the document path, the XML archive path and the log messages can all
            // be built from the folder and the XML name.
            var directoryPath = Path.GetDirectoryName(_xmlRootFilePath);
            var xmlFileName = Path.GetFileName(_xmlRootFilePath);

            try
            {
                base.Process();

                Static.Log.Info("Xml-Datei '" + Path.Combine(directoryPath, xmlFileName) + "' einlesen...");

                // Malformed XML throws here and ends in the catch below; nothing has been moved at
                // that point, so both files stay in the import folder.
                var xDoc = ReadXml(File.ReadAllText(_xmlRootFilePath));

                if (xDoc.Root != null)
                {
                    // A missing or non-numeric Aktentyp leaves aktenTyp at 0; Aktennummer,
                    // Aktenjahr and DokumentvorlageId below fall back to 0 the same way.
                    int.TryParse(xDoc.Root.Element("Aktentyp")?.Value, out var aktenTyp);
                    var docFileName = xDoc.Root.Element("Dokumentname")?.Value;
                    
                    Static.Log.Info("Beleg-Datei '" + docFileName + "' ablegen...");

                    if (docFileName != null)
                    {
                        // Rejects rooted names and names leaving the import folder, such as
                        // '..\x.pdf'. The name is kept relative to the folder for every later
                        // Path.Combine.
                        if (!TryGetPathInDirectory(directoryPath, docFileName, out var relativeDocFileName))
                        {
                            throw new InvalidDataException(
                                $"Der Dokumentname '{docFileName}' verweist nicht auf eine Datei im Importordner '{directoryPath}'.");
                        }
                        docFileName = relativeDocFileName;
                    }

                    // Checked before any database work, so a missing document aborts without
                    // creating entries. With no Dokumentname element docFileName is still null
                    // here, and Path.Combine throws, which also ends in the catch.
                    if (!File.Exists(Path.Combine(directoryPath, docFileName)))
                    {
                        throw new FileNotFoundException(
                            $"Die Datei '{Path.Combine(directoryPath, docFileName)}' konnte nicht gefunden werden.",
                            Path.Combine(directoryPath, docFileName));
                    }

                    int.TryParse(xDoc.Root.Element("Aktennummer")?.Value, out var akteNr);
                    int.TryParse(xDoc.Root.Element("Aktenjahr")?.Value, out var akteJahr);
                    var strSachgebietId = xDoc.Root.Element("Sachgebiet")?.Value;

                    int[] strukturRegIds = null;
                    // A numeric Sachgebiet in the XML wins; otherwise the default SachgebietId
                    // from the command line is used.
                    if (int.TryParse(strSachgebietId, out var sachgebietId))
                    {
                        strukturRegIds = SqlOperations.GetAndCheckSachgebiet(sachgebietId);
                    }
                    else
                    {
                        strukturRegIds = SqlOperations.GetAndCheckSachgebiet(SqlOperations.SachgebietId);
                    }

                    int.TryParse(xDoc.Root.Element("DokumentvorlageId")?.Value, out var dokvorId);
                    var postbuchVorlaeufig = false;
                    // Only the value -1 marks the Postbuch entry as provisional; 0, 1 or a missing
                    // element all give false.
                    if (int.TryParse(xDoc.Root.Element("PostbuchVorlaeufig")?.Value, out var tmp) && tmp == -1)
                        postbuchVorlaeufig = true;
                    var postbuchEinAus = xDoc.Root.Element("PostbuchEinAus")?.Value?.ToUpper();

                    // Any value other than E or A, including a missing element, becomes E; ToUpper
                    // makes lower-case e or a count as well.
                    if (postbuchEinAus != "E" && postbuchEinAus != "A")
                        postbuchEinAus = "E";

                    int? miId = null;
                    FileDataItem item;
                    // For an employee file (Mitarbeiterakte) the XML must name the employee;
                    // otherwise the import stops with a warning and the files stay in the import
                    // folder.
                    if (aktenTyp == (int)AktenTyp.Mitarbeiterakte)
                    {
                        string msg = "";
                        var miKurzname = xDoc.Root.Element("MitarbeiterKurzname")?.Value;
                        if (string.IsNullOrEmpty(miKurzname)) 
                        {
                            msg = $"Datei kann nicht importiert werden, da für den gewählten Aktentyp 8 (Mitarbeiterakte) der Mitarbeiter-Kurzname nicht angegeben ist.";
                            Static.Log.Warn(msg);
                            Static.Logging.LogEntry(LogLevel.Warn, msg);
                            // Returning here also skips ClearArchiv and the completion log.
                            return;
                        }

                        miId = SqlOperations.GetMitarbeiterId(miKurzname);
                        if (!miId.HasValue)
                        {
                            msg = $"Datei kann nicht importiert werden, da für den gewählten Aktentyp 8 (Mitarbeiterakte) die Mitarbeiter-Id für den Mitarbeiter-Kurznamen '{miKurzname}' nicht ermittelt werden kann.";
                            Static.Log.Warn(msg);
                            Static.Logging.LogEntry(LogLevel.Warn, msg);
                            return;
                        }
                        
                        var rightManager = new Benutzerrechte();
                        // Without right 30, miId is reset to null, so AddToAkte looks up the
                        // structure without an employee id; the message calls this the central
                        // employee file.
                        if (!rightManager.HasRight(miId.Value, 30))
                        {
                            msg = $"Das Recht 'Mitarbeiterakte individuell pflegen' ist für den Mitarbeiter '{miKurzname}' (MitId: {miId}) nicht gesetzt, Datei wird in zentraler Mitarbeiterakte hinzugefügt.";
                            Static.Log.Info(msg);
                            Static.Logging.LogEntry(LogLevel.Warn, msg);
                            miId = null;
                        }
                    }

                    // AddToAkte returns true only if both the DokumentInfo and the Aktenstruktur
                    // insert succeeded; otherwise no file is moved and both stay in the import
                    // folder.
                    if (AddToAkte(aktenTyp,
                        akteNr,
                        akteJahr,
                        strukturRegIds,
                        docFileName,
                        miId,
                        dokvorId,
                        postbuchVorlaeufig,
                        postbuchEinAus,
                        out item))
                    {
                        // Archive copies are made first because the moves below delete the
                        // sources; ArchivFile does nothing when no ArchivPath is set.
                        FileOperations.ArchivFile(Path.Combine(directoryPath, docFileName));
                        FileOperations.ArchivFile(Path.Combine(directoryPath, xmlFileName));
                        // The XML goes into the same target folder as the document, since
                        // MoveFileToDokuPath resolves both target paths under the Doku path.
                        FileOperations.MoveFileToDokuPath(Path.Combine(directoryPath, xmlFileName), Path.Combine(Path.GetDirectoryName(item.FilePathName), xmlFileName));
                        // Encryption only follows a successful move, and the database flag is only
                        // set when EncryptPdf reports that it encrypted.
                        if (FileOperations.MoveFileToDokuPath(Path.Combine(directoryPath, docFileName), item.FilePathName))
                        {
                            if (FileOperations.EncryptPdf(item.FilePathName, item.PsId))
                                SqlOperations.UpdateDokumentInfoEncryption(item.DocumentId);
                        }
                    }

                    // Runs after every XML that gets this far, whether the document was added or
                    // not, and prunes the archive by age.
                    FileOperations.ClearArchiv();

                    Static.Log.Info($"Import der Datei '{directoryPath}\\{xmlFileName}' abgeschlossen.");
                }
            }
            catch (Exception e)
            {
                // Errors go to both logs and are not rethrown, so one bad file does not stop the
                // worker from starting the next queued one.
                Static.Log.Error(e);
                Static.Logging.LogEntry(LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Must be called before ReadFiles; the handlers process one file and then start the next
        /// queued one.
        /// </summary>
        internal void CreateBgWorker()
        {
            BgWorker = new BackgroundWorker();
            BgWorker.DoWork += Worker_DoWork;
            BgWorker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        internal void ReadFiles(string watchPath, string filter = "")
        {
            var fileArr = Directory.GetFiles(watchPath, filter, SearchOption.TopDirectoryOnly);
            Static.Log.Info($"Anzahl gefundener Xml-Dateien: {fileArr.Length}");

            foreach (var filePath in fileArr)
            {
                // The first file starts the worker, and IsBusy stays true from RunWorkerAsync on,
                // so the remaining files of this scan go to _fileList.
                if (!BgWorker.IsBusy)
                    BgWorker.RunWorkerAsync(filePath);
                else
                {
                    Static.Log.Info($"Datei '{filePath}' wird in Warteschlange gesetzt...");
                    _fileList.Add(filePath);
                }
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the XML path given to RunWorkerAsync.
            Process(e.Argument.ToString());
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Takes the last queued path, so queued files run in reverse scan order; for example,
            // a scan of a, b, c starts a, then runs c, then b.
            if (_fileList.Count > 0)
            {
                var filePath = _fileList[_fileList.Count - 1];
                _fileList.RemoveAt(_fileList.Count - 1);
                BgWorker.RunWorkerAsync(filePath);
            }

            Static.Log.Debug($"BackgroundWorkerIsBusy: {BgWorker.IsBusy}");
        }

        /// <summary>
        /// Stellt sicher, dass Datenbankverbindung geschlossen wird
        /// </summary>
        public override void Dispose()
        {
            Static.Log.Info("Dispose_Digitalbar");

            // Clearing the queue stops further runs from being started; only the current file may
            // still finish.
            _fileList.Clear();
            var i = 0;
            var repeats = 5;
            // Waits at most about six seconds: i runs from 0 to 5 with one sleep each, and the
            // check i > 5 breaks at 6. The base class is then disposed in any case.
            while (BgWorker.IsBusy)
            {
                if (i > repeats)
                    break;
                System.Threading.Thread.Sleep(1000);
                i++;
            }
            base.Dispose();
        }

        private static bool TryGetPathInDirectory(string directoryPath, string fileName, out string relativePath)
        {
            relativePath = null;
            // Rooted names are refused because Path.Combine would drop the base folder for them.
            if (string.IsNullOrEmpty(fileName) || Path.IsPathRooted(fileName))
                return false;

            // An empty folder means the current directory. Exactly one trailing separator is
            // added, so C:\in2\a.pdf does not pass a prefix check for C:\in\.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves '..' segments. For example, base C:\in\ with 'sub\a.pdf' gives
            // C:\in\sub\a.pdf and relativePath 'sub\a.pdf', while '..\a.pdf' gives C:\a.pdf and
            // fails.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The comparison ignores case, as Windows paths do.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return false;

            relativePath = fullPath.Substring(basePath.Length);
            // An empty remainder means the name resolved to the folder itself, and it is refused.
            return relativePath.Length > 0;
        }

        private static XDocument ReadXml(string xmlData)
        {
            XDocument xDoc;
            using (StringReader sreader = new StringReader(xmlData))
            {
                xDoc = XDocument.Load(sreader);
            }
            return xDoc;
        }

        /// <summary>
        /// Finds or creates the structure node (Aktenstruktur) for the document and inserts
        /// DokumentInfo and the structure entry, plus an optional Postbuch entry. The stored file
        /// path and ids come back in fileItem.
        /// </summary>
        private static bool AddToAkte(int aktenTyp, int aktenNr, int aktenJahr, int[] regIds, string extFileName, int? idMitarbeiter, int dokumentvorlageId, bool postbuchVorlaeufig, string postbuchEinAus, out FileDataItem fileItem)
        {
            int aktenstrId = 0;
            int psId = 0;
            int akteId = 0;

            Static.Log.Info("Zeitraum-Id ermitteln...");
            var ztId = SqlOperations.GetZeitraumId(aktenTyp, aktenNr, aktenJahr);
            Static.Log.Debug($"Zeitraum-Id: {ztId}");
            // Registers are tried in order and the first with a positive structure id wins; psId
            // and akteId come from that same call.
            if (regIds != null)
            {
                Static.Log.Info("Aktenstruktur-Id ermitteln für Register " + string.Join(", ", regIds) + "...");
                foreach (var regId in regIds)
                {
                    SqlOperations.GetAktenstrukturId(aktenTyp, aktenNr, ztId, regId, idMitarbeiter, out aktenstrId, out psId, out akteId);
                    if (aktenstrId > 0)
                        break;
                }
                Static.Log.Debug($"Aktenstruktur-Id: {aktenstrId}");
            }

            // Fallback: the base structure of the permanent or yearly file (regId null) becomes
            // the parent for a new node.
            if (aktenstrId <= 0)
            {
                Static.Log.Info("Aktenstruktur-Id " + (regIds != null ? "für Register " + string.Join(", ", regIds) : "") + " nicht ermittelbar, Aktenstruktur-Id für Dauer-/bzw. Jahresakte wird ermitteln...");
                SqlOperations.GetAktenstrukturId(aktenTyp, aktenNr, ztId, regId: null, idMitarbeiter: idMitarbeiter, asId: out aktenstrId, psId: out psId, akteId: out akteId);
                Static.Log.Debug($"Aktenstruktur-Id: {aktenstrId}");

                // Only the first register id is considered when creating a new register node under
                // the base structure.
                if (regIds != null && SqlOperations.IsRegisterAddable(regIds[0], aktenTyp, ztId))
                {
                    var regName = SqlOperations.GetRegisterName(regIds[0]);
                    aktenstrId = SqlOperations.InsertIntoAktenstruktur(akteId, 0, regName, ztId, aktenstrId, regIds[0]);
                }
                else
                {
                    //Suche Aktenstr-Id vom 'Dateiimport Aktenmanager'
                    SqlOperations.GetAktenstrukturId(aktenTyp, aktenNr, ztId, regId: null, idMitarbeiter: idMitarbeiter, searchRegWithoutSubject: true,
                        asId: out var importAsId, psId: out var importPsId, akteId: out var importAkteId);

                    // A new register named REGISTER_NAME_WITHOUT_SUBJECT is created when the
                    // search found none or returned the base node itself. Otherwise the found
                    // register is used, together with its own akteId if non-zero.
                    if (importAsId == 0 || importAsId == aktenstrId)
                        aktenstrId = SqlOperations.InsertIntoAktenstruktur(importAkteId == 0 ? akteId : importAkteId,
                            0, REGISTER_NAME_WITHOUT_SUBJECT, ztId, importAsId == 0 ? aktenstrId : importAsId, null);
                    else
                        aktenstrId = importAsId;
                }
            }

            // aktenstrId can still be 0 or less if every lookup and insert failed; then nothing is
            // stored and fileItem is null.
            if (aktenstrId > 0)
            {
                // Relative path psId\Aktenjahr\name; for example, psId 12, a missing Aktenjahr (0)
                // and 'a.pdf' give 12\0\a.pdf. The caller moves the file to the filePath returned
                // by the insert, not to this value.
                var extItemFullPathNameRelative = Path.Combine(psId.ToString(), aktenJahr.ToString(), extFileName);

                Static.Log.Info("Externes Dokument in Tabelle 'DokumentInfo' hinzufügen...");

                var okDokumentInfo = SqlOperations.InsertIntoDokumentInfo(psId, extItemFullPathNameRelative, ztId, out int docId, out string filePath);

                string itemName = Path.GetFileNameWithoutExtension(extItemFullPathNameRelative);
                Static.Log.Info("Externes Dokument in Tabelle 'Aktenstruktur' hinzufügen...");
                // The structure entry links the new document id, is named after the file without
                // its extension and is typed as ExterneAkte.
                var okAktenstruktur = SqlOperations.InsertIntoAktenstruktur(akteId, docId, itemName, ztId, aktenstrId, (int)RegisterType.ExterneAkte) > 0;
                fileItem = new FileDataItem
                {
                    FilePathName = filePath,
                    PsId = psId,
                    DocumentId = docId,
                    AkteId = akteId,
                    AktenstrukturId = aktenstrId,
                    ZtId = ztId
                };
                Static.Log.Debug($"Ergebnis - 'DokumentInfo': {okDokumentInfo}; Ergebnis - 'Aktenstruktur': {okAktenstruktur}");

                #region Postbucheintrag
                // Postbucheintrag comes from the command line: 0 disables Postbuch entries and any
                // other value enables them.
                if (SqlOperations.Postbucheintrag == 0)
                {
                    Static.Log.Info("Option Postbucheintrag erzeugen: Nein");
                }
                else
                {
                    Static.Log.Info("Option Postbucheintrag erzeugen: Ja");

                    if (aktenTyp == (int)AktenTyp.Zentralakte)
                    {
                        Static.Log.Info("Für den AktenTyp=4 Zentralakte kann kein Postbucheintrag angelegt werden.");
                    }
                    else
                    {
                        var ok = SqlOperations.CreatePostbucheintrag(aktenTyp, psId, aktenJahr, extFileName, itemName, dokumentvorlageId, filePath, postbuchVorlaeufig, postbuchEinAus);
                        Static.Log.Info($"Postbucheintrag {(ok ? "angelegt" : "konnte nicht angelegt werden")}");
                    }
                }
                #endregion

                // The Postbuch result is only logged and does not affect the return value.
                return okDokumentInfo && okAktenstruktur;
            }

            fileItem = null;
            Static.Log.Info("Es konnte keine Aktenstruktur-Id ermittelt werden.");
            return false;
        }
    }

    /// <summary>
    /// Business-Objekt FileDataItem
    /// </summary>
    internal class FileDataItem
    {
        public string FilePathName { get; set; }
        public int PsId { get; set; }
        public int DocumentId { get; set; }
        public int AkteId { get; set; }
        public int AktenstrukturId { get; set; }
        public int? ZtId { get; set; }
    }
}
