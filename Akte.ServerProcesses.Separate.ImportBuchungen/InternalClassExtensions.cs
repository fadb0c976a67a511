/*
 * Extension methods used by BoImport: a label for the tenant kind, writing the Displayed and
 * Imported statuses of a message, and making the GDPdU copy of an imported message. The status and
 * copy methods do nothing for messages of the wrong interface or for messages not yet processed.
 */
using System;
using WAC.Applications.Global.Portal;
using WAC.Applications.Portal.Conversation;
using WAC.Business.RConnect.Base;
using WAC.Business.ReWe.GDPdU.Daten;
using RConnect.Definitions;
using static Akte.ServerProcesses.Separate.Helper.Enums;

namespace Akte.ServerProcesses.Separate.ImportBuchungen
{
    internal static class InternalClassExtensions
    {
        /// <summary>
        /// Returns "Kanzlei" for a firm tenant and "Mandant" otherwise; a null tenant gives null,
        /// which interpolated log lines print as empty.
        /// </summary>
        internal static string MandantKanzlei(this IMandant mandant)
        {
            if (mandant == null) return null;
            return !mandant.IsKanzlei() ? "Mandant" : "Kanzlei";
        }


        /// <summary>
        /// Setzt die Stati <code>Imported</code> und <code>Displayed</code> auf  der Nachricht. 
        /// </summary>
        /// <param name="nachricht">die Rückbuchungs-Nachricht</param>
        /// <param name="idMandant">StGbMandant_Id des Mitarbeiters</param>
        /// <param name="idMitarbeiter">StGbUser_Id des Mitarbeiters</param>
        internal static void SetMessageStati(this IPortalNachrichtRueckBuchungen nachricht, int idMandant, int idMitarbeiter)
        {
            // A message without message info has no type or id to attach statuses to, so it is
            // left alone.
            if (!(nachricht is IPortalNachrichtMessageInfo mnachricht)) return;
            var msgType = mnachricht.MsgType;
            var idMsg = mnachricht.MessageId.ToString();
            // Displayed is written before Imported, and each call takes its own DateTime.Now.
            MessageStati.SetStatus(msgType, idMsg,
                idMandant, idMitarbeiter,
                NachrichtenStati.Displayed, DateTime.Now);

            MessageStati.SetStatus(msgType, idMsg, 
                idMandant, idMitarbeiter,
                NachrichtenStati.Imported, DateTime.Now);
        }

        /// <summary>
        /// Führt die GDPdU-Sicherung aus.
        /// (Extension Method)
        /// </summary>
        /// <param name="nachricht">die Rückbuchungsnachricht</param>
        /// <param name="idMandant">StGbMandant_Id des Mitarbeiters</param>
        internal static void GdPdUSicherung(this IPortalNachrichtRueckBuchungen nachricht, int idMandant)
        {
            // Only processed messages are copied; BoImport calls this right after SetMessageStati.
            if (!nachricht.IsVerarbeitet) return;

            // Any exception is logged as fatal but not rethrown, so a failed copy neither undoes
            // nor stops the import of the message.
            try
            {
                GdpduDokumente.GdpduNachrichtKopierenSilent(nachricht, idMandant);
            }
            catch (ApplicationException ex)
            {
                Static.Log.Error(ex);
                Static.Logging.LogEntry(LogLevel.Fatal, ex.Message);
            }
            catch (Exception ex)
            {
                Static.Log.Error(ex);
                Static.Logging.LogEntry(LogLevel.Fatal, ex.Message);
            }
        } // GdPdUSicherung
    } // InternalClassExtensions
} // namespace Akte.ServerProcesses.Separate.ImportBuchungen
