// Stand-ins for the maker's library WAC.Common.KOrg.TransferableObjectSystem (deadline types and their steps, read from
// the database tables tTermType and tTermStepType, db/schema-documents.sql) and the record enums, plus Basis.Tools
// (the document folder) and Feiertage (public holidays, handed on to the PublicHoliday package).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using Akte.Stubs;

namespace WAC.Common.KOrg.TransferableObjectSystem
{
    /// <summary>Record types (Aktenvorlagen_Namen.AVN_Aktentyp); flags, combined with tRegisterTree.dlAktentyp.</summary>
    public enum AktenTyp { Mandantenakte = 1, Kanzleiakte = 2, Zentralakte = 4, Mitarbeiterakte = 8 }

    /// <summary>Registers: 12 is the node of an external (imported) document.</summary>
    public enum RegisterType { ExterneAkte = 12 }

    /// <summary>Document direction of a mail-log entry (tPostbuch.diDokTyp, Dokumentvorlagen.diDokTyp); 0 = not set.</summary>
    public enum DiDokTyp { Eingang = 1, Ausgang = 2 }

    /// <summary>One stored object: its property names and values (a child list is an ArrayList of TransferableObject).</summary>
    public class TransferableObject
    {
        public TransferableObject(string typeName) { TypeName = typeName; }
        public string TypeName { get; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get => Values.TryGetValue(name, out var v) ? v : null;
            set => Values[name] = value;
        }
    }

