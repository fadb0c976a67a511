/*
 * Holds process-wide static state and helpers for the GalreVik task. Messages go to log4net tagged
 * with AutoAufgabeId, and Error and Fatal messages also go to a lazily built Logging instance.
 * GetTenantId fetches the tenant id from PortalInfo and checks that it is a non-empty GUID. Lookup
 * tables translate Sachgebiet ids and function-right ids into a ProjektPos and a domain GUID, and
 * each returned GUID equals what MapProjektPosToAocDomain gives for that ProjektPos, so results
 * can be cached by ProjektPos. AddToSnapshot stores one bit per ProjektPos in an int per Mandant,
 * and GetTimespan formats durations as text.
 */
using Akte.ServerProcesses.Separate.Helper;
using static Akte.ServerProcesses.Separate.Helper.Enums;
using log4net;
using log4net.Util;
using System;
using System.Collections.Generic;
using System.Reflection;
using WAC.Applications.Global.Portal;

namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal static class Static
    {
        #region AO

        /// <summary>
        /// Member order fixes each value: undefined is -1, Anlagenbuchhaltung 0, up to
        /// DorrinexOnline 19; AddToSnapshot uses the value as a bit index, so reordering or
        /// inserting members shifts stored bits.
        /// </summary>
        internal enum ProjektPos
        {
            undefined = -1,
            Anlagenbuchhaltung,
            Bewertung,
            Bescheinigungs_und_Formularwesen,
            Bescheinigungs_und_Formularwesen_Steuern,
            GuE_Feststellungserklaerung,
            Erbschaftsteuer,
            Einkommensteuer,
            Finanzbuchhaltung,
            Grundsteuer,
            Kapitalertragsteuer,
            Kostenrechnung,
            KStGewSt,
            Lohn,
            Lohnsteuerermaessigung,
            Schenkungsteuer,
            Umsatzsteuer,
            Stammdaten,
            OnlineBanking,
            Kanzleiorganisation,
            DorrinexOnline
        }

        /// <summary>
        /// Highest ProjektPos value (DorrinexOnline = 19); must be raised together with the enum
        /// when a member is added.
        /// </summary>
        internal static int MaxProjektPos = 19;

        internal static bool BetaAODomainAccess = false;

        #endregion

        /// <summary>
        /// Backing field for Logging; stays null until that property is first read.
        /// </summary>
        private static Logging _logging;

        /// <summary>
        /// Read again on every access to Log and copied into the log4net context, but handed to the
        /// Logging instance only once, at its creation; set it before Logging is first read,
        /// because later changes reach log4net only.
        /// </summary>
        internal static int AutoAufgabeId { get; set; } = 0;

        #region Logging

        /// <summary>
        /// The log.
        /// </summary>
        internal static ILog Log
        {
            get
            {
                // GlobalContext is process-wide, so every log4net logger in the process sees the
                // current AutoAufgabeId as a property, not only the logger returned here.
                GlobalContext.Properties["AutoAufgabeId"] = AutoAufgabeId;
                // GetCurrentMethod() here is the property getter, so DeclaringType is Static and
                // all messages go to the logger named after this class.
                return LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            }
        }

        internal static Dictionary<Int32, Guid> MandantenGuids;

        internal static Logging Logging
        {
            get
            {
                // Created on first read with AufgabenArt.GalreVik and the AutoAufgabeId current at
                // that moment; later reads reuse the same instance.
                if (_logging == null)
                {
                    _logging = new Logging(AufgabenArt.GalreVik, AutoAufgabeId);
                }

                return _logging;
            }
        }

        /// <summary>
        /// Every message goes to log4net at its own level. Only Error and Fatal are also passed to
        /// Logging.LogEntry, which creates that instance on first use.
        /// </summary>
        internal static void DoLogging(LogLevel logLevel, string msg)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                    Log.Debug(msg);
                    break;

                case LogLevel.Info:
                    Log.Info(msg);
                    break;

                case LogLevel.Warn:
                    Log.Warn(msg);
                    break;

                case LogLevel.Error:
                    Log.Error(msg);
                    break;

                case LogLevel.Fatal:
                    Log.Fatal(msg);
                    break;

                // Levels without a case of their own are logged as Info rather than dropped.
                default:
                    Log.Info(msg);
                    break;
            }

            if (logLevel == LogLevel.Error || logLevel == LogLevel.Fatal)
            {
                Logging.LogEntry(logLevel, msg);
            }
        }

        #endregion

        /// <summary>
        /// Returns true only if PortalInfo delivers a queue id that is non-empty, parses as a GUID
        /// and is not Guid.Empty; each failure is logged as Error and returns false.
        /// </summary>
        internal static bool GetTenantId(out string tenantId)
        {
            // Assigned first so the out parameter is set even when the call throws; on the later
            // checks tenantId keeps the rejected string.
            tenantId = string.Empty;

            try
            {
                tenantId = PortalInfo.GetDefault().GetQueueId();
            }
            catch (Exception e)
            {
                DoLogging(LogLevel.Error, string.Format("Die Tenant-ID konnte nicht ermittelt werden.\r\n{0}", e));
                return false;
            }

            if (string.IsNullOrEmpty(tenantId))
            {
                DoLogging(LogLevel.Error, "Die Tenant-ID konnte nicht ermittelt werden. Die von PortalInfo.GetDefault().GetQueueId() zurückgegebene Tenant-ID ist leer.");
                return false;
            }

            // Parsing serves only as validation: the parsed Guid feeds the Empty check, while the
            // caller receives the original string unchanged.
            if (!Guid.TryParse(tenantId, out var tenantGuid))
            {
                DoLogging(LogLevel.Error, "Die Tenant-ID konnte nicht ermittelt werden. Die von PortalInfo.GetDefault().GetQueueId() zurückgegebene Tenant-ID kann nicht in eine GUID konvertiert werden: " + tenantId);
                return false;
            }

            if (tenantGuid == Guid.Empty)
            {
                DoLogging(LogLevel.Error, "Die Tenant-ID konnte nicht ermittelt werden. Von PortalInfo.GetDefault().GetQueueId() wurde der Wert Guid.Empty zurückgegeben: " + tenantGuid.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Values 3 and 4 are explicit. GenerateSQL in UserRightsReaderAkte tests only for Funktion
        /// and treats any other value as Sachgebiet.
        /// </summary>
        internal enum Rechtearten
        {
            Sachgebiet = 3,
            Funktion = 4
        }

        /// <summary>
        /// Covers every ProjektPos member except undefined, which falls to default and yields null;
        /// a member added to the enum also maps to null until it gets a case here.
        /// </summary>
        internal static Guid? MapProjektPosToAocDomain(ProjektPos projektPos)
        {
            switch (projektPos)
            {
                case ProjektPos.Anlagenbuchhaltung:
                    return new Guid("e33e6f6d-4b1f-4b64-8068-c0e29ca4bb58");
                case ProjektPos.Bewertung:
                    return new Guid("e3004c7a-4b54-4128-896d-ee551f07ff6d");
                case ProjektPos.Bescheinigungs_und_Formularwesen:
                    return new Guid("bd42731f-a71f-40d3-a95d-ed8ec9cb4385");
                case ProjektPos.Bescheinigungs_und_Formularwesen_Steuern:
                    return new Guid("94b83bf6-36b6-4b69-9e53-83aca3c5128a");
                case ProjektPos.GuE_Feststellungserklaerung:
                    return new Guid("19306a0d-66a2-4906-8015-c73563dfa175");
                case ProjektPos.Erbschaftsteuer:
                    return new Guid("fd83d3f6-cac9-49a1-86e1-bc7d5420d2c8");
                case ProjektPos.Einkommensteuer:
                    return new Guid("fca6494c-1786-4c84-8883-a158a28296aa");
                case ProjektPos.Finanzbuchhaltung:
                    return new Guid("5f56f5c0-3a8d-4d46-a310-400c6b67195b");
                case ProjektPos.Grundsteuer:
                    return new Guid("7771871d-225c-4cf7-95fe-debf86f87df0");
                case ProjektPos.Kapitalertragsteuer:
                    return new Guid("170219b5-32ee-4389-8552-928078452061");
                case ProjektPos.Kostenrechnung:
                    return new Guid("7635d182-d09b-4014-b6d0-ecf4e05ac430");
                case ProjektPos.KStGewSt:
                    return new Guid("b2ee81ba-c33c-4296-b772-eb2e45295a08");
                case ProjektPos.Lohn:
                    return new Guid("ac47e4e1-2b33-4756-8d92-5a8b68165440");
                case ProjektPos.Lohnsteuerermaessigung:
                    return new Guid("7dcbf0ef-ae22-4d29-906d-15c4293132a8");
                case ProjektPos.Schenkungsteuer:
                    return new Guid("4bf9c6ad-f493-465a-a1a5-01157d985a35");
                case ProjektPos.Umsatzsteuer:
                    return new Guid("a410fd99-23e9-4130-b41c-78eefe53970d");
                case ProjektPos.Stammdaten:
                    return new Guid("15833fcd-cbcd-4287-b8c5-1aa09c805581");
                case ProjektPos.OnlineBanking:
                    return new Guid("06464976-d152-438b-8798-17e189977a97");
                case ProjektPos.Kanzleiorganisation:
                    return new Guid("d60e256a-da04-4c28-a596-a5be202881a5");
                case ProjektPos.DorrinexOnline:
                    return new Guid("fd2af75f-286e-44e1-b946-80baadf017e2");

                default:
                    return default(Guid?);
            }
        }

        /// <summary>
        /// Mapped die Sachgebiete aus Akte auf die Produkte/Accessmanagement-Id im DorrinexOnline.
        /// </summary>
        /// <param name="additionalProjects">Falls das Recht auf mehr als einen Bereich von AO zugreift, dort werden die weiteren aufgezählt. Bsp. Erbschaftssteuer bestehend aus Schenkungssteuer + Erbschaftsteuer</param>
        /// <param name="projektPos">Kann für das Caching verwendet werden</param>
        internal static Guid? MapSachgebietToAocDomain(int idSachgebiet, out List<ProjektPos> additionalProjects, out ProjektPos projektPos)
        {
            // Both out values are set before the switch, so an unknown id returns null with
            // projektPos undefined and an empty, non-null list.
            additionalProjects = new List<ProjektPos>();
            projektPos = ProjektPos.undefined;

            // Several ids can share one target, e.g. 102, 103, 6497 and 6697 all give KStGewSt,
            // and each returned GUID is the one MapProjektPosToAocDomain gives for the projektPos
            // set here.
            switch (idSachgebiet)
            {
                case 4600:
                    projektPos = ProjektPos.Anlagenbuchhaltung;
                    return new Guid("e33e6f6d-4b1f-4b64-8068-c0e29ca4bb58");

                case 7600:
                    projektPos = ProjektPos.Bewertung;
                    return new Guid("e3004c7a-4b54-4128-896d-ee551f07ff6d");

                case 6797:
                    projektPos = ProjektPos.GuE_Feststellungserklaerung;
                    return new Guid("19306a0d-66a2-4906-8015-c73563dfa175");

                case 2005:
                    projektPos = ProjektPos.Erbschaftsteuer;
                    return new Guid("fd83d3f6-cac9-49a1-86e1-bc7d5420d2c8");

                case 2006:
                    projektPos = ProjektPos.Schenkungsteuer;
                    return new Guid("4bf9c6ad-f493-465a-a1a5-01157d985a35");

                // A leading zero has no meaning in C# integer literals, so 0104 is the value 104;
                // likewise 0111 and 0101 below are 111 and 101.
                case 0104: // ESt komb.
                case 6197:
                    projektPos = ProjektPos.Einkommensteuer;
                    return new Guid("fca6494c-1786-4c84-8883-a158a28296aa");

                case 3500:
                    projektPos = ProjektPos.Finanzbuchhaltung;
                    return new Guid("5f56f5c0-3a8d-4d46-a310-400c6b67195b");

                case 2002:
                    projektPos = ProjektPos.Grundsteuer;
                    return new Guid("7771871d-225c-4cf7-95fe-debf86f87df0");

                case 0111:          // ESt Vorsorge komb.
                case 659901:        // KapSt
                    projektPos = ProjektPos.Kapitalertragsteuer;
                    return new Guid("170219b5-32ee-4389-8552-928078452061");

                case 4100:
                    projektPos = ProjektPos.Kostenrechnung;
                    return new Guid("7635d182-d09b-4014-b6d0-ecf4e05ac430");

                case 2001:
                    projektPos = ProjektPos.Lohn;
                    return new Guid("ac47e4e1-2b33-4756-8d92-5a8b68165440");

                case 6299:
                    projektPos = ProjektPos.Lohnsteuerermaessigung;
                    return new Guid("7dcbf0ef-ae22-4d29-906d-15c4293132a8");

                case 0101: // USt komb.
                case 6897:
                    projektPos = ProjektPos.Umsatzsteuer;
                    return new Guid("a410fd99-23e9-4130-b41c-78eefe53970d");

                case 27:
                    projektPos = ProjektPos.Stammdaten;
                    return new Guid("15833fcd-cbcd-4287-b8c5-1aa09c805581");

                case 700004:
                    projektPos = ProjektPos.Kanzleiorganisation;
                    return new Guid("d60e256a-da04-4c28-a596-a5be202881a5");

                case 102: // KSt
                case 103: // GewSt
                case 6497: // KSt StLA
                case 6697:// KSt GewSt         
                    projektPos = ProjektPos.KStGewSt;
                    return new Guid("b2ee81ba-c33c-4296-b772-eb2e45295a08");

                // Only 113 and 1200 fill additionalProjects. 113 returns Erbschaftsteuer with
                // Schenkungsteuer as extra, and 1200 returns the _Steuern form project with
                // Bescheinigungs_und_Formularwesen as extra.
                case 113: // Erb-, Schenkungssteuer
                    additionalProjects.Add(ProjektPos.Schenkungsteuer);
                    projektPos = ProjektPos.Erbschaftsteuer;
                    return new Guid("fd83d3f6-cac9-49a1-86e1-bc7d5420d2c8");
                case 1200: // Begleitbogen
                    additionalProjects.Add(ProjektPos.Bescheinigungs_und_Formularwesen);
                    projektPos = ProjektPos.Bescheinigungs_und_Formularwesen_Steuern;
                    return new Guid("94b83bf6-36b6-4b69-9e53-83aca3c5128a");

                default:

                    return default(Guid?);
            }
        }

        /// <summary>
        /// Mapped die Funktionsrechte aus dem Akte Recht im DorrinexOnline.
        /// </summary>
        internal static Guid? MapFunctionRightToAocDomain(int idFunctionRight, out ProjektPos projektPos)
        {
            // Set first so unmatched ids return null with projektPos undefined; only the two
            // function-right constants below are recognised.
            projektPos = ProjektPos.undefined;

            switch (idFunctionRight)
            {
                case FunctionRightDorrinexOnline:
                    projektPos = ProjektPos.DorrinexOnline;
                    return new Guid("fd2af75f-286e-44e1-b946-80baadf017e2");

                case FunctionRightOnlineBanking:
                    projektPos = ProjektPos.OnlineBanking;
                    return new Guid("06464976-d152-438b-8798-17e189977a97");
                    
                default:
                    return default(Guid?);
            }
        }

        /// <summary>
        /// Hours and minutes are the TimeSpan components, so days are dropped. Once a larger unit
        /// is printed, smaller ones follow even if zero: 1 h 0 min 3 s. Below 5 s the milliseconds
        /// are appended, e.g. 2.340 s gives "2 s 340 ms".
        /// </summary>
        internal static string GetTimespan(System.TimeSpan ts)
        {
            string strZeit = "";

            if (ts.Hours > 0)
            {
                strZeit = string.Format("{0} h ", ts.Hours);
            }

            if (!string.IsNullOrEmpty(strZeit) || ts.Minutes > 0)
            {
                strZeit += string.Format("{0} min ", ts.Minutes);
            }

            if (!string.IsNullOrEmpty(strZeit) || ts.Seconds > 0)
            {
                strZeit += string.Format("{0} s ", ts.Seconds);
            }

            // Checks components, not total duration: a zero span gives "0 ms", while 1 min 2 s
            // gives "1 min 2 s " without milliseconds because Minutes is not zero.
            if (ts.Hours == 0 && ts.Minutes == 0 && ts.Seconds < 5)
            {
                strZeit += string.Format("{0} ms", ts.Milliseconds);
            }

            // Ends with a trailing space unless milliseconds were appended, e.g. 7 s gives "7 s ".
            return strZeit;
        }

        /// <summary>
        /// Case labels in MapFunctionRightToAocDomain; changing a value changes which
        /// function-right id maps to DorrinexOnline or OnlineBanking.
        /// </summary>
        internal const int FunctionRightDorrinexOnline = 90;
        internal const int FunctionRightOnlineBanking = 111;

        /// <summary>
        /// Keeps one int per Mandant in which bit n stands for the ProjektPos with value n.
        /// Granting sets the bit and denying clears it, so repeated calls for the same pair just
        /// overwrite that bit.
        /// </summary>
        internal static void AddToSnapshot(Dictionary<int, int> snapshot, int idMandant, ProjektPos projektPos, bool accessGranted)
        {
            // A null dictionary or a Mandant id of 0 is ignored without any change.
            if (snapshot == null || idMandant == 0)
            {
                return;
            }

            // A Mandant seen for the first time starts at 1, so bit 0 (Anlagenbuchhaltung) is
            // already set before this call's bit is applied.
            if (!snapshot.TryGetValue(idMandant, out var projektPosWert))
            {
                projektPosWert = 1;  // im Fehlerfall kann SBS dann wenigstens noch ein ai1 erstellen, mindestens ist es besser als Zugriff auf nichts
                snapshot.Add(idMandant, projektPosWert);
            }

            // Example: Einkommensteuer is 6, so the mask is 64. Granting on a new entry gives 1 |
            // 64 = 65, and denying afterwards gives 65 & ~64 = 1.
            var bitPosition = 1 << (int)projektPos;

            if (accessGranted)
            {
                projektPosWert = projektPosWert | bitPosition;
            }
            else
            {
                projektPosWert = (projektPosWert) & (~bitPosition);
            }

            // Written back because the int from TryGetValue is a copy; changing it alone would not
            // alter the dictionary.
            snapshot[idMandant] = projektPosWert;
        }
    }
}
