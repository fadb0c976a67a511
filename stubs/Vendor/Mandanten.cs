// Stand-in for the maker's business library RConnect.Definitions: the clients (Mandanten) of the installation.
using System;

namespace RConnect.Definitions
{
    public partial class BOLibrary
    {
        public IMandant GetMandantById(int idMandant) => throw new NotImplementedException();
        public IMandant GetMandant(int mandantNr, bool isKanzlei) => throw new NotImplementedException();
    }
}
