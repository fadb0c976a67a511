// Stand-in for the maker's business library RConnect.Definitions: the clients (Mandanten) of the installation,
// read from Person_v4 (MandantId = Ps_Id, MandantNr = Ps_Nr; the firm itself has Person_v4.IsKanzlei, see
// db/schema-fibu.sql), with their financial accounting (Fibu.cs).
using System.Linq;
using RConnect.Definitions.Enums;

namespace RConnect.Definitions
{
    public partial class BOLibrary
    {
        /// <summary>The client or firm with this Ps_Id; null when there is none.</summary>
        public IMandant GetMandantById(int idMandant) => Mandant.Read("Ps_Id = @p0", idMandant);

        /// <summary>The firm (isKanzlei) or client with this number; null when there is none.</summary>
        public IMandant GetMandant(int mandantNr, bool isKanzlei) => Mandant.Read("Ps_Nr = @p0 AND IsKanzlei = @p1", mandantNr, isKanzlei);
    }

    public class Mandant : IMandant
    {
        private readonly bool _isKanzlei;

        private Mandant(int id, int nr, bool isKanzlei)
        {
            MandantId = id;
            MandantNr = nr;
            _isKanzlei = isKanzlei;
        }

        public int MandantId { get; }
        public int MandantNr { get; }
        public bool IsKanzlei() => _isKanzlei;

        /// <summary>The financial accounting (FinanceAccounting) of the client: a Fibu.IFibuProject.</summary>
        public object GetProject(ProjektSachgebiet sachgebiet, int nr)
            => sachgebiet == ProjektSachgebiet.FinanceAccounting ? new Fibu.FibuProject(this) : null;

        public void Dispose() { }

        internal static Mandant Read(string where, params object[] values)
            => Akte.Stubs.PortalStammdaten.Read("SELECT Ps_Id, Ps_Nr, IsKanzlei FROM dbo.Person_v4 WHERE " + where, values,
                r => new Mandant(r.GetInt32(0), r.GetInt32(1), r.GetBoolean(2))).FirstOrDefault();
    }
}
