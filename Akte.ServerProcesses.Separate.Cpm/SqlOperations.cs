/*
 * Provides the SQL for CPM portal synchronisation in two groups: instance queries that return the
 * person IDs still lacking a Portal_Organization row, and a static chain that records a service
 * agreement finished in the portal. The chain runs in a fixed order: GetServiceAgreementInfos
 * reads the stored agreement, SaveFinishedProcesses updates each delivered process row, and the
 * private SaveFinishedServiceAgreement writes the resulting end date to the agreement row. Each
 * database method builds its own connection and command through AkteDbBo. Database errors are
 * logged through StaticCpm.LogGeneral and rethrown, so a failure in an earlier step stops the
 * later ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using static Dorrinex.Business.Global.PortalApiHelper.BeendeteServicevereinbarungen;
using log4net;

namespace Akte.ServerProcesses.Separate.Cpm
{
    #region SqlOperations

    /// <summary>
    /// SQL-Operationen für Portal-Funktionen
    /// </summary>
    class SqlOperations : Helper.SqlOperations
    {
        #region Methoden zur Synchronisation von IDs

        /// <summary>
        /// Liefert die Datenbank-IDs der Personalien ohne Portal, die für die Synchronisation gewerblicher Kontakte in Frage kommen.
        /// Es werden nur die IDs von Personalien berücksichtigt, die nicht im Starportal enthalten sind, dafür aber mindestens als Mandant enthalten sind.
        /// </summary>
        /// <returns>Liste der Datenbank-IDs der Personalien ohne Portal, die für die Synchronisation gewerblicher Kontakte in Frage kommen</returns>
        internal List<int> GetPsIdsGewerblicheMandantenOhnePortal()
        {
            // Filled in the query's ascending Ps_Id order; stays empty when no row qualifies.
            var tmpPsIds = new List<int>();

            using (var conn = AkteDbBo.CreateSqlConnection())
            using (var cmd = AkteDbBo.CreateSqlCommand(conn))
            {
                cmd.CommandType = CommandType.Text;
                // DISTINCT is needed because the joins over files, periods and Mandant_Zeit repeat
                // each person many times; the LEFT JOIN with the IS NULL test keeps only persons
                // that have no Portal_Organization row, and Akt_Papierkorb = 0 ignores files in
                // the recycle bin.
                cmd.CommandText = @"SELECT DISTINCT ps.Ps_Id
                                 FROM dbo.Person_v4 AS ps
                                 INNER JOIN dbo.Akten a ON a.Ps_Id = ps.Ps_Id
                                 INNER JOIN Personalie AS pl ON pl.Ps_Id = ps.Ps_Id
                                 INNER JOIN Mandant_Zeit AS mz ON mz.Pl_Id = pl.Pl_Id
                                 INNER JOIN Zeitraum AS zt ON zt.Zt_Id = mz.Zt_Id
                                     LEFT JOIN dbo.Portal_Organization po
                                        ON po.Ps_Id = pl.Ps_Id
                                 WHERE mz.dbCurrentYear <> 0
                                 AND pl.Pl_Art IN ( 1, 2 ) /* nur gewerbliche, keine natürlichen Personen*/
                                 AND a.Akt_Papierkorb = 0
                                 AND po.Ps_Id IS NULL /* kein Portal */
                                 ORDER BY ps.Ps_Id;";

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tmpPsIds.Add(dr.GetInt32(0));
                    }
                }

                conn.Close();
            }

            return tmpPsIds;
        }

        /// <summary>
        /// Liefert die Datenbank-IDs der Personalien ohne Portal, die für die Synchronisation der Versandwege von Rechnungen in Frage kommen.
        /// Es werden nur die IDs von Personalien berücksichtigt, die nicht im Starportal enthalten sind, und deren eingestellter Rechnungsversandweg "Portal" ist.
        /// </summary>
        /// <returns>Liste der Datenbank-IDs der Personalien ohne Portal, die für die Synchronisation der Versandwege von Rechnungen in Frage kommen</returns>
        internal List<int> GetPsIdsMandantenVersandwegRechnungenOhnePortal()
        {
            var tmpPsIds = new List<int>();

            using (var conn = AkteDbBo.CreateSqlConnection())
            using (var cmd = AkteDbBo.CreateSqlCommand(conn))
            {
                cmd.CommandType = CommandType.Text;
                // The same anti-join pattern as above, but selection is by the invoice dispatch
                // codes named in the inline comment rather than by the summary's wording; one
                // person with several files still yields one ID.
                cmd.CommandText = @"SELECT DISTINCT mzu.Ps_Id
                                    FROM MandantZusatz AS mzu
                                    INNER JOIN dbo.Akten a ON a.Ps_Id = mzu.Ps_Id
                                    LEFT JOIN dbo.Portal_Organization po ON po.Ps_Id = mzu.Ps_Id
                                    WHERE dlVersandwegRechng IN (8, 33, 60) -- PDF-Dokument, XRechnung, ZUGFeRD
                                    AND a.Akt_Papierkorb = 0
                                    AND po.Ps_Id IS NULL /* kein Portal */
                                    ORDER BY mzu.Ps_Id;";

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tmpPsIds.Add(dr.GetInt32(0));
                    }
                }

                conn.Close();
            }

            return tmpPsIds;
        }
        #endregion

        /// <summary>
        /// Beendet alle Versionen der Servicevereinbarung in der Akte, inklusive Speichern des Beendigungsdatums in allen Vorgängen der Servicevereinbarung.
        /// </summary>
        /// <param name="finishedServiceAgreement">Parameter vom Starportal für die beendete Servicevereinbarung.</param>
        internal static void SaveFinishedServiceAgreement(BeendeteServicevereinbarung finishedServiceAgreement)
        {
            // A null argument is ignored without logging.
            if (finishedServiceAgreement == null)
            {
                return;
            }

            // All out values are filled from the file's own data; if the agreement is not found,
            // nothing is written and the method returns. A database error is thrown to the caller.
            var success = GetServiceAgreementInfos(finishedServiceAgreement.Id, out var idAuftragCPM,
                                                   out var neuanlageAm, out var dtMaxPeriodenEnde,
                                                   out var vorlagenName);

            // An agreement unknown to the database leaves all process rows untouched.
            if (!success)
            {
                return;
            }

            StaticCpm.LogGeneral.Info(string.Format("Speichere Beendigung der Servicevereinbarung '{0}' (Id={1})", vorlagenName, finishedServiceAgreement.Id));

            // The process rows are updated before the agreement row, and the latest delivered Ende
            // value comes back here.
            SaveFinishedProcesses(finishedServiceAgreement, out var maxPeriodenende);

            // Takes the later of two candidates: the stored maximum period end (read before the
            // updates above) and the maximum delivered by the portal; when only one of them has a
            // value, that one is used.
            if (dtMaxPeriodenEnde.HasValue && ((maxPeriodenende.HasValue && dtMaxPeriodenEnde.Value > maxPeriodenende.Value) || maxPeriodenende == null))
            {
                maxPeriodenende = dtMaxPeriodenEnde;
            }

            // Falls back to the creation date; if that is also null, the call below writes nothing
            // and the agreement stays unfinished.
            if (maxPeriodenende == null)
            {
                maxPeriodenende = neuanlageAm;
            }

            SaveFinishedServiceAgreement(maxPeriodenende, finishedServiceAgreement.Id);
        }

        /// <summary>
        /// Aktualisiert alle Vorgänge der Servicevereinbarung in der Akte.
        /// Es wird das übergebene Ende-Datum gespeichert und die letzte aktive Periode des Vorgangs.
        /// </summary>
        /// <param name="finishedServiceAgreement">Parameter vom Starportal für die beendete Servicevereinbarungen.</param>
        /// <param name="maxPeriodenende">Höchstes Periodenende-Datum unter den Vorgängen der Servicevereinbarung in der Akte.</param>
        private static void SaveFinishedProcesses(BeendeteServicevereinbarung finishedServiceAgreement, out DateTime? maxPeriodenende)
        {
            maxPeriodenende = null;
            // Returning early leaves maxPeriodenende null, so the caller relies only on the stored
            // values.
            var processes = finishedServiceAgreement.Vorgaenge;

            // A null first entry ends the method before any later entries are looked at.
            if (processes == null || processes.Count == 0 || processes[0] == null)
            {
                return;
            }

            // Rows are limited to the given agreement GUID, then matched either by process GUID or
            // by process name, so one call can update several rows; GUIDs are compared as strings.
            var sql = "\r\n                    UPDATE dbo.tAuftrag_CPMVorgang SET dcEndeperiode = @LetzteAktivePeriode,\r\n                                                       ddtPeriodenBeginn = @PeriodenBeginn, \r\n                                                       ddtPeriodenEnde = @PeriodenEnde\r\n                      FROM dbo.tAuftrag_CPMVorgang AS tacv INNER JOIN dbo.tAuftrag_CPM AS tac ON tac.idAuftragCPM = tacv.flAuftragCPM\r\n                     WHERE tac.GUIDServiceagreement = @GUIDServiceagreement AND \r\n                          (tacv.GUIDVorgang = @idVorgang OR tacv.dcVorgangsName = @nameVorgang)";

            // One command object is reused for every process; only its parameter values change per
            // iteration.
            using (var conn = AkteDbBo.CreateSqlConnection())
            using (var cmd = AkteDbBo.CreateSqlCommand(sql, conn))
            {
                cmd.CommandType = CommandType.Text;

                foreach (var process in processes)
                {
                    if (process == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Clearing is required because re-adding parameters with the same names to
                        // the reused command would duplicate them.
                        cmd.Parameters.Clear();
                        // A plain null parameter value makes SqlClient report the parameter as not
                        // supplied, so missing values are sent as DBNull.
                        cmd.Parameters.AddWithValue("@LetzteAktivePeriode", (object)process.LetzteAktivePeriode ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@PeriodenBeginn", process.Beginn.HasValue ? (object)process.Beginn.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@PeriodenEnde", process.Ende.HasValue ? (object)process.Ende.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@GUIDServiceagreement", finishedServiceAgreement.Id.ToString());
                        // IdVorlage is the value compared against the process GUID column.
                        cmd.Parameters.AddWithValue("@idVorgang", process.IdVorlage.ToString());
                        cmd.Parameters.AddWithValue("@nameVorgang", (object)process.Name ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                        // The affected row count is not checked, so a process that matched no row
                        // is still logged as finished.
                        StaticCpm.LogGeneral.Info("Vorgang beendet: " + DumpSqlParameters(cmd));

                        // Keeps a running maximum over successfully updated processes, and null
                        // Ende values are skipped: with Ende values A, then null, then a later B,
                        // the result is B.
                        if (process.Ende.HasValue && (!maxPeriodenende.HasValue || (process.Ende.HasValue && maxPeriodenende.HasValue && process.Ende.Value > maxPeriodenende.Value)))
                        {
                            maxPeriodenende = process.Ende;
                        }
                    }
                    catch (Exception e)
                    {
                        // The first failing process stops the loop and the agreement: the error goes
                        // to the caller, so the agreement is not saved as finished.
                        StaticCpm.LogGeneral.Error("Der Vorgang konte nicht beendet werden.\r\n" + sql + "\r\n" + DumpSqlParameters(cmd), e);
                        throw;
                    }
                }
            }
        }

        private static void SaveFinishedServiceAgreement(DateTime? maxPeriodenende, Guid guidServicevereinbarung)
        {
            // Also reached when neither a period end nor a creation date was found.
            if (!maxPeriodenende.HasValue)
            {
                // Servicevereinbarung ist nicht beendet
                return;
            }

            // Besides the end date, the finished-process counter is set to the total process
            // count, so every process of the agreement counts as finished.
            var sql = "\r\n                    UPDATE dbo.tAuftrag_CPM SET ddBeendetAm = @Beendet, dlAnzVorgBeendet = dlAnzahlVorgaenge WHERE GUIDServiceagreement = @GUIDServiceagreement";

            using (var conn = AkteDbBo.CreateSqlConnection())
            using (var cmd = AkteDbBo.CreateSqlCommand(sql, conn))
            {
                cmd.CommandType = CommandType.Text;

                try
                {
                    // The value is passed unwrapped because the null case has already returned.
                    cmd.Parameters.AddWithValue("@Beendet", maxPeriodenende.Value);
                    cmd.Parameters.AddWithValue("@GUIDServiceagreement", guidServicevereinbarung.ToString());
                    cmd.ExecuteNonQuery();
                    StaticCpm.LogGeneral.Info(string.Format("Servicevereinbarung zum {0:dd.MM.yyyy} beendet.", maxPeriodenende));
                }
                catch (Exception e)
                {
                    StaticCpm.LogGeneral.Error(
                        string.Format(
                            "Fehler beim Speichern des Beendigungs-Datums der Servicevereinbarung mit der Id {0}, Beendigungsdatum: {1}.\r\n{2}",
                            guidServicevereinbarung, maxPeriodenende, sql), e);
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns false only when no row was found; the out values keep their defaults in that
        /// case. Because of the inner join, an agreement without any process row is also reported
        /// as not found.
        /// </summary>
        private static bool GetServiceAgreementInfos(Guid guid, out int idAuftragCPM, out DateTime? neuanlageAm, out DateTime? dtMaxPeriodenEnde, out string vorlagenName)
        {
            idAuftragCPM = 0;
            neuanlageAm = null;
            dtMaxPeriodenEnde = null;
            vorlagenName = "";
            // Sorting descending with TOP 1 picks the latest process period end; SQL Server sorts
            // NULLs last in descending order, so the value is null only when every process lacks
            // one.
            var sql = @"
            SELECT TOP 1 a.idAuftragCPM
                        , ddNeuanlageAm 
                        , ISNULL(a.dcVorlagenName, '') 
                        , av.ddtPeriodenEnde 
                FROM tAuftrag_CPM a INNER JOIN tAuftrag_CPMVorgang av ON a.idAuftragCPM = av.flAuftragCPM
            WHERE a.GUIDServiceagreement = @GUIDServiceagreement 
            ORDER BY av.ddtPeriodenEnde DESC";

            try
            {
                using (var conn = AkteDbBo.CreateSqlConnection())
                using (var cmd = AkteDbBo.CreateSqlCommand(sql, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@GUIDServiceagreement", guid.ToString());

                    using (var dr = cmd.ExecuteReader())
                    {
                        // A missing agreement is a warning, not an exception.
                        if (!dr.Read())
                        {
                            StaticCpm.LogGeneral.Warn(string.Format("Die Servicevereinbarung mit der Id {0} konnte nicht gefunden werden.", guid));
                            return false;
                        }
                        
                        idAuftragCPM = dr.GetInt32(0);

                        if (!dr.IsDBNull(1))
                        {
                            neuanlageAm = dr.GetDateTime(1);
                        }
                                                
                        // ISNULL in the query means this column is never DBNull, so GetString does
                        // not throw here.
                        vorlagenName = dr.GetString(2);

                        // Creation date and period end stay null when the columns are NULL.
                        if (!dr.IsDBNull(3))
                        {
                            dtMaxPeriodenEnde = dr.GetDateTime(3);
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                StaticCpm.LogGeneral.Error(
                    string.Format(
                        "Fehler beim Ermitteln von Informationen zur Servicevereinbarung mit der Id {0}.\r\n{1}\r\n", guid, sql), e);
                throw;
            }

            return true;
        }

        private static string DumpSqlParameters(SqlCommand cmd)
        {
            if (cmd == null)
            {
                return "";
            }

            // An empty collection gives an empty string, so log messages simply end after their
            // prefix.
            if (cmd.Parameters == null || cmd.Parameters.Count == 0)
            {
                return "";
            }

            var result = "";
            foreach (SqlParameter param in cmd.Parameters)
            {
                result = string.Format("{0}\r\n{1} = {2}", result, param.ParameterName, param.Value);
            }

            return result;
        }


    }
    #endregion
}
