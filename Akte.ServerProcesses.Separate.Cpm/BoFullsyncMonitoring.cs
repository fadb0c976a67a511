/*
 * Checks every 30 minutes whether an outgoing full-sync message followed the latest received sync
 * request, and sends a failure response when none did. Process starts
 * CallMonitorCpmFullsyncProcessAsync without waiting for it, and that method runs the endless loop
 * of MonitorCpmFullsyncProcess on a thread-pool thread. Each pass of DoMonitorCpmFullsyncProcess
 * reads up to three settings entries by key and compares their EinDatum timestamps. No fields hold
 * state between passes, so the settings table is the only state the passes share.
 * GetValueFromEinStringInEinstellungen pulls key=value pairs out of the request entry's EinString,
 * and they are used only in log text.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Akte.ServerProcesses.Separate.Helper;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.Separate.Cpm
{
    internal class BoFullsyncMonitoring : BoBase
    {
        #region Constructors

        public BoFullsyncMonitoring(string[] args)
            : base(args, StaticCpm.LogFullsync)
        { }

        #endregion Constructors

        #region Public Methods

        public override void Process()
        {
            var sqlOperations = new SqlOperations();

            CallMonitorCpmFullsyncProcessAsync();
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Being async void, this returns to Process at the first await, and no caller can observe
        /// its outcome. The closing log line is reached only when MonitorCpmFullsyncProcess throws,
        /// because its loop has no exit.
        /// </summary>
        internal async void CallMonitorCpmFullsyncProcessAsync()
        {
            try
            {
                StaticCpm.LogFullsync.Info($"Starte asynchronen Task {nameof(MonitorCpmFullsyncProcess)}");
                await Task.Run(() => MonitorCpmFullsyncProcess());
            }
            catch (Exception ex)
            {
                StaticCpm.LogFullsync.Error(ex);
            }

            StaticCpm.LogFullsync.Info($"Ende asynchroner Task {nameof(MonitorCpmFullsyncProcess)}. Es findet kein Monitoring mehr statt.");
        }

        internal void MonitorCpmFullsyncProcess()
        {
            // 1800 seconds is 30 minutes, counted from the end of one pass, so the time a pass
            // takes adds to the spacing.
            var interval = TimeSpan.FromSeconds(1800);
            StaticCpm.LogFullsync.Info($"{nameof(DoMonitorCpmFullsyncProcess)} wird alle {interval.TotalSeconds}s ausgeführt.");

            while (true)
            {
                DoMonitorCpmFullsyncProcess();

                // Blocks the pool thread taken by Task.Run for the whole interval between passes.
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Example for a request dated 10:00: at 11:30 the pass stops because the request is
        /// younger than 120 minutes. At 12:30 a full sync dated 11:00 counts as ok. A full sync
        /// dated 09:00 is not ok, and a failure response is then sent unless one dated 10:00 or
        /// later already exists.
        /// </summary>
        private void DoMonitorCpmFullsyncProcess()
        {
            StaticCpm.LogFullsync.Info("Start");

            try
            {
                var minutenMaxAlterDiffFullsynchronisation = 120;
                var keyEinstellungenTabelleErhaltenCpmSyncRequest = "LastReceivedCpmSyncRequestMsg";
                var lastReceivedCpmSyncRequestMsg = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen(keyEinstellungenTabelleErhaltenCpmSyncRequest);

                // A missing entry or one without a date ends the pass quietly, so nothing is sent
                // before any request has been recorded.
                if (lastReceivedCpmSyncRequestMsg == null || !lastReceivedCpmSyncRequestMsg.EinDatum.HasValue)
                {
                    var msgExitOnEinstellungenEntryNotFound =
                        $"Ausstieg, da kein {keyEinstellungenTabelleErhaltenCpmSyncRequest}-Eintrag in der Einstellungen-Tabelle gefunden werden konnte.";
                    StaticCpm.LogFullsync.Info(msgExitOnEinstellungenEntryNotFound);
                    return;
                }

                // Both values are null when the key is absent, and they appear only in log
                // messages.
                var textBodyFromEinstEinstr = GetValueFromEinStringInEinstellungen(lastReceivedCpmSyncRequestMsg, "MessageTextBody", ';');
                var guidFromEinstEinstr = GetValueFromEinStringInEinstellungen(lastReceivedCpmSyncRequestMsg, "MsgGuid", ';');

                StaticCpm.LogFullsync.Info($"Infos zum aktuellsten CpmSyncRequest-Eingang: " +
                    $"'{textBodyFromEinstEinstr}' vom {lastReceivedCpmSyncRequestMsg.EinDatum} " + $"(MsgGuid='{guidFromEinstEinstr}')");

                // The request must be at least 120 minutes old before a missing full sync counts,
                // which gives the full sync time to be sent. For example, 10:00 + 120 min = 12:00
                // is still later than 11:59, so the pass exits.
                if (lastReceivedCpmSyncRequestMsg.EinDatum.Value.AddMinutes(minutenMaxAlterDiffFullsynchronisation) > DateTime.Now)
                {
                    var msgExitOnZuNeuerEinstellungenEintrag = $"Ausstieg, da der aktuelle CpmSyncRequest-Eingang " +
                        $"(von {lastReceivedCpmSyncRequestMsg.EinDatum}) nocht nicht älter als {minutenMaxAlterDiffFullsynchronisation} Minuten ist.";
                    StaticCpm.LogFullsync.Info(msgExitOnZuNeuerEinstellungenEintrag);
                    return;
                }

                var keyEinstellungenTabelleEigeneErzeugteFullsyncMessage = "LastSentCpmFullSyncMsg";
                var lastSentCpmFullSyncMsg = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen(keyEinstellungenTabelleEigeneErzeugteFullsyncMessage);
                var istFullsyncMsgOk = false;

                // A full sync with the same timestamp as the request counts as ok, because the
                // comparison is >=.
                if (lastSentCpmFullSyncMsg != null && lastSentCpmFullSyncMsg.EinDatum != null && lastSentCpmFullSyncMsg.EinDatum >= lastReceivedCpmSyncRequestMsg.EinDatum)
                {
                    istFullsyncMsgOk = true;
                }

                StaticCpm.LogFullsync.Info($"Ermittelter Fullsync-Status='{istFullsyncMsgOk}' (true=ok)");

                if (!istFullsyncMsgOk)
                {
                    var meldungAllg = $"Zu folgendem CpmSyncRequest-Eingang wurde keine CpmFullSync-Nachricht verschickt: " +
                        $"{textBodyFromEinstEinstr} vom" + $" {lastReceivedCpmSyncRequestMsg.EinDatum} " + $"(MsgGuid='{guidFromEinstEinstr}').";

                    var keyLetztVersendetenFullsyncFailedResponseMsg = "LastSentFullsyncFailedResponseMsg";
                    var lastSentFullsyncFailedResponseMsg = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen(keyLetztVersendetenFullsyncFailedResponseMsg);

                    // A send happens only when no failure response entry exists, or when its date
                    // is earlier than the request's. A response dated at or after the request
                    // therefore suppresses further sends for that request.
                    if (lastSentFullsyncFailedResponseMsg == null ||
                        lastSentFullsyncFailedResponseMsg.EinDatum == null ||
                        lastSentFullsyncFailedResponseMsg.EinDatum < lastReceivedCpmSyncRequestMsg.EinDatum)
                    {
                        var msgOkCpmSyncFullSyncFailedErzeugtUndVersendetZumCpmSyncRequest = $"{meldungAllg} " +
                            $"Es wird eine FullsyncFailedResponse-Nachricht versendet.";
                        StaticCpm.LogFullsync.Info(msgOkCpmSyncFullSyncFailedErzeugtUndVersendetZumCpmSyncRequest);

                        PortalRequest.SendFullSyncFailedResponseToSdn(DataPath);
                    }
                    else
                    {
                        var msgCpmSyncFullSyncFailedBereitsVersendetZumCpmSyncRequest = $"{meldungAllg} " +
                            $"Es wird keine FullsyncFailedResponse-Nachricht versendet, da dies bereits zu diesem Fall geschehen ist. " +
                            $"Infos dazu: "+$"(Zeitstempel: {lastSentFullsyncFailedResponseMsg.EinDatum}).";
                        StaticCpm.LogFullsync.Info(msgCpmSyncFullSyncFailedBereitsVersendetZumCpmSyncRequest);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error ends only this pass, without the "Ende" log. The outer loop still
                // sleeps and runs again.
                var msg = $"Fehler beim Lauf {nameof(DoMonitorCpmFullsyncProcess)}";
                StaticCpm.LogFullsync.Error(msg, ex);
                return;
            }

            StaticCpm.LogFullsync.Info("Ende");
        }

        /// <summary>
        /// Splits EinString at the separator and returns the trimmed text after '=' in the first
        /// entry that starts with the key, compared case-insensitively. For
        /// "MessageTextBody=Hi;MsgGuid= 42 " and the key "MsgGuid", it returns "42". Entries are
        /// not trimmed before the prefix test. An entry with more than one '=' is skipped and the
        /// search goes on, and null is returned when nothing matches.
        /// </summary>
        private string GetValueFromEinStringInEinstellungen(WAC.Applications.Global.Portal.SqlOperations.Einstellungen lastReceivedCpmSyncRequestMsg,
            string keyInEinString, char separatorForEntriesInEinString)
        {
            foreach (var eintrag in lastReceivedCpmSyncRequestMsg.EinString.Split(separatorForEntriesInEinString))
            {
                if (eintrag.StartsWith(keyInEinString, true, CultureInfo.CurrentCulture))
                {
                    var keyValue = eintrag.Split('=');

                    if (keyValue.Length == 2)
                        return keyValue[1].Trim();
                }
            }

            return null;
        }

        #endregion Internal Methods
    }
}
