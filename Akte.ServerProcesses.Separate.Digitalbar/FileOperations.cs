/*
 * Static file helpers for the import: moving a document under the Doku path from the settings,
 * copying it into an optional archive folder, pruning that archive by age, and encrypting PDFs
 * when the file option is on. ArchivPath and ArchivClearDays are static state set from the command
 * line; with no ArchivPath both archive methods return false and touch nothing. The settings
 * object is created on first use and kept for the process lifetime.
 */
using Akte.ServerProcesses.Separate.Helper;
using Basis.Tools;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    class FileOperations
    {
        internal static string ArchivPath { get; set; }
        internal static int ArchivClearDays { get; set; }
        private static TampaSettings _settings;
        /// <summary>
        /// Created on first access and reused for every later call.
        /// </summary>
        private static TampaSettings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = new TampaSettings();
                return _settings;
            }
        }

        /// <summary>
        /// destFilePath is combined with the Doku path, so a relative path lands under it. A copy
        /// with overwrite followed by a delete acts as a move that replaces an existing target.
        /// </summary>
        internal static bool MoveFileToDokuPath(string sourceFilePath, string destFilePath)
        {
            var ret = false;

            Static.Log.Debug($"Datei in Doku-Pfad '{Settings.DokuPath}' verschieben...");

            if (!Directory.Exists(Path.GetDirectoryName(Path.Combine(Settings.DokuPath, destFilePath))))
            {
                Static.Log.Debug($"Doku-Pfad '{Path.GetDirectoryName(Path.Combine(Settings.DokuPath, destFilePath))}' existiert nicht und wird angelegt...");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Settings.DokuPath, destFilePath)));
            }

            Static.Log.Debug($"Datei kopieren (Quelle: '{sourceFilePath}', Ziel: '{(Path.Combine(Settings.DokuPath, destFilePath))}')...");
            File.Copy(sourceFilePath, Path.Combine(Settings.DokuPath, destFilePath), true);
            // The source is deleted only once the target exists; a failed delete is logged but
            // still returns true, leaving the source in place.
            if (File.Exists(Path.Combine(Settings.DokuPath, destFilePath)))
            {
                try
                {
                    Static.Log.Debug($"Quell-Datei '{sourceFilePath}' entfernen...");
                    File.Delete(sourceFilePath);
                }
                catch (Exception e)
                {
                    Static.Log.Error(e);
                }

                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Kopiert ein Dokument in das Archiv
        /// </summary>
        /// <param name="srcFilePath">Quell-Dateiname (ggf. mit Pfad)</param>
        /// <returns></returns>
        internal static bool ArchivFile(string srcFilePath)
        {
            // No archive folder configured means archiving is switched off.
            if (string.IsNullOrEmpty(ArchivPath))
                return false;

            Static.Log.Debug($"Datei '{srcFilePath}' archivieren...");
            // The archive is flat and keeps only the file name, so equal names from different
            // imports collide.
            var dstFile = Path.Combine(ArchivPath, Path.GetFileName(srcFilePath));
            if (!Directory.Exists(Path.GetDirectoryName(dstFile)))
            {
                Static.Log.Debug($"Archiv-Pfad '{Path.GetDirectoryName(dstFile)}' existiert nicht und wird angelegt...");
                Directory.CreateDirectory(Path.GetDirectoryName(dstFile));
            }
            // An existing archive copy is never overwritten; the method returns false and the
            // caller carries on regardless.
            if (File.Exists(dstFile))
            {
                Static.Log.Debug($"Datei '{dstFile}' existiert bereits im Archiv");
                return false;
            }

            Static.Log.Debug($"Datei kopieren (Quelle: '{srcFilePath}', Ziel: '{(Path.Combine(ArchivPath, Path.GetFileName(srcFilePath)))}')...");
            File.Copy(srcFilePath, Path.Combine(ArchivPath, Path.GetFileName(srcFilePath)));
            // The initializer sets the copy's last write time on disk to the archive time.
            var arcFileInfo = new FileInfo(Path.Combine(ArchivPath, Path.GetFileName(srcFilePath)))
            {
                LastWriteTime = DateTime.Now
            };

            return File.Exists(dstFile);
        }

        internal static bool ClearArchiv()
        {
            if (string.IsNullOrEmpty(ArchivPath))
                return false;

            Static.Log.Debug("Archiv-Verzeichnis bereinigen...");
            // Only the top folder is checked, and age is taken from each file's creation time, not
            // from the last write time set in ArchivFile.
            var files = Directory.GetFiles(ArchivPath, "*.*");
            foreach (var item in files)
            {
                // Files older than ArchivClearDays days go; without a positive count none.
                if (ArchivClearDays > 0 && File.GetCreationTime(item) < DateTime.Now.AddDays(-ArchivClearDays))
                {
                    // A failed delete is logged for that file only, so the remaining files are
                    // still checked.
                    try
                    {
                        Static.Log.Debug($"Datei '{item}' entfernen...");
                        File.Delete(item);
                    }
                    catch (Exception e)
                    {
                        Static.Log.Error(e);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the option is on, the file ends in .pdf in any case, and the
        /// encryption call returned without throwing. Any exception is logged as a warning and
        /// gives false, so the caller then skips the database flag.
        /// </summary>
        internal static bool EncryptPdf(string filePathName, int psId)
        {
            try
            {
                if (PdfEncryptionUsed())
                {
                    Static.Log.Info("Pdf-Verschlüsselung ist in den Akten-Optionen aktiv.");

                    if (Path.GetExtension(filePathName).ToUpper() != ".PDF")
                    {
                        Static.Log.Info("Keine gültiges PDF-Format für die Verschlüsselung.");
                        return false;
                    }

                    Static.Log.Info("Datei '" + Path.Combine(Settings.DokuPath, filePathName) + "' verschlüsseln...");
                    // The COM object is released in finally, so the native instance is freed even
                    // if encryption throws.
                    var bsCrypt = new Interop.srvBS.BSCryptClass();
                    try
                    {
                        // The COM method takes the path by ref, hence the local variable.
                        string crFilePath = Path.Combine(Settings.DokuPath, filePathName);
                        bsCrypt.EncryptPDFFile(ref crFilePath, psId);
                    }
                    finally
                    {
                        if (Marshal.IsComObject(bsCrypt)) Marshal.FinalReleaseComObject(bsCrypt);
                    }
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Static.Log.Warn($"Problem bei der Verschlüsselung der PDF-Dokumente. Beschreibung: {e}");
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob die PDF-Verschlüsselung in den Akten-Optionen aktiviert wird
        /// </summary>
        /// <returns></returns>
        private static bool PdfEncryptionUsed()
        {
            // The option counts as enabled only when stored as -1; any other value means off.
            var optionValue = SqlOperations.GetAktenOptionValue("WAC.Akte.Options.Common.EncryptPDF");
            return optionValue == "-1";
        }
    }
}
