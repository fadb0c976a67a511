/*
 * Property bag of one access entry: the Zugriff flag plus MandantId, MitarbeiterId, RechteArtId
 * and RechteId, all freely settable.
 */
namespace Akte.ServerProcesses.Separate.GalreVik
{
    internal class SyncZugriffRecht
    {
        #region Properties

        internal bool Zugriff { get; set; }

        internal int MandantId { get; set; }

        internal int MitarbeiterId { get; set; }

        internal int RechteArtId { get; set; }

        internal int RechteId { get; set; }

        #endregion
    }
}
