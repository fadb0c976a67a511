/*
 * Every two hours, creates hidden portals for two sets of ids that the database reports as having
 * no portal yet. Process starts CallCreateHiddenMandPortalProcessAsync without awaiting the
 * returned task. That method awaits a Task.Run loop that runs DoCreateHiddenMandPortalLohnProcess
 * and then DoCreateHiddenMandPortalRechnungProcess in every pass. Each step catches failures per
 * id, so the remaining ids are still processed. Each step also catches its own outer failures, so
 * neither step can stop the other or the loop.
 */
using System;
using System.Threading.Tasks;
using Akte.ServerProcesses.Separate.Helper;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.Separate.Cpm
{
    internal class BoMandantenPortale : BoBase
    {
        #region Constructors

        public BoMandantenPortale(string[] args)
            : base(args, StaticCpm.LogGeneral)
        { }

        #endregion Constructors

        #region Public Methods

        public override void Process()
        {
            var sqlOperations = new SqlOperations();

            CallCreateHiddenMandPortalProcessAsync();
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Exceptions that escape the loop are logged here. The closing message is reached only
        /// after such an exception, because the loop itself never ends.
        /// </summary>
        internal async Task CallCreateHiddenMandPortalProcessAsync()
        {
            try
            {
                StaticCpm.LogGeneral.Info($"Starte asynchronen Task {nameof(CallCreateHiddenMandPortalProcessAsync)}");
                await CreateHiddenMandPortalProcessAsync();
            }
            catch (Exception ex)
            {
                StaticCpm.LogGeneral.Error(ex);
            }

            StaticCpm.LogGeneral.Info($"Ende asynchroner Task {nameof(CallCreateHiddenMandPortalProcessAsync)}. Es findet kein Monitoring mehr statt.");
        }

        private void DoCreateHiddenMandPortalLohnProcess()
        {
            StaticCpm.LogGeneral.Info("Start");

            try
            {
                // Without the license, only this step ends;
                // DoCreateHiddenMandPortalRechnungProcess still runs in the same pass.
                var isLohnLiz = PortalRequest.CheckIsLohnLizenziert();

                if (!isLohnLiz)
                {
                    StaticCpm.LogGeneral.Info("Keine Lohn-Lizenz vorhanden. Prozess wird abgebrochen.");
                    return;
                }

                var sqlOperations = new SqlOperations();
                var psIdsGewerblicheMandanten = sqlOperations.GetPsIdsGewerblicheMandantenOhnePortal();

                StaticCpm.LogGeneral.Info($"Ermittelte Mandantenanzahl über " +
                    $"{nameof(sqlOperations.GetPsIdsGewerblicheMandantenOhnePortal)} = {psIdsGewerblicheMandanten.Count}.");

                // Each id has its own try, so a failing id is logged and the loop moves to the
                // next one.
                foreach (var psIdGewerblichenMand in psIdsGewerblicheMandanten)
                {
                    try
                    {
                        PortalRequest.CreateHiddenPortalForGewerblichenLohnMandanten(psIdGewerblichenMand);
                    }
                    catch (Exception ex)
                    {
                        var msgFehler = $"Fehler beim Lauf {nameof(DoCreateHiddenMandPortalLohnProcess)} " +
                            $"zum Mandanten mit der PsId {psIdGewerblichenMand}. Lauf wird mit nächstem Mandanten fortgesetzt.";
                        StaticCpm.LogGeneral.Error(msgFehler, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the license check or the query throws. The step ends, but the pass
                // continues with the Rechnung step.
                var msg = $"Fehler beim Lauf {nameof(DoCreateHiddenMandPortalLohnProcess)}. Lauf wurde beendet.";
                StaticCpm.LogGeneral.Error(msg, ex);
                return;
            }

            StaticCpm.LogGeneral.Info("Ende");
        }

        private void DoCreateHiddenMandPortalRechnungProcess()
        {
            StaticCpm.LogGeneral.Info("Start");

            try
            {
                var sqlOperations = new SqlOperations();
                var psIdsMandantenVersandwegRechnungen = sqlOperations.GetPsIdsMandantenVersandwegRechnungenOhnePortal();

                StaticCpm.LogGeneral.Info($"Ermittelte Mandantenanzahl über " +
                    $"{nameof(sqlOperations.GetPsIdsMandantenVersandwegRechnungenOhnePortal)} = {psIdsMandantenVersandwegRechnungen.Count}.");

                foreach (var psIdMandant in psIdsMandantenVersandwegRechnungen)
                {
                    try
                    {
                        // Called once per id, and its return value is not used.
                        PortalOrganization.GetCreate(psIdMandant);
                    }
                    catch (Exception ex)
                    {
                        var msgFehler = $"Fehler beim Lauf {nameof(DoCreateHiddenMandPortalRechnungProcess)} " +
                            $"zum Mandanten mit der PsId {psIdMandant}. Lauf wird mit nächstem Mandanten fortgesetzt.";
                        StaticCpm.LogGeneral.Error(msgFehler, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = $"Fehler beim Lauf {nameof(DoCreateHiddenMandPortalRechnungProcess)}. Lauf wurde beendet.";
                StaticCpm.LogGeneral.Error(msg, ex);
                return;
            }

            StaticCpm.LogGeneral.Info("Ende");
        }

        internal Task CreateHiddenMandPortalProcessAsync()
        {
            // Task.Run unwraps the async lambda, so the returned task stands for the whole loop
            // and never completes normally. Task.Delay holds no thread while it waits.
            return Task.Run(async () =>
            {
                // The two hours are counted from the end of both steps, so the time the steps take
                // adds to the spacing.
                var interval = TimeSpan.FromHours(2);
                StaticCpm.LogGeneral.Info($"Ausführungsintervall = {interval.TotalHours}h.");

                while (true)
                {
                    // The Lohn step always runs before the Rechnung step, since both catch their
                    // own exceptions and return normally.
                    DoCreateHiddenMandPortalLohnProcess();

                    DoCreateHiddenMandPortalRechnungProcess();

                    await Task.Delay(interval);
                }
            });
        }

        #endregion Internal Methods
    }
}
