// Stand-in for the maker's business library RConnect.Definitions (clients, portal messages, financial
// accounting) and the namespaces the code imports from it.
using System;
using System.Collections.Generic;
using Akte.Stubs;
using RConnect.Definitions.Enums;

namespace RConnect.Definitions
{
    public interface IBOLibrary : IDisposable
    {
        IMandant GetMandantById(int idMandant);
        IMandant GetMandant(int mandantNr, bool isKanzlei);
        PortalNachrichtenVerwaltung GetPortalNachrichtenVerwaltung();
        PortalInformation GetPortalInformation();
    }

    public interface IMandant : IDisposable
    {
        int MandantNr { get; }
        int MandantId { get; }
        bool IsKanzlei();
        object GetProject(ProjektSachgebiet sachgebiet, int nr);
    }

    public static class ResourceConnection
    {
        public enum ConnectionType { Akte, DorrinexReWe }

        public static ConnectionType? CurrentConnectionType { get; set; }

        /// <summary>The business library over the database of the data folder.</summary>
        public static IBOLibrary ConnectToLibrary(ConnectionType type, string user, string password, DatabaseInformation database, OpenMode mode)
        {
            StubSettings.DataPath = database.LogicalPath;
            CurrentConnectionType = type;
            return new BOLibrary();
        }

        public static IBOLibrary ConnectToLibrary() => ConnectToLibrary(CurrentConnectionType ?? DetectConnectionType(), "", "", new DatabaseInformation("DataPath=" + StubSettings.DataPath, ""), OpenMode.ReadWrite);

        /// <summary>An SBS accounting installation (stubs.ini [Produkt] SetupType=Rewe) connects to DorrinexReWe.</summary>
        public static ConnectionType DetectConnectionType()
            => Sbs.Rewe.Utils.ReweApplicationSettings.GetSetupType() == Sbs.Rewe.Utils.SetupType.Rewe ? ConnectionType.DorrinexReWe : ConnectionType.Akte;
    }

    public class DatabaseInformation
    {
        public DatabaseInformation(string connection, string name)
        {
            foreach (var part in connection.Split(';'))
                if (part.StartsWith("DataPath=", StringComparison.OrdinalIgnoreCase)) LogicalPath = part.Substring(9);
        }

        public string LogicalPath { get; }
    }

    public class PortalInformation
    {
        /// <summary>The tenant (queue) id of the installation: stubs.ini [Portal] QueueId.</summary>
        public Guid GetDefaultQueueId() => Guid.Parse(StubSettings.Get("Portal", "QueueId"));
    }

    /// <summary>The business library: its parts are in the files of their areas (partial).</summary>
    public partial class BOLibrary : IBOLibrary
    {
        public PortalInformation GetPortalInformation() => new PortalInformation();
        public PortalNachrichtenVerwaltung GetPortalNachrichtenVerwaltung() => new PortalNachrichtenVerwaltung();
        public void Dispose() { }
    }

    public partial class PortalNachrichtenVerwaltung : IDisposable
    {
        public void Dispose() { }
    }

    public enum PortalNachrichtErledigungsart { Offen, Erledigt, Ignoriert, Rejected, Verloren }

    public interface IPortalNachricht : IDisposable
    {
        string Datei { get; }
        bool IsVerarbeitet { get; }
        string Beschreibung { get; }
        int MandantNr { get; }
        bool IsKanzlei { get; }
        string GetOnboardingDataCategory();
    }

    public interface IPortalNachrichtDaten
    {
        string Typ { get; }
        int Id { get; }
    }

    public interface IPortalNachrichtMessageInfo
    {
        string MsgType { get; }
        Guid MessageId { get; }
    }

    public interface IPortalNachrichtRueckBuchungen : IDisposable
    {
        DateTime Empfangen { get; }
        string Beschreibung { get; }
        bool IsValid { get; set; }
        bool IsVerarbeitet { get; }
        bool Lock();
        void Unlock();
        DateTime Buchungsmonat { get; }
        int MandantNr { get; }
        string Datei { get; }
        bool IsKanzlei { get; }
        void Update(bool verarbeitet);
    }

    public interface IPortalNachrichtRueckBuchungenMta : IPortalNachrichtRueckBuchungen
    {
        bool Extract();
        string BelegOrdner { get; }
        string MtaFileName { get; }
    }
}

namespace RConnect.Definitions.Enums
{
    public enum OpenMode { Normal, ReadWrite }
    public enum ProjektSachgebiet { FinanceAccounting }
}

namespace WAC.Business.ReWe.GDPdU { internal static class Imported { } }
namespace WAC.Business.RConnect.Base { internal static class Imported { } }
namespace WAC.Business.Rewe.OneClick.Import { internal static class Imported { } }
