/*
 * Console entry point that imports all XML control files of one watch folder. Main reads the
 * optional AutoAufgabeId, waits while a marker file exists and stores the remaining arguments in
 * static settings. It then lets BoDigitalbar queue the files on its background worker and polls
 * once a second until the worker is idle. Arguments are 'Name=value' strings found by substring;
 * errors end in one logged entry, and the finally block disposes the business object if it was
 * created.
 */
using static Akte.ServerProcesses.Separate.Helper.Enums;
using System;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    /// <summary>
    /// Programmklasse
    /// </summary>
    class Program
    {
        private static BoDigitalbar _bo;
        private static string _watchPath;

        /// <summary>
        /// Einstiegspunkt des Imports
        /// </summary>
        /// <param name="args">
        /// * MitarbeiterId fremd- oder selbstverwaltet<br/>
        /// * WatchPath: Ordner der Importdaten<br/>
        /// * optional: AutoAufgabeId<br/>
        /// * optional: ArchivPath für die Archivierung der Dateien<br/>
        /// * optional: ArchivClearDays für die Bereinigung des Archivordners<br/>
        /// * optional: Sachgebiet, KanzleiAkteId, Postbucheintrag
        /// </param>
        static void Main(string[] args)
        {
            string sTemp = null;
            try
            {
                // Keys are found with Contains, and the value is everything after the first '=';
                // for example, 'AutoAufgabeId=17' gives 17, while a non-numeric value leaves
                // Static.AutoAufgabeId unchanged.
                sTemp = args.FirstOrDefault(x => x.Contains("AutoAufgabeId"));
                if (!string.IsNullOrEmpty(sTemp))
                {
                    sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                    if (int.TryParse(sTemp, out int autoAufgabeId))
                        Static.AutoAufgabeId = autoAufgabeId;
                    Static.Log.Info($"AutoAufgabeId: {Static.AutoAufgabeId}");
                }

                // Processing waits as long as this marker file exists, checking once a second with
                // no time limit.
                while (File.Exists(@"c:\Temp\_Digitalbar.txt"))
                {
                    Thread.Sleep(1000);
                }


                SetArgs(args);

                _bo = new BoDigitalbar(args);
                _bo.CreateBgWorker();
                // Only XML files in the top folder are picked up; each names its document inside
                // the same folder.
                _bo.ReadFiles(_watchPath, "*.xml");

                // Keeps the process alive while the worker runs, because the work happens on a
                // background thread.
                while (_bo.BgWorker.IsBusy)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Static.Log may be null here, hence the conditional call.
                Static.Log?.Error(e);
                Static.Logging.LogEntry(LogLevel.Error, e.Message);
            }
            finally
            {
                // _bo is null if an exception came before it was constructed.
                _bo?.Dispose();
            }
        }

        private static void SetArgs(string[] args)
        {
            //MitarbeiterId
            string sTemp = args.FirstOrDefault(x => x.Contains("MitarbeiterId"));
            // MitarbeiterId is required: without it sTemp is null and Substring throws, and a
            // non-numeric value makes int.Parse throw; Main logs either case.
            SqlOperations.UserId = int.Parse(sTemp.Substring(sTemp.IndexOf("=") + 1));
            Static.Log.Info($"UserId: {SqlOperations.UserId}");

            //WatchPath
            _watchPath = args.FirstOrDefault(x => x.Contains("WatchPath"));
            // WatchPath is required in the same way; for example, 'WatchPath=D:\import' gives
            // D:\import.
            _watchPath = _watchPath.Substring(_watchPath.IndexOf("=") + 1);
            Static.Log.Info($"WatchPath: {_watchPath}");

            //ArchivPath
            sTemp = args.FirstOrDefault(x => x.Contains("ArchivPath"));
            if (!string.IsNullOrEmpty(sTemp))
            {
                sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                FileOperations.ArchivPath = sTemp;
                Static.Log.Info($"ArchivPath: {FileOperations.ArchivPath}");
            }

            //ArchivClearDays
            sTemp = args.FirstOrDefault(x => x.Contains("ArchivClearDays"));
            if (!string.IsNullOrEmpty(sTemp))
            {
                sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                // Unlike the keys below, a non-numeric ArchivClearDays makes int.Parse throw and
                // aborts the run before any file is read.
                FileOperations.ArchivClearDays = int.Parse(sTemp);
                Static.Log.Info($"ArchivClearDays: {FileOperations.ArchivClearDays}");
            }

            //Sachgebiet
            sTemp = args.FirstOrDefault(x => x.Contains("Sachgebiet="));
            // The key includes '=' so that only 'Sachgebiet=...' matches; a non-numeric value
            // keeps the previous default.
            if (!string.IsNullOrEmpty(sTemp))
            {
                sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                if (int.TryParse(sTemp, out int sgId))
                    SqlOperations.SachgebietId = sgId;
                Static.Log.Info($"Default-SachgebietId: {SqlOperations.SachgebietId}");
            }

            //IdKzAkte
            sTemp = args.FirstOrDefault(x => x.Contains("KanzleiAkteId="));
            if (!string.IsNullOrEmpty(sTemp))
            {
                sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                if (int.TryParse(sTemp, out int kzId))
                    SqlOperations.KanzleiAkteId = kzId;
                Static.Log.Info($"Default-KanzleiAkteId: {SqlOperations.KanzleiAkteId}");
            }

            //Postbucheintrag
            sTemp = args.FirstOrDefault(x => x.Contains("Postbucheintrag="));
            if (!string.IsNullOrEmpty(sTemp))
            {
                sTemp = sTemp.Substring(sTemp.IndexOf("=") + 1);
                // The value is read in AddToAkte, where 0 switches Postbuch entries off and any
                // other number switches them on.
                if (int.TryParse(sTemp, out int postbuch))
                    SqlOperations.Postbucheintrag = postbuch;
                Static.Log.Info($"Postbucheinstellung: {SqlOperations.Postbucheintrag}");
            }
        }
    }
}
