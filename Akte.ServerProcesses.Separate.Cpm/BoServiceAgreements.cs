/*
 * Fetches service agreements that ended since a stored point in time, and saves each one. Process
 * calls ConnectToLibrary and stops when the installed product is SBS; otherwise it starts
 * CallGetFinishedServiceAgreementsAsync without awaiting it. Each pass reads the settings entry
 * "AutoAufgFinishedServiceAgreements" and passes its EinDatum as the lower bound to
 * GetFinishedServiceAgreements. It then saves the results through SaveFinishedServiceAgreements
 * and writes the fetch time back into that entry. Because the entry is only rewritten after full
 * success, it carries the progress from one pass to the next.
 */
using System;
using System.Threading.Tasks;
using Akte.ServerProcesses.Separate.Helper;
using Dorrinex.Business.Global.PortalApiHelper;
using log4net;
using WAC.Applications.Global.Portal;
using WAC.Configuration;

namespace Akte.ServerProcesses.Separate.Cpm
{
    internal class BoServiceAgreements : BoBase
    {
        #region Constructors

        public BoServiceAgreements(string[] args, ILog logger)
            : base(args, logger)
        { }

        #endregion Constructors

        #region Public Methods

        public override void Process()
        {
            ConnectToLibrary();

            // On SBS, no loop is started at all, so no pass ever runs.
            if (AkteProdukt.InstalledProdukt == AkteProdukt.SBS)
            {
                StaticCpm.LogGeneral.Info($"Abbruch, da DORRINEX SBS Rewe installiert ist. Ein Abgleich der Servicevereinbarungen ist nicht notwendig.");
                return;
            }

            CallGetFinishedServiceAgreementsAsync();
        }

        private async Task CallGetFinishedServiceAgreementsAsync()
        {
            try
            {
                StaticCpm.LogGeneral.Info($"Starte asynchronen Task {nameof(CallGetFinishedServiceAgreementsAsync)}");
                await GetFinishedServiceAgreementsProcessAsync();
            }
            catch (Exception ex)
            {
                StaticCpm.LogGeneral.Error(ex);
            }

            StaticCpm.LogGeneral.Info($"Ende asynchroner Task {nameof(CallGetFinishedServiceAgreementsAsync)}. Es findet kein Monitoring mehr statt.");
        }

        private void DoGetFinishedServiceAgreementsProcess()
        {
            StaticCpm.LogGeneral.Info($"Start {nameof(DoGetFinishedServiceAgreementsProcess)}");

            try
            {
                // If this entry is missing, reading EinDatum below throws. The pass then ends in
                // the catch, and the date stays unchanged.
                var einstellungenEintrag = WAC.Applications.Global.Portal.SqlOperations.GetEinstellungen("AutoAufgFinishedServiceAgreements");

                var sdnApiCpmHelper = new SdnApiCpmHelper();
                // The next window starts at the time of this fetch, so agreements ended while the
                // results are saved are asked for again.
                var abrufZeitpunkt = DateTime.Now;
                StaticCpm.LogGeneral.Info($"Aufruf {nameof(SdnApiCpmHelper)}.{nameof(SdnApiCpmHelper.GetFinishedServiceAgreements)}" +
                    $"({einstellungenEintrag.EinDatum})");

                var finishedServiceAgreements = sdnApiCpmHelper.GetFinishedServiceAgreements(einstellungenEintrag.EinDatum);
                // Errors are detected through ErrorText rather than the return value. When
                // agreements are returned, this flag is replaced by the save result further down.
                var fehlerVorhanden = !String.IsNullOrWhiteSpace(sdnApiCpmHelper.ErrorText);

                // A null result, a null list and an empty list are handled alike. When no error
                // text is present, the date still moves forward.
                if (finishedServiceAgreements == null ||
                    finishedServiceAgreements.Mandanten == null ||
                    finishedServiceAgreements.Mandanten.Count == 0)
                {
                    if (!fehlerVorhanden)
                        StaticCpm.LogGeneral.Info("Es wurden keine beendeten Servicevereinbarungen gefunden.");
                    else
                    {
                        var errorMsg = $"Die beendeten Servicevereinbarungen konnten nicht abgerufen werden. Ursache:" +
                            $"\r\n{sdnApiCpmHelper.ErrorText}";
                        StaticCpm.LogGeneral.Error(errorMsg);
                    }
                }
                else
                {
                    fehlerVorhanden = !SaveFinishedServiceAgreements(finishedServiceAgreements);
                }

                // The date moves forward only when no error was reported and every agreement was
                // saved, so a failed fetch or save is tried again from the same point.
                if (!fehlerVorhanden)
                {
                    einstellungenEintrag.EinDatum = abrufZeitpunkt;
                    WAC.Applications.Global.Portal.SqlOperations.SaveEinstellungen(einstellungenEintrag);
                }
            }
            catch (Exception ex)
            {
                var msg = $"Fehler beim Lauf {nameof(DoGetFinishedServiceAgreementsProcess)}. Lauf wurde beendet.";
                StaticCpm.LogGeneral.Error(msg, ex);
                return;
            }

            StaticCpm.LogGeneral.Info("Ende");
        }

        /// <summary>
        /// Returns false as soon as any single save has thrown, but keeps saving the rest. For
        /// example, with 3 agreements where 1 fails, 2 are saved and false is returned.
        /// </summary>
        private bool SaveFinishedServiceAgreements(BeendeteServicevereinbarungen finishedServiceAgreements)
        {
            var alleGespeichert = true;
            foreach (var mandant in finishedServiceAgreements.Mandanten)
            {
                StaticCpm.LogGeneral.Info($"Für den Mandanten '{mandant.Name}' (GUID: {mandant.Id}) "+
                    $"wurde(n) {mandant.Servicevereinbarungen.Count} beendete Servicevereinbarung(en) gefunden.");

                foreach (var servicevereinbarung in mandant.Servicevereinbarungen)
                {
                    try
                    {
                        // A failed save is logged per agreement and the rest are still saved; the
                        // date then stays, so that agreement is fetched again.
                        SqlOperations.SaveFinishedServiceAgreement(servicevereinbarung);
                    }
                    catch (Exception ex)
                    {
                        StaticCpm.LogGeneral.Error($"Fehler beim Speichern der beendeten Servicevereinbarung mit der Id {servicevereinbarung.Id}.", ex);
                        alleGespeichert = false;
                    }
                }
            }
            return alleGespeichert;
        }

        private Task GetFinishedServiceAgreementsProcessAsync()
        {
            // The interval is read from the setting key with 86400 as the default argument. The
            // extra try keeps the loop running even if anything escapes
            // DoGetFinishedServiceAgreementsProcess.
            return Task.Run(async () =>
            {
                var interval = StaticCpm.GetIntervall("SrvPrcFinishedServiceAgreementsIntervallSekunden", 86400);

                while (true)
                {
                    try
                    {
                        DoGetFinishedServiceAgreementsProcess();
                    }
                    catch (Exception ex)
                    {
                        StaticCpm.LogGeneral.Error(ex);
                    }

                    // The wait follows every pass, including a failed one, so a retry comes only
                    // after the full interval.
                    await Task.Delay(interval);
                }
            });
        }

        #endregion Public Methods
    }
}