    public class ObjectStoreResult : IEnumerable
    {
        private readonly List<TransferableObject> _items = new List<TransferableObject>();
        public ObjectStoreResult(IEnumerable<TransferableObject> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Reads stored objects from the database. Known type: WAC_TermType (table tTermType, properties ID and Description),
    /// each with its step types (table tTermStepType) in the property StepTypes.
    /// </summary>
    public class DatabaseStore
    {
        private static readonly DatabaseStore Instance = new DatabaseStore();
        public static DatabaseStore GetInstance() => Instance;

        private static readonly Dictionary<string, string> TermTypeColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ID", "idTermType" }, { "Description", "dcDescription" },
        };

        /// <summary>filter: property name and value, alternating (e.g. "ID", "3"); all pairs must match.</summary>
        public ObjectStoreResult QueryTransferableObjects(string typeName, ArrayList filter)
        {
            if (!string.Equals(typeName, "WAC_TermType", StringComparison.OrdinalIgnoreCase))
                throw new TransferableObjectException("Unknown type " + typeName);

            var found = new List<TransferableObject>();
            using (var conn = new WAC.Data.AkteDbBo().CreateSqlConnection())
            {
                using (var cmd = new SqlCommand("", conn))
                {
                    var sql = "SELECT idTermType, dcDescription FROM dbo.tTermType WHERE 1 = 1";
                    for (int i = 0; filter != null && i + 1 < filter.Count; i += 2)
                    {
                        if (!TermTypeColumns.TryGetValue(filter[i]?.ToString() ?? "", out var column))
                            throw new TransferableObjectException("Unknown property " + filter[i] + " of " + typeName);
                        sql += $" AND {column} = @p{i}";
                        cmd.Parameters.AddWithValue("@p" + i, column == "idTermType" ? (object)Convert.ToInt32(filter[i + 1]) : filter[i + 1]?.ToString());
                    }
                    cmd.CommandText = sql + " ORDER BY idTermType";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var to = new TransferableObject("WAC_TermType");
                            to["ID"] = reader.GetInt32(0);
                            to["Description"] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            found.Add(to);
                        }
                    }
                }
                foreach (var to in found)
                {
                    var steps = new ArrayList();
                    using (var cmd = new SqlCommand("SELECT dlStepType, dlBasedOnStepType, dlIncrement, dlIncrementType, dlDateModifier " +
                        "FROM dbo.tTermStepType WHERE flTermType = @id ORDER BY dlStepType", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", (int)to["ID"]);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var step = new TransferableObject("WAC_TermStepType");
                                step["StepType"] = reader.GetInt32(0);
                                step["BasedOnStepType"] = reader.GetInt32(1);
                                step["Increment"] = reader.GetInt32(2);
                                step["IncrementType"] = reader.GetInt32(3);
                                step["DateModifier"] = reader.GetInt32(4);
                                steps.Add(step);
                            }
                        }
                    }
                    to["StepTypes"] = steps;
                }
            }
            return new ObjectStoreResult(found);
        }
    }

    /// <summary>The library's log: the calling program's log4net log.</summary>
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
    /// <summary>A typed view of a TransferableObject.</summary>
    public abstract class MappedObject
    {
        protected MappedObject(TransferableObject to) { UnderlyingObject = to; }
        public TransferableObject UnderlyingObject { get; }
        protected int Int(string name) => UnderlyingObject[name] == null ? 0 : Convert.ToInt32(UnderlyingObject[name]);
    }

    /// <summary>A calculated deadline: its type, dates and steps (Steps holds the steps' TransferableObjects).</summary>
    public class WAC_Term
    {
        public int BasedOnTermType { get; set; }
        public DateTime BaseDate { get; set; }
        public DateTime DeclarationDate { get; set; }
        public int FederalState { get; set; }
        public int AssessmentYear { get; set; }
        public ArrayList Steps { get; set; } = new ArrayList();

        /// <summary>The steps as WAC_TermStep, in a new list.</summary>
        public ArrayList StepsTyped
        {
            get
            {
                var list = new ArrayList();
                foreach (TransferableObject to in Steps) list.Add(new WAC_TermStep(to));
                return list;
            }
        }
    }

    /// <summary>One calculated step of a deadline.</summary>
    public class WAC_TermStep : MappedObject
    {
        public WAC_TermStep() : base(new TransferableObject("WAC_TermStep")) { }
        public WAC_TermStep(TransferableObject to) : base(to) { }

        public int StepType { get => Int("StepType"); set => UnderlyingObject["StepType"] = value; }
        public int BasedOnStepType { get => Int("BasedOnStepType"); set => UnderlyingObject["BasedOnStepType"] = value; }
        public int Increment { get => Int("Increment"); set => UnderlyingObject["Increment"] = value; }
        public int IncrementType { get => Int("IncrementType"); set => UnderlyingObject["IncrementType"] = value; }
        public DateTime Date { get => (DateTime?)UnderlyingObject["Date"] ?? DateTime.MinValue; set => UnderlyingObject["Date"] = value; }
        public int DateModifiedBy { get => Int("DateModifiedBy"); set => UnderlyingObject["DateModifiedBy"] = value; }
        public string DateModifiedBecause { get => (string)UnderlyingObject["DateModifiedBecause"]; set => UnderlyingObject["DateModifiedBecause"] = value; }
        public int DateModifier { get => Int("DateModifier"); set => UnderlyingObject["DateModifier"] = value; }
    }

    /// <summary>A step of a deadline type (a row of tTermStepType).</summary>
    public class WAC_TermStepType : MappedObject
    {
        public WAC_TermStepType(TransferableObject to) : base(to) { }
        public int StepType => Int("StepType");
        public int BasedOnStepType => Int("BasedOnStepType");
        public int Increment => Int("Increment");
        public int IncrementType => Int("IncrementType");
        public int DateModifier => Int("DateModifier");
    }

    /// <summary>A deadline type (a row of tTermType) with its step types.</summary>
    public class WAC_TermType : MappedObject
    {
        public WAC_TermType(TransferableObject to) : base(to) { }
        public int ID => Int("ID");
        public string Description => (string)UnderlyingObject["Description"];

        /// <summary>The step types as WAC_TermStepType, in a new list.</summary>
        public ArrayList StepTypesTyped
        {
            get
            {
                var list = new ArrayList();
                foreach (TransferableObject to in (UnderlyingObject["StepTypes"] as ArrayList) ?? new ArrayList()) list.Add(new WAC_TermStepType(to));
                return list;
            }
        }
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
    /// <summary>Public holidays of Germany and its states, from the PublicHoliday package.</summary>
    public class FeierTage
    {
        /// <summary>The product's numbering of the states (0 = holidays of all of Germany only).</summary>
        public enum Bundesland
        {
            GesamtBRD = 0, BadenWuerttemberg = 1, Bayern = 2, Berlin = 3, Bremen = 4, Hamburg = 5, Hessen = 6, Niedersachsen = 7,
            NordrheinWestfalen = 8, RheinlandPfalz = 9, Saarland = 10, SchleswigHolstein = 11,
            Brandenburg = 14, MecklenburgVorpommern = 15, Sachsen = 16, SachsenAnhalt = 17, Thueringen = 18
        }

        private static PublicHoliday.GermanPublicHoliday Calendar(Bundesland land)
        {
            PublicHoliday.GermanPublicHoliday.States state;
            switch (land)
            {
                case Bundesland.BadenWuerttemberg: state = PublicHoliday.GermanPublicHoliday.States.BW; break;
                case Bundesland.Bayern: state = PublicHoliday.GermanPublicHoliday.States.BY; break;
                case Bundesland.Berlin: state = PublicHoliday.GermanPublicHoliday.States.BE; break;
                case Bundesland.Bremen: state = PublicHoliday.GermanPublicHoliday.States.HB; break;
                case Bundesland.Hamburg: state = PublicHoliday.GermanPublicHoliday.States.HH; break;
                case Bundesland.Hessen: state = PublicHoliday.GermanPublicHoliday.States.HE; break;
                case Bundesland.Niedersachsen: state = PublicHoliday.GermanPublicHoliday.States.NI; break;
                case Bundesland.NordrheinWestfalen: state = PublicHoliday.GermanPublicHoliday.States.NW; break;
                case Bundesland.RheinlandPfalz: state = PublicHoliday.GermanPublicHoliday.States.RP; break;
                case Bundesland.Saarland: state = PublicHoliday.GermanPublicHoliday.States.SL; break;
                case Bundesland.SchleswigHolstein: state = PublicHoliday.GermanPublicHoliday.States.SH; break;
                case Bundesland.Brandenburg: state = PublicHoliday.GermanPublicHoliday.States.BB; break;
                case Bundesland.MecklenburgVorpommern: state = PublicHoliday.GermanPublicHoliday.States.MV; break;
                case Bundesland.Sachsen: state = PublicHoliday.GermanPublicHoliday.States.SN; break;
                case Bundesland.SachsenAnhalt: state = PublicHoliday.GermanPublicHoliday.States.ST; break;
                case Bundesland.Thueringen: state = PublicHoliday.GermanPublicHoliday.States.TH; break;
                default: state = PublicHoliday.GermanPublicHoliday.States.ALL; break;   // holidays of every state only
            }
            return new PublicHoliday.GermanPublicHoliday { State = state };
        }

        /// <summary>The holiday's German name, or "" on other days.</summary>
        public string GetFeiertag(DateTime day, Bundesland land)
            => Calendar(land).PublicHolidayNames(day.Year).TryGetValue(day.Date, out var name) ? name : "";

        public bool IsFeiertag(DateTime day, Bundesland land) => Calendar(land).IsPublicHoliday(day.Date);
    }
}
