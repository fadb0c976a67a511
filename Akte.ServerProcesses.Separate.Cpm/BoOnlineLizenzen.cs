/*
 * Synchronises online licenses at a configurable interval by calling
 * PortalRequest.SyncOnlineLicenses. Process first calls ConnectToLibrary, then starts
 * CallGetOnlineLicensesProcessAsync without awaiting it. That method awaits a Task.Run loop that
 * runs DoGetOnlineLicensesProcess and then waits for the interval. An exception in a pass is
 * logged and ends only that pass.
 */
using System;
using System.Threading.Tasks;
using Akte.ServerProcesses.Separate.Helper;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.Separate.Cpm
{
    internal class BoOnlineLizenzen : BoBase
    {
        #region Constructors

        public BoOnlineLizenzen(string[] args)
            : base(args, StaticCpm.LogGeneral)
        { }

        #endregion Constructors

        #region Public Methods

        public override void Process()
        {
            // Runs to completion before the loop starts, so the first pass comes after it.
            ConnectToLibrary();
            CallGetOnlineLicensesProcessAsync();
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// The closing message is logged only if the loop throws, since it never exits otherwise.
        /// </summary>
        internal async Task CallGetOnlineLicensesProcessAsync()
        {
            try
            {
                StaticCpm.LogGeneral.Info($"Starte asynchronen Task {nameof(CallGetOnlineLicensesProcessAsync)}");
                await GetOnlineLicensesProcessAsync();
            }
            catch (Exception ex)
            {
                StaticCpm.LogGeneral.Error(ex);
            }

            StaticCpm.LogGeneral.Info($"Ende asynchroner Task {nameof(CallGetOnlineLicensesProcessAsync)}. Es findet kein Monitoring mehr statt.");
        }

        private void DoGetOnlineLicensesProcess()
        {
            StaticCpm.LogGeneral.Info($"Start {nameof(DoGetOnlineLicensesProcess)}");

            try
            {
                StaticCpm.LogGeneral.Info($"Aufruf {nameof(PortalRequest)}.{nameof(PortalRequest.SyncOnlineLicenses)}");
                // The two callbacks route the sync's own messages into the info and error logs.
                PortalRequest.SyncOnlineLicenses(
                    msg => StaticCpm.LogGeneral.Info(msg),
                    msg => StaticCpm.LogGeneral.Error(msg),
                    false
                );
            }
            catch (Exception ex)
            {
                var msg = $"Fehler beim Lauf {nameof(DoGetOnlineLicensesProcess)}. Lauf wurde beendet.";
                StaticCpm.LogGeneral.Error(msg, ex);
                return;
            }

            StaticCpm.LogGeneral.Info("Ende");
        }

        internal Task GetOnlineLicensesProcessAsync()
        {
            return Task.Run(async () =>
            {
                // The interval is read from the setting key, with 86400 as the default argument;
                // 86400 seconds would be logged as 24h.
                var interval = StaticCpm.GetIntervall("SrvPrcOnlineLizenzIntervallSekunden", 86400);
                StaticCpm.LogGeneral.Info($"Ausführungsintervall = {interval.TotalHours}h.");

                while (true)
                {
                    DoGetOnlineLicensesProcess();

                    await Task.Delay(interval);
                }
            });
        }

        #endregion Internal Methods
    }
}
