/*
 * Builds T-SQL that reads access rights from dbo.BRRecht for one of nine row kinds, pairing a
 * Mitarbeiter, a team or no one with a single Mandant, a Mandantengruppe or no Mandant.
 * GenerateSQL picks a template by typ and then fills three placeholders: the id filter on the
 * Sachgebiet or function-right column, the Mitarbeiter filter bound to the matching Mitarbeiter
 * column, and the selected id column. Every query expects a parameter @Ids holding a
 * comma-separated list of integer ids. It returns Zugriff, IDMitarbeiter, idMandant and the id
 * column.
 */
using System;

namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal class UserRightsReaderAkte : IUserRightsReader
    {
        /// <summary>
        /// Equals the number of typ branches in GenerateSQL, 1 to 9; any other typ yields an empty
        /// string.
        /// </summary>
        public int AnzahlRechtetypen => 9;

#pragma warning disable CA1062 // Validate arguments of public methods

        /// <summary>
        /// Generiert die SQL für die Art der Rechte (typ) in Abhängigkeit, ob Sachgebiet oder Funktionsrecht
        /// </summary>
        public string GenerateSQL(int typ, Static.Rechtearten rechteart)
#pragma warning restore CA1062 // Validate arguments of public methods
        {
            // Sachgebiet filter: keeps rows whose Re_RegId is in @Ids, which the split function
            // turns into rows before each item is cast to INT.
            var whereRechtenummer = @"
		                    AND (br.[Re_RegId] IS NOT NULL)
		                    AND EXISTS (SELECT ids.Id FROM (SELECT CAST(ListItem AS INT) AS Id FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids WHERE ids.Id = br.Re_RegId)";

            // Same filter on Re_RfId, chosen only for Rechtearten.Funktion.
            var whereFunctionRightNumber = @"
		                    AND (br.[Re_RfId] IS NOT NULL)
		                    AND EXISTS (SELECT ids.Id FROM (SELECT CAST(ListItem AS INT) AS Id FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids WHERE ids.Id = br.Re_RfId)";

            var whereRechteart = whereRechtenummer;
            if (rechteart == Static.Rechtearten.Funktion)
            {
                whereRechteart = whereFunctionRightNumber;
            }
            // Restricts rows to Mitarbeiter meeting the listed conditions. #mitid# becomes the
            // column that holds the Mitarbeiter of the current template, so direct rights and team
            // rights are filtered on different columns.
            var whereMit = @"
		                    AND EXISTS (SELECT mit.MitarbeiterId FROM 
                                                  (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId
									   
                    FROM dbo.Person_v4 ps
                               INNER JOIN dbo.Personalie          pl ON pl.Ps_Id = ps.Ps_Id
                               INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id
                               INNER JOIN dbo.Person_Portal       pp ON pp.Ps_Id = ps.Ps_Id
                           WHERE mz.diDeleteFlag = 0                 -- keine Mitarbeiter mit Löschflag
                                   AND ((pp.LoginFlags & 2) > 0)     -- nur Mitarbeiter mit aktivem Portal-Login
                                   AND pp.dlNetworkMemberType = 5) mit 
                                        WHERE mit.MitarbeiterId = #mitid#)";

            // The alias differs by kind, so result readers see either idSachgebiet or idFunktion
            // as the fourth column.
            var idProject = "br.Re_RegId AS idSachgebiet";
            if (rechteart == Static.Rechtearten.Funktion)
            {
                idProject = "br.Re_RfId AS idFunktion";
            }
            var pplmitid = "br.Re_PsIdMa";
            var tmmitid = "tm.TmMit_PsId";
            // Defaults to the direct column; only typ 2, 4 and 8 switch to the team column.
            var mitid = pplmitid;

            // Stays empty for a typ outside 1 to 9, and the Replace calls then return an empty
            // string.
            var sqlBone = "";
            if (typ == 1)
            {
                // Every template maps Re_Zugriff = 2 to 0 and all other values, NULL included, to
                // 1, since a comparison with NULL falls to ELSE. Typ 1 and 6 join Person_V4, so
                // only Mandant ids present there are returned.
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff, br.Re_PsIdMa AS IDMitarbeiter, br.Re_PsIdMaKa AS idMandant, #IdRecht#
                        FROM [dbo].[BRRecht] br
		                INNER JOIN [dbo].[Person_V4] v4 ON v4.[Ps_Id]  = br.[Re_PsIdMaKa]
		                WHERE (br.[Re_PsIdMa] IS NOT NULL) 
		                AND (br.[Re_PsIdMaKa] IS NOT NULL)
                        #whereRechteart#
                        #whereMit#
                        ";
            }
            else if (typ == 2)
            {
                // Team rights: one row for each TeamMitarbeiter entry of the team in Re_TmId, so a
                // team right appears once per member.
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff, tm.TmMit_PsId AS IDMitarbeiter, br.Re_PsIdMaKa AS idMandant, #IdRecht#
	                    FROM [dbo].[TeamMitarbeiter] tm
		                INNER JOIN  [dbo].[BRRecht] br ON tm.[TmMit_TmId] = br.Re_TmId
		                INNER JOIN [dbo].[Person_V4] v4 ON (v4.[Ps_Id] = br.[Re_PsIdMaKa])
		                WHERE (tm.[TmMit_PsId] IS NOT NULL) 
		                AND (br.[Re_PsIdMaKa] IS NOT NULL)
                        #whereRechteart#
                        #whereMit#
                        ";
                mitid = tmmitid;
            }
            else if (typ == 3)
            {
                // Typ 3 and 4 expand a Mandantengruppe through ManMandgruppe into one row per
                // member Mandant.
                sqlBone = @"
	                    SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff, br.Re_PsIdMa AS IDMitarbeiter, mmg.MaGr_PsId AS idMandant, #IdRecht#
		                FROM dbo.BRRecht br
		                INNER JOIN dbo.Mandantengruppe mg ON mg.Mg_Id = br.Re_MgId
		                INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id
		                WHERE (mmg.MaGr_PsId IS NOT NULL)
		                AND (br.Re_PsIdMa IS NOT NULL)
                        #whereRechteart#
                        #whereMit#
                    ";
            }
            else if (typ == 4)
            {
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff, tm.TmMit_PsId AS IDMitarbeiter, mmg.MaGr_PsId AS idMandant, #IdRecht#
		                FROM [dbo].[TeamMitarbeiter] tm
		                INNER JOIN  [dbo].[BRRecht] br ON tm.[TmMit_TmId] = br.Re_TmId
		                INNER JOIN [dbo].[Mandantengruppe] mg ON mg.Mg_Id = br.Re_MgId
		                INNER JOIN [dbo].[ManMandgruppe] mmg ON mmg.MaGr_MgId = mg.Mg_Id
		                WHERE tm.TmMit_PsId IS NOT NULL
		                AND mmg.MaGr_PsId IS NOT NULL
                        #whereRechteart#
                        #whereMit#
                    ";
                mitid = tmmitid;
            }
            else if (typ == 5)
            {
                // Typ 5, 6 and 9 select rows with Re_TmId = 1, report IDMitarbeiter as -1 and have
                // no #whereMit#, so no Mitarbeiter filter applies.
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff, -1 AS IDMitarbeiter, mmg.MaGr_PsId AS idMandant, #IdRecht#
	                	FROM [dbo].[BRRecht] br
		                INNER JOIN dbo.Mandantengruppe mg ON mg.Mg_Id = br.Re_MgId
		                INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id
		                WHERE br.Re_TmId = 1 
		                AND   mmg.MaGr_PsId IS NOT NULL
	                    #whereRechteart#
                    ";
            }
            else if (typ == 6)
            {
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff,  -1 AS IDMitarbeiter, br.[Re_PsIdMaKa] AS idMandant, #IdRecht#
		                FROM [dbo].[BRRecht] br
		                INNER JOIN [dbo].[Person_V4] v4 ON (v4.[Ps_Id] = br.[Re_PsIdMaKa])
		                WHERE (br.[Re_TmId] = 1)
		                AND (br.[Re_PsIdMaKa] IS NOT NULL)
	                    #whereRechteart#
                    ";
            }
            else if (typ == 7)
            {
                // Typ 7 to 9 take rights with no group and a NULL or zero Mandant; NULL is
                // reported as -1, while 0 passes through as 0.
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff,  br.[Re_PsIdMa] AS IDMitarbeiter, ISNULL(br.[Re_PsIdMaKa], -1) AS idMandant, #IdRecht#
	                    FROM [dbo].[BRRecht] br
	                    WHERE (br.[Re_PsIdMa] IS NOT NULL) 
		                AND (ISNULL(br.[Re_PsIdMaKa], 0) = 0)
		                AND (br.Re_MgId IS NULL)
	                    #whereRechteart#
                        #whereMit#
                    ";
            }
            else if (typ == 8)
            {
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff,  tm.[TmMit_PsId] AS IDMitarbeiter, ISNULL(br.[Re_PsIdMaKa], -1) AS idMandant, #IdRecht#
	                    FROM [dbo].[TeamMitarbeiter] tm
	                    INNER JOIN  [dbo].[BRRecht] br ON tm.[TmMit_TmId] = br.Re_TmId
	                    WHERE (tm.[TmMit_PsId] IS NOT NULL) 
		                AND (ISNULL(br.[Re_PsIdMaKa], 0) = 0)
		                AND (br.Re_MgId IS NULL)
                        #whereRechteart#
                        #whereMit#
                    ";
                mitid = tmmitid;
            }
            else if (typ == 9)
            {
                sqlBone = @"
                        SELECT CONVERT(bit, CASE WHEN br.[Re_Zugriff] = 2 THEN 0 ELSE 1 END) AS Zugriff,  -1 AS IDMitarbeiter, ISNULL(br.[Re_PsIdMaKa], -1) AS IdMandant, #IdRecht#
	                    FROM [dbo].[BRRecht] br
	                    WHERE (br.[Re_TmId] = 1)
		                AND (ISNULL(br.[Re_PsIdMaKa], 0) = 0)
		                AND (br.Re_MgId IS NULL)
                        #whereRechteart#
                    ";
            }


            // #mitid# is filled inside whereMit before that text is inserted. In templates without
            // #whereMit#, that Replace changes nothing.
            return sqlBone.Replace("#whereRechteart#", whereRechteart)
                .Replace("#whereMit#", whereMit.Replace("#mitid#", mitid))
                .Replace("#IdRecht#", idProject
                );
        }
    }
}
