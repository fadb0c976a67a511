// Stand-ins for the maker's library WAC.Common.KOrg.TransferableObjectSystem (deadline types and their
// steps, read from the database) and the record enums, plus Basis.Tools and Feiertage.
using System;
using System.Collections;
using System.Collections.Generic;
using Akte.Stubs;

namespace WAC.Common.KOrg.TransferableObjectSystem
{
    /// <summary>Record types; flags, combined with tRegisterTree.dlAktentyp.</summary>
    public enum AktenTyp { Mandantenakte = 1, Kanzleiakte = 2, Zentralakte = 4, Mitarbeiterakte = 8 }

    public enum RegisterType { ExterneAkte = 12 }

    public enum DiDokTyp { Eingang = 1, Ausgang = 2 }

    /// <summary>One row of a transferable-object table: column name to value.</summary>
    public class TransferableObject
    {
        public TransferableObject(string typeName) { TypeName = typeName; }
        public string TypeName { get; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class ObjectStoreResult : IEnumerable
    {
        private readonly List<TransferableObject> _items = new List<TransferableObject>();
        public ObjectStoreResult(IEnumerable<TransferableObject> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class DatabaseStore
    {
        private static readonly DatabaseStore Instance = new DatabaseStore();
        public static DatabaseStore GetInstance() => Instance;

        public ObjectStoreResult QueryTransferableObjects(string typeName, ArrayList filter) => throw new NotImplementedException();
    }

    public class GlobalLog
    {
        private static readonly GlobalLog Instance = new GlobalLog();
        public static GlobalLog GetInstance() => Instance;
        public void Warning(string text) => log4net.LogManager.GetLogger(typeof(GlobalLog)).Warn(text);
        public void Error(string text) => log4net.LogManager.GetLogger(typeof(GlobalLog)).Error(text);
    }

    public class TransferableObjectException : Exception
    {
        public TransferableObjectException(string message) : base(message) { }
    }
}

namespace WAC.Common.KOrg.TransferableObjectSystem.ObjectMapping
{
    public class WAC_Term
    {
        public int BasedOnTermType { get; set; }
        public DateTime BaseDate { get; set; }
        public DateTime DeclarationDate { get; set; }
        public int FederalState { get; set; }
        public int AssessmentYear { get; set; }
        public ArrayList Steps { get; set; } = new ArrayList();
        public ArrayList StepsTyped => Steps;
    }

    public class WAC_TermStep
    {
        public int StepType { get; set; }
        public int BasedOnStepType { get; set; }
        public int Increment { get; set; }
        public int IncrementType { get; set; }
        public DateTime Date { get; set; }
        public int DateModifiedBy { get; set; }
        public string DateModifiedBecause { get; set; }
        public int DateModifier { get; set; }
        public object UnderlyingObject => this;
    }

    public class WAC_TermStepType
    {
        public int StepType { get; set; }
        public int BasedOnStepType { get; set; }
        public int Increment { get; set; }
        public int IncrementType { get; set; }
        public int DateModifier { get; set; }
    }

    public class WAC_TermType
    {
        public WAC_TermType(TransferableObject to) => throw new NotImplementedException();
        public int ID { get; set; }
        public string Description { get; set; }
        public ArrayList StepTypesTyped { get; } = new ArrayList();
    }
}

namespace Basis.Tools
{
    public class TampaSettings
    {
        /// <summary>The document folder: stubs.ini [Pfade] DokuPath, relative to the data folder.</summary>
        public string DokuPath => System.IO.Path.Combine(StubSettings.DataPath, StubSettings.Get("Pfade", "DokuPath", "Dokumente"));
    }
}

namespace Feiertage
{
    public class FeierTage
    {
        public enum Bundesland
        {
            GesamtBRD = 0, BadenWuerttemberg = 1, Bayern = 2, Berlin = 3, Bremen = 4, Hamburg = 5, Hessen = 6, Niedersachsen = 7,
            NordrheinWestfalen = 8, RheinlandPfalz = 9, Saarland = 10, SchleswigHolstein = 11,
            Brandenburg = 14, MecklenburgVorpommern = 15, Sachsen = 16, SachsenAnhalt = 17, Thueringen = 18
        }

        public string GetFeiertag(DateTime day, Bundesland land) => throw new NotImplementedException();
        public bool IsFeiertag(DateTime day, Bundesland land) => throw new NotImplementedException();
    }
}
