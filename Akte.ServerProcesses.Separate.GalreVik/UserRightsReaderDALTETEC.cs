/*
 * Builds the text of one of fourteen SQL Server SELECT statements that read user permissions from
 * SYSt_Permission and its principal and securable tables, choosing the statement by a numeric
 * right type and a right kind. Every variant returns the same four columns in the same order:
 * Zugriff, IDMitarbeiter, idMandant and idSachgebiet. A column that a variant does not resolve
 * holds -1, so all results share one row shape. The class keeps no state and GenerateSQL only
 * builds text; the variants that reference @Ids need whoever runs them to bind that parameter as a
 * comma-separated list of integers.
 */
using System;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace Akte.ServerProcesses.Separate.GalreVik
{
    /// <summary>
    /// Für Speziallösung: Rechte der Benutzer aus den Rechteverwaltung auslesen.
    /// </summary>
    class UserRightsReaderDALTETEC : IUserRightsReader
    {
        /// <summary>
        /// Anzahl der Rechtetypen (im Dokument "JsonSchemaBeschreibung_für_Rechte-Sachgebiet" im Team-Laufwerk: Integration / Dorrinex-Online-Portal / Technische Entscheidungen)
        /// </summary>
        public int AnzahlRechtetypen => 14;

        /// <summary>
        /// Erstellt das SQL-Statement, welches die Benutzungsrechte für den Benutzer, abhängig vom angegebenen Recht, liefert.
        /// </summary>
        /// <param name="typ">Der angegebenen Rechtetyp.</param>
        /// <param name="rechteart">Die Rechteart (Sachgebiet, Funktion)</param>
        /// <returns>Der erstellte SQL-String</returns>
        /// <remarks>Im Beispiel für DALTETEC.</remarks>
        public string GenerateSQL(int typ, Static.Rechtearten rechteart)
        {
            // The kind decides two lookup keys. sachgebieteTyp is compared with the DisplayNameKey
            // of the securable category (secc) in types 1 to 7 and 13, which pick individual
            // securables of that category through @Ids and report the matched id as idSachgebiet.
            // securablesTyp is compared with the DisplayNameKey of the securable itself (sec) in
            // types 8 to 12 and 14, which never read @Ids and report idSachgebiet as -1. Both keys
            // come from fixed literals, so the SQL text varies only with typ and rechteart.
            string sachgebieteTyp, securablesTyp; // Die Rechteartbezeichnung, abhängig von der angegebenen Rechteart.
            // Only Rechtearten.Sachgebiet picks the first pair of keys; every other value of the
            // enumeration falls to the else branch. Example: typ 1 with Sachgebiet filters on
            // secc.DisplayNameKey = 'kategorie_Sachgebiet', while typ 1 with any other kind
            // filters on 'kategorie_FunktionFirma'.
            if (rechteart == Static.Rechtearten.Sachgebiet)
            {
                // Category key matched by the @Ids-based types 1 to 7 and 13 when the kind is
                // Sachgebiet.
                sachgebieteTyp = "kategorie_Sachgebiet";
                // Securable key matched by types 8 to 12 and 14 when the kind is Sachgebiet.
                securablesTyp = "securable_Sachgebiete";
            }
            else
            {
                // Keys used for every kind other than Sachgebiet; with typ 8, for instance, the
                // statement then filters on sec.DisplayNameKey = 'securable_Firmenfunktionen'.
                sachgebieteTyp = "kategorie_FunktionFirma"; //->Firmenfunktionen
                // This must name a securable, not a category, because the branches that read
                // securablesTyp compare it with sec.DisplayNameKey.
                securablesTyp = "securable_Firmenfunktionen";
            }

            // Stays empty and is returned unchanged when typ is outside 1 to 14, including 0 and
            // negative values, so an unknown type yields an empty string that holds no statement
            // rather than an exception. AnzahlRechtetypen reports 14, which matches the highest
            // type handled here.
            string sqlstr = "";

            // The branches test typ in ascending order and share no code; each one assigns a
            // complete statement. Two parts repeat across them. The Zugriff column turns
            // SYS_CheckNoZugriff into a bit: a result of 1 gives Zugriff 0, and any other result,
            // NULL included, gives 1. The EXISTS block near the end of twelve branches keeps only
            // users whose Ps_Id appears in Person_v4 joined with Personalie, Mitarbeiter_Zeit_v4
            // with diDeleteFlag 0, and Person_Portal with the bit of value 2 set in LoginFlags and
            // dlNetworkMemberType 5. Changing that rule means editing all twelve copies.
            if (typ == 1)
            {//Berechtigte Benutzer in Gruppen

                // Type 1 reads permissions granted directly to a user principal, one whose Ps_Id
                // is neither NULL nor 0. The scope's ResourceId must equal a person id converted
                // by SYS_ConvertIntToUniqueidentifier and taken from the mand derived table. That
                // table holds the distinct Ps_Id of Akten rows with Akt_Papierkorb 0 and
                // AVN_Aktentyp other than 8 that are either IsDefault = 1 or counted because the
                // InfoSetupTyp setting is not 1. Example: with InfoSetupTyp '1' only IsDefault
                // rows count, and with '2' all qualifying rows do. If the setting is missing, the
                // comparison is NULL and again only IsDefault rows count.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "                        FROM dbo.SYSt_Permission per\n" +
                         "                        INNER JOIN dbo.SYSt_Principal mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(mit.Ps_Id, 0) <> 0 /*Benutzer*/\n" +
                         "                        INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandant*/\n" +
                         "                        INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t                        WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR (SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t                        mand ON mand.pmand = scopes.ResourceId\n" +
                         "                        INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "                        INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                        INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "                        WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "\t                    \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                        ";
            }
            else if (typ == 2)
            {//Nicht berechtigte Benutzer in Gruppen

                // Type 2 uses the same scope and @Ids matching as type 1, but the permission is
                // held by a group principal (Tm_Id neither NULL nor 0) other than the one keyed
                // 'principal_All_Users'. That group is expanded to its members through
                // SYSt_PrincipalGroup, and IDMitarbeiter is each member's Ps_Id. A user in two
                // groups that both hold the permission gets two rows. If no 'principal_All_Users'
                // principal exists, the scalar subquery yields NULL, the <> test is never true,
                // and the branch returns no rows. More than one such principal makes SQL Server
                // raise an error.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "\t                        FROM dbo.SYSt_Permission per\n" +
                         "\t                        INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppenmitglieder*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandant*/\n" +
                         "\t                        INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t\t                        WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR(SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t\t                        mand ON mand.pmand = scopes.ResourceId\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                            INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                        WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                            \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                        ";
            }
            else if (typ == 3)
            {//Berechtigte Benutzer in Mandanten

                // Type 3 reads direct user permissions as in type 1, but the scope's ResourceId is
                // a Mandantengruppe id run through SYS_ConvertIntToUniqueidentifier. The group is
                // expanded through ManMandgruppe, and each member person must also be listed in
                // tTempMandantenBrowser, whose idPerson becomes idMandant. One permission on a
                // group of three listed persons therefore yields three rows for each matching @Ids
                // item. The Akten and InfoSetupTyp filter of type 1 does not apply here; which
                // persons count depends only on what tTempMandantenBrowser holds when the
                // statement runs.
                sqlstr = "\n" +
                         "\t                    SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(mit.Ps_Id, 0) <> 0 /*Benutzer*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandantengruppe (Verweis)*/\n" +
                         "\t                            INNER JOIN dbo.Mandantengruppe mg ON dbo.SYS_ConvertIntToUniqueidentifier(mg.Mg_Id) = scopes.ResourceId /*Mandatengruppe*/\n" +
                         "\t                            INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id /*Gruppenmitglieder*/\n" +
                         "\t                            INNER JOIN dbo.tTempMandantenBrowser mand ON mand.idPerson = mmg.MaGr_PsId\t\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                                INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                            WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                            ";
            }
            else if (typ == 4)
            {//Nicht berechtigte Benutzer in Mandanten

                // Type 4 combines the group-principal expansion of type 2 with the Mandantengruppe
                // expansion of type 3, so the rows multiply twice. Example: a group of two users
                // holding a permission on a Mandantengruppe of three persons listed in
                // tTempMandantenBrowser gives 2 × 3 = 6 rows for each matching @Ids item. The
                // 'principal_All_Users' exclusion behaves as in type 2: a missing principal gives
                // no rows, and a duplicated one gives an error.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppemitglieder*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandantengruppe (Verweis)*/\n" +
                         "\t                            INNER JOIN dbo.Mandantengruppe mg ON dbo.SYS_ConvertIntToUniqueidentifier(mg.Mg_Id) = scopes.ResourceId /*Mandantengruppe*/\n" +
                         "\t                            INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id /*Gruppenmitglieder*/\n" +
                         "\t                            INNER JOIN dbo.tTempMandantenBrowser mand ON mand.idPerson = mmg.MaGr_PsId /*Mandant*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                                INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                            WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 5)
            {//Alle Benutzer

                // Type 5 reads direct user permissions whose scope is exactly the securable keyed
                // 'securable_AlleAkten'. The scope is checked in the ON clause of the first join,
                // and no scope table is joined, so no Mandant is resolved and idMandant is -1. If
                // that securable is missing, the subquery yields NULL, the equality never holds,
                // and no rows come back. Each row still carries the matched @Ids item as
                // idSachgebiet.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, -1 AS idMandant, ids.Id AS idSachgebiet\n" +
                         "\t                        FROM dbo.SYSt_Permission per\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id AND per.Scope_SYSt_Securable_Id = (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten')\n" +
                         "\t                        INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_Principal mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(mit.Ps_Id, 0) <> 0 /*Benutzer*/\n" +
                         "                            INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                        WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                            \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n\n" +
                         "                    ";
            }
            else if (typ == 6)
            {//Alle Benutzer in Mandanten

                // Type 6 keeps only permissions held by the principal keyed 'principal_All_Users',
                // which also needs a Tm_Id that is neither NULL nor 0. The scope must be a
                // Mandantengruppe, expanded through ManMandgruppe and tTempMandantenBrowser as in
                // type 3. No single user is joined, so IDMitarbeiter is -1 and the EXISTS user
                // filter is absent. Each row states whether that shared principal has access for
                // one listed person and one matching @Ids item.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, -1 AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "\t                        INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id = (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users')\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandantengruppe (Verweis)*/\n" +
                         "\t                        INNER JOIN dbo.Mandantengruppe mg ON dbo.SYS_ConvertIntToUniqueidentifier(mg.Mg_Id) = scopes.ResourceId /*Mandantengruppe*/\n" +
                         "\t                        INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id /*Gruppenmitglieder*/\n" +
                         "\t                        INNER JOIN dbo.tTempMandantenBrowser mand ON mand.idPerson = mmg.MaGr_PsId /*Mandant*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                            INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                        WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                    ";
            }
            else if (typ == 7)
            {//*ALLE** Benutzer in Mandanten

                // Type 7 keeps the 'principal_All_Users' filter of type 6 but resolves the scope
                // to a single person through the Akten-based mand table of type 1. idMandant
                // therefore depends on Akten rows and the InfoSetupTyp setting rather than on
                // tTempMandantenBrowser. As in type 6, no user is joined, IDMitarbeiter is -1 and
                // no EXISTS filter applies. An InfoSetupTyp value that cannot be cast to SMALLINT
                // makes the statement fail here and in every other branch that uses this subquery.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, -1 AS IDMitarbeiter, mand.idPerson AS idMandant, ids.Id AS idSachgebiet\n" +
                         "\t                        FROM dbo.SYSt_Permission per\n" +
                         "\t                        INNER JOIN dbo.SYSt_Principal p ON p.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(p.Tm_Id, 0) <> 0 AND p.SYSt_Principal_Id = (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users')\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  /*Mandant*/\n" +
                         "\t                        INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t\t                        WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR (SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t\t                        mand ON mand.pmand = scopes.ResourceId\n" +
                         "\t                        INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                        INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "\t                        INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "\t                        WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                         ";
            }
            else if (typ == 8)
            {//Beteiligte Benutzer in Gruppen

                // Type 8 reads direct user permissions on the securable whose own DisplayNameKey
                // equals securablesTyp, for example 'securable_Sachgebiete' when the kind is
                // Sachgebiet. The scope is a person from the Akten-based mand table. @Ids is not
                // referenced, so idSachgebiet is -1 and any value bound to @Ids has no effect. The
                // extra inner join to Person_v4 drops principals whose Ps_Id has no Person_v4 row.
                // secc is only joined, never filtered, so it only requires the securable to have a
                // category row.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.idPerson AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM  dbo.SYSt_Permission per \n" +
                         "                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id\n" +
                         "                            INNER JOIN dbo.SYSt_Securable scope ON scope.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id\n" +
                         "                            INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t                            WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR (SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t                            mand ON mand.pmand = scope.ResourceId\n" +
                         "                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id\n" +
                         "                            INNER JOIN dbo.SYSt_Principal mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(mit.Ps_Id, 0) <> 0 \n" +
                         "                            INNER JOIN dbo.Person_v4 M ON  M.Ps_Id = mit.Ps_Id\n" +
                         "                            WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                            \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 9)
            {//Alle Benutzer mit entsprechendem Recht

                // Type 9 reads permissions on the securablesTyp securable whose scope is
                // 'securable_AlleAkten', tested in the WHERE clause. Both idMandant and
                // idSachgebiet are -1, so each row stands for one user. The principal comes from a
                // derived table that joins SYSt_Principal with Person_v4, so principals whose
                // Ps_Id finds no Person_v4 row drop out. Here secc is joined on the scope's
                // category instead of the securable's, and is not filtered further.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, -1 AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM  dbo.SYSt_Permission per \n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scope ON scope.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = scope.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "\t                            INNER JOIN (SELECT p.SYSt_Principal_Id, p.Ps_Id AS p_Ps_id, mit.Ps_Id AS Ps_Id, mit.Ps_KurzName FROM dbo.SYSt_Principal p INNER JOIN dbo.Person_v4 mit ON mit.Ps_Id = p.Ps_Id) mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id\n" +
                         "\t                            WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                                AND scope.SYSt_Securable_Id = (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten')\n" +
                         "\t                            \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 10)
            {//Alle Benutzer in Mandanten mit entsprechendem Recht

                // Type 10 uses the same principal and securable lookup as type 9, but the scope
                // must be a Mandantengruppe expanded through ManMandgruppe and
                // tTempMandantenBrowser. idMandant is therefore filled, and each permission yields
                // one row per listed member person. As in type 9, secc hangs off the scope's
                // category and only requires that row to exist.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.IdPerson AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM  dbo.SYSt_Permission per \n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scope ON scope.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id\n" +
                         "\t                            INNER JOIN dbo.Mandantengruppe mg ON dbo.SYS_ConvertIntToUniqueidentifier(mg.Mg_Id) = scope.ResourceId /*Mandatengruppe*/\n" +
                         "\t                            INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id /*Gruppenmitglieder*/\n" +
                         "\t                            INNER JOIN dbo.tTempMandantenBrowser mand ON mand.idPerson = mmg.MaGr_PsId\t\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = scope.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "\t                            INNER JOIN (SELECT p.SYSt_Principal_Id, p.Ps_Id AS p_Ps_id, mit.Ps_Id AS Ps_Id, mit.Ps_KurzName FROM dbo.SYSt_Principal p INNER JOIN dbo.Person_v4 mit ON mit.Ps_Id = p.Ps_Id) mit ON mit.SYSt_Principal_Id = per.SYSt_Principal_Id\n" +
                         "\t                            WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 11)
            {//Berechtigte Benutzer in Gruppen

                // Type 11 applies the group-principal expansion of type 2 to the securablesTyp
                // securable. It accepts any scope except 'securable_AlleAkten' and resolves that
                // scope to a person through the Akten-based mand table. If the
                // 'securable_AlleAkten' lookup finds nothing, the <> test against NULL is never
                // true and the branch returns no rows, in the same way as a missing
                // 'principal_All_Users' principal. idSachgebiet is -1 because @Ids is not used.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.IdPerson AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppemitglieder*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  AND per.Scope_SYSt_Securable_Id <> (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten') /*Mandantengruppe (Verweis)*/\n" +
                         "\t                            INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t\t                            WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR (SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t\t                            mand ON mand.pmand = scopes.ResourceId\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "\t                            WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 12)
            {//Berechtigte Benutzer in Mandanten

                // Type 12 works like type 11, but the scope is a Mandantengruppe whose
                // ManMandgruppe members are kept only if the Akten-based mand table lists them,
                // instead of tTempMandantenBrowser as in types 3, 4, 6 and 10. Example: a group of
                // two users holds the permission on a Mandantengruppe of three persons, and one
                // person has only IsDefault = 0 files while InfoSetupTyp is 1. Assuming the other
                // two persons have qualifying files, the result is 2 × 2 = 4 rows.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, mand.IdPerson AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppemitglieder*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  AND per.Scope_SYSt_Securable_Id <> (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten') /*Mandantengruppe (Verweis)*/\n" +
                         "\t                            INNER JOIN dbo.Mandantengruppe mg ON dbo.SYS_ConvertIntToUniqueidentifier(mg.Mg_Id) = scopes.ResourceId /*Mandatengruppe*/\n" +
                         "\t                            INNER JOIN dbo.ManMandgruppe mmg ON mmg.MaGr_MgId = mg.Mg_Id /*Gruppenmitglieder*/\n" +
                         "\t                            INNER JOIN (SELECT DISTINCT dbo.SYS_ConvertIntToUniqueidentifier(akt.Ps_Id) AS pmand, akt.Ps_Id AS idPerson FROM dbo.Akten akt INNER JOIN dbo.Aktenvorlagen_Namen avn ON avn.AVN_Id = akt.AVN_Id\n\t\t\t\t                            WHERE avn.AVN_Aktentyp <> 8 AND akt.Akt_Papierkorb = 0 AND (akt.IsDefault = 1 OR (SELECT CAST(e.Ein_String AS SMALLINT) FROM dbo.Einstellungen e WHERE e.Ein_Schluessel = 'InfoSetupTyp') <> '1')) \n\t\t\t\t                            mand ON mand.idPerson = mmg.MaGr_PsId\n" +
                         "\t                            INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "\t                            INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                                WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 13)
            {//Berechtigte Benutzer in Gruppen mit speziellem Sachgebiet (Mandantenunabhängig)

                // Type 13 uses group-principal expansion with the scope fixed to
                // 'securable_AlleAkten', so no Mandant is resolved and idMandant is -1. Securables
                // are picked from the sachgebieteTyp category by @Ids, so idSachgebiet carries the
                // matched list item. Each list item is cast to INT before conversion, and an item
                // that cannot be converted makes the whole statement fail.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, -1 AS idMandant, ids.id AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "                                INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "                                INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppemitglieder*/\n" +
                         "                                INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "                                INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  AND per.Scope_SYSt_Securable_Id = (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten') /*Mandantengruppe (Verweis)*/\n" +
                         "                                INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "                                INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                                INNER JOIN (SELECT CAST(ListItem AS INT) AS Id, dbo.SYS_ConvertIntToUniqueidentifier(CAST(ListItem AS INT)) AS RessourceId FROM dbo.REf_SplitMaxDelimitedListIntoTable(@Ids, ',')) ids ON ids.RessourceId = sec.ResourceId\n" +
                         "                                WHERE secc.DisplayNameKey = '" + sachgebieteTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }
            else if (typ == 14)
            {//Berechtigte Benutzer in Mandanten mit speziellem Sachgebiet (Mandantenunabhängig)

                // Type 14 uses the same group expansion and 'securable_AlleAkten' scope as type
                // 13, but the securable is the one keyed securablesTyp and @Ids is not referenced.
                // Both idMandant and idSachgebiet are therefore -1, and each row names only a user
                // and whether access is granted. A user in several qualifying groups appears once
                // per group, because the outer SELECT has no DISTINCT.
                sqlstr = "\n" +
                         "                        SELECT CONVERT(BIT, CASE WHEN dbo.SYS_CheckNoZugriff(per.[Permissions], per.Kind) = 1 THEN 0 ELSE 1 END) AS Zugriff, mit.Ps_Id AS IDMitarbeiter, -1 AS idMandant, -1 AS idSachgebiet\n" +
                         "                            FROM dbo.SYSt_Permission per\n" +
                         "                                INNER JOIN dbo.SYSt_Principal pr ON pr.SYSt_Principal_Id = per.SYSt_Principal_Id AND ISNULL(pr.Tm_Id, 0) <> 0 AND pr.SYSt_Principal_Id <> (SELECT syst_Principal_Id FROM dbo.SYSt_Principal WHERE DisplayNameKey = 'principal_All_Users') /*Benutzergruppe*/\n" +
                         "                                INNER JOIN dbo.SYSt_PrincipalGroup prg ON prg.Parent_SYSt_Principal_Id = pr.SYSt_Principal_Id /*Gruppemitglieder*/\n" +
                         "                                INNER JOIN dbo.SYSt_Principal Mit ON Mit.SYSt_Principal_Id = prg.Child_SYSt_Principal_Id /*Benutzer*/\n" +
                         "                                INNER JOIN dbo.SYSt_Securable scopes ON scopes.SYSt_Securable_Id = per.Scope_SYSt_Securable_Id  AND per.Scope_SYSt_Securable_Id = (SELECT SYSt_Securable_Id FROM dbo.SYSt_Securable WHERE DisplayNameKey = 'securable_AlleAkten') /*Mandantengruppe (Verweis)*/\n" +
                         "                                INNER JOIN dbo.SYSt_Securable sec ON sec.SYSt_Securable_Id = per.SYSt_Securable_Id /*Funktion*/\n" +
                         "                                INNER JOIN dbo.SYSt_SecurableCategory secc ON secc.SYSt_SecurableCategory_Id = sec.SYSt_SecurableCategory_Id /*Kategorie*/\n" +
                         "                                WHERE sec.DisplayNameKey = '" + securablesTyp + "'\n" +
                         "                                \n\t\t                    AND EXISTS (SELECT m.MitarbeiterId FROM (SELECT DISTINCT ps.Ps_Id AS MitarbeiterId, ps.Ps_Nr AS MitarbeiterNr, ISNULL(pp.Ps_GUID, '') AS NetworkMemberId\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   FROM dbo.Person_v4 ps INNER JOIN dbo.Personalie pl ON pl.Ps_Id = ps.Ps_Id\n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Mitarbeiter_Zeit_v4 mz ON mz.Pl_Id = pl.Pl_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   INNER JOIN dbo.Person_Portal pp ON pp.Ps_Id = ps.Ps_Id \n" +
                         "\t\t\t\t\t\t\t\t\t\t\t\t   WHERE mz.diDeleteFlag = 0 AND ((pp.LoginFlags & 2) > 0) AND pp.dlNetworkMemberType = 5) m \n" +
                         "                                                   WHERE m.MitarbeiterId = mit.Ps_Id)\n" +
                         "                    ";
            }


            // Returns the statement for the matched typ, or the empty string from the initial
            // assignment. The leading newline and indentation tabs are plain whitespace to SQL
            // Server. The only placeholder left to bind at execution is @Ids, and it appears only
            // in types 1 to 7 and 13.
            return sqlstr;
        }
    }
}
