using System;
using System.Collections;

using WAC.Common.KOrg.TransferableObjectSystem;
using WAC.Common.KOrg.TransferableObjectSystem.ObjectMapping;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    /// <summary>
    /// Orders step types by StepType so that every base step is calculated before the steps that
    /// depend on it. Both arguments must be WAC_TermStepType; anything else causes a null
    /// dereference.
    /// </summary>
    internal class TermStepTypeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            WAC_TermStepType a = (x as WAC_TermStepType);
            WAC_TermStepType b = (y as WAC_TermStepType);

            // Integer subtraction is used as the comparison result; this works because StepType
            // values are small.
            return (a.StepType - b.StepType);
        }
    }

    #region TermStepComparer

    /// <summary>
    /// Same ordering as TermStepTypeComparer, but for calculated WAC_TermStep objects.
    /// </summary>
    internal class TermStepComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            WAC_TermStep a = (x as WAC_TermStep);
            WAC_TermStep b = (y as WAC_TermStep);

            return (a.StepType - b.StepType);
        }
    }

    #endregion

    /// <summary>
    /// Class for Calculation of Terms based on WAC_TermTypes
    /// </summary>
    public class TermCalculator
    {
        #region Variables

        private bool _initialized = false;
        private WAC_TermType _termType = null;
        /// <summary>
        /// A single instance per process, shared by every caller of GetLongLifeInstance.
        /// </summary>
        private static TermCalculator _longLifeInstance = null;
        /// <summary>
        /// Keeps Initialize and Calculate of one ReinitializeAndCalculate together when callers share the
        /// long-life instance.
        /// </summary>
        private readonly object _calculateLock = new object();

        #endregion

        #region Constructors (1)

        /// <summary>
        /// Constructor of Calculator that can be initialized or uninitialized
        /// </summary>
        public TermCalculator()
        {
            _initialized = false;
        }

        #endregion

        #region Properties (3)

        /// <summary>
        /// Check if Calculator is initialized
        /// </summary>
        public bool Initialized { get { return _initialized; } }

        /// <summary>
        /// TermType ID of current initialized TermType, otherwise 0
        /// </summary>
        public int TermTypeID { get { if (!_initialized) return 0; else return _termType.ID; } }

        /// <summary>
        /// The WAC.Common.DB.KOrg.WAC_TermType of the Calculator
        /// </summary>
        public WAC_TermType TermType { get { return _termType; } }

        #endregion

        #region Methods (7)

        // Public Methods (7)

        /// <summary>
        /// Returns a long live instance of the class that can be used the entire application run on the server
        /// </summary>
        /// <param name="forceNewInstance">to force reinstantiation (remember to set true afterwards or all other services will use it)</param>
        /// <returns>the instance</returns>
        public static TermCalculator GetLongLifeInstance(bool forceNewInstance)
        {
            // forceNewInstance replaces the shared instance for every caller, including those that
            // still hold the old one.
            if (_longLifeInstance == null || forceNewInstance)
                _longLifeInstance = new TermCalculator();

            return _longLifeInstance;
        }

        /// <summary>
        /// Initializes the term calculator with a WAC_TermType
        /// </summary>
        /// <param name="fristTyp">WAC_TermType</param>
        /// <returns>success</returns>
        public bool Initialize(WAC_TermType fristTyp)
        {
            _termType = fristTyp;

            // Passing null leaves the calculator uninitialized and returns false.
            _initialized = (_termType != null);

            return Initialized;
        }

        /// <summary>
        /// Creates a TermType from database and initializes the TermCalculator with it
        /// </summary>
        /// <param name="typeID">ID of the TermType</param>
        /// <returns>success</returns>
        public bool Initialize(int typeID)
        {
            // If already initialized, nothing to do
            if (Initialized && typeID == _termType.ID)
                return true;

            // Reset before the lookup so that a failed lookup leaves the calculator uninitialized
            // rather than holding the old type.
            _initialized = false;

            ArrayList filter = new ArrayList();
            filter.Add("ID");
            filter.Add(typeID.ToString());

            // Find Type in DB
            ObjectStoreResult properties = DatabaseStore.GetInstance().QueryTransferableObjects("WAC_TermType", filter);
            if (properties == null || properties.Count == 0)
            {
                GlobalLog.GetInstance().Warning("TermType: " + typeID + " not found.");
                return false;
            }

            // More than one hit is only logged; the first row is used anyway.
            if (properties.Count != 1) // Should not happen, primary key
                GlobalLog.GetInstance().Warning("Found not exactly one TermType for " + typeID + ": found" + properties.Count);

            System.Collections.IEnumerator enumerator = properties.GetEnumerator();
            enumerator.MoveNext();
            TransferableObject to = (TransferableObject)enumerator.Current;

            return Initialize(new WAC_TermType(to));
        }

        /// <summary>
        /// Initializes the TermCalculator and TermType based on given calculated Term
        /// </summary>
        /// <param name="calculatedTerm">pre calculated Term</param>
        /// <returns>success</returns>
        public bool ReinitializeAndCalculate(ref WAC_Term calculatedTerm)
        {
            if (calculatedTerm == null)
                return false;

            lock (_calculateLock)
            {
                // BasedOnTermType holds the type id, which resolves to the Initialize(int) overload
                // and loads the type from the database.
                if (!Initialize(calculatedTerm.BasedOnTermType))
                    return false;

                if (!Calculate(calculatedTerm.BaseDate, calculatedTerm.DeclarationDate, (Holiday.FederalState)calculatedTerm.FederalState, calculatedTerm.AssessmentYear, ref calculatedTerm))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Calculates the Term corresponding to initialized TermType with given parameters
        /// </summary>
        /// <param name="baseDate">Date of Base of Term (can be the delivery or issue date, depending what is more important for the TermType)</param>
        /// <param name="declarationDate">Date of Declaration Report</param>
        /// <param name="federalState">FederalState of Holidays</param>
        /// <param name="assessmentYear">AssessmentYear for max calculated Date</param>
        /// <param name="calculatedTerm">DB Object to Receive calculated Term</param>
        /// <returns>success</returns>
        public bool Calculate(DateTime baseDate, DateTime declarationDate, Holiday.FederalState federalState, int assessmentYear, ref WAC_Term calculatedTerm)
        {
            if (!Initialized)
                return false;

            // Sorting by StepType is required, because each step looks up its base step in the
            // results calculated so far.
            ArrayList stepTypes = _termType.StepTypesTyped;
            stepTypes.Sort(new TermStepTypeComparer());

            System.Collections.Hashtable steps = new Hashtable();

            // Init BaseDate as TermStep 0
            WAC_TermStep baseDateStep = new WAC_TermStep();
            // Step 0 is the base date, and every step type with BasedOnStepType 0 hangs off it.
            baseDateStep.StepType = (int)TermTypeStepType.BaseDate;
            baseDateStep.BasedOnStepType = (int)TermTypeStepType.BaseDate;
            baseDateStep.Increment = 0;
            baseDateStep.IncrementType = 0;
            baseDateStep.Date = baseDate;
            baseDateStep.DateModifiedBy = 0;
            baseDateStep.DateModifiedBecause = "";
            baseDateStep.DateModifier = 0;
            steps.Add((int)TermTypeStepType.BaseDate, baseDateStep);

            // Init DeclarationDate as TermStep 5
            WAC_TermStep declarationDateStep = new WAC_TermStep();
            // Step 5 is the declaration date. It also triggers the assessment-year limit further
            // down.
            declarationDateStep.StepType = (int)TermTypeStepType.DeclarationDate;
            declarationDateStep.BasedOnStepType = (int)TermTypeStepType.DeclarationDate;
            declarationDateStep.Increment = 0;
            declarationDateStep.IncrementType = 0;
            declarationDateStep.Date = declarationDate;
            declarationDateStep.DateModifiedBy = 0;
            declarationDateStep.DateModifiedBecause = "";
            declarationDateStep.DateModifier = 0;
            steps.Add((int)TermTypeStepType.DeclarationDate, declarationDateStep);

            // Calculate steps
            foreach (WAC_TermStepType stepType in stepTypes)
            {
                WAC_TermStep step = new WAC_TermStep();

                // A base step counts as missing if it has a higher StepType than the current step,
                // or if it does not exist at all.
                WAC_TermStep baseStep = (steps[stepType.BasedOnStepType] as WAC_TermStep);
                if (baseStep == null)
                {
                    string error = "Failed to Calculate Term of Type: " + _termType.Description + " (Missing BaseDate for Step " + stepType.BasedOnStepType;

                    GlobalLog.GetInstance().Error(error);
                    throw new TransferableObjectException(error);
                }

                step.BasedOnStepType = stepType.BasedOnStepType;
                step.Increment = stepType.Increment;
                step.IncrementType = stepType.IncrementType;
                step.StepType = stepType.StepType;
                step.DateModifier = stepType.DateModifier;

                switch (step.IncrementType)
                {
                    case (int)IncrementType.Days:
                        // AddMonths and AddYears clamp to the end of the month, for example Jan 31
                        // plus 1 month gives Feb 28 or 29.
                        step.Date = baseStep.Date.AddDays(step.Increment);
                        break;

                    case (int)IncrementType.Months:
                        step.Date = baseStep.Date.AddMonths(step.Increment);
                        break;

                    case (int)IncrementType.Years:
                        step.Date = baseStep.Date.AddYears(step.Increment);
                        break;

                    default:
                        string error = "Failed to Calculate Term of Type: " + _termType.Description + " (Invalid IncrementType " + step.IncrementType;

                        GlobalLog.GetInstance().Error(error);
                        throw new TransferableObjectException(error);
                }

                int byLevel = 0;
                string byReason = "";
                // Applied after the increment, so rounding to a period boundary or moving past a
                // weekend acts on the shifted date.
                step.Date = ModifyDate(step.Date, federalState, (DateModifier)step.DateModifier, out byLevel, out byReason);
                step.DateModifiedBy = byLevel;
                step.DateModifiedBecause = byReason;

                // Special Handling for Max Assessment Year for FSVJ-Step Types
                if (step.BasedOnStepType == (int)TermTypeStepType.DeclarationDate)
                {
                    // The limit applies only to steps based directly on the declaration date.
                    // Example: declaration 2020, assessment year 2015 gives a difference of 5, so
                    // the date moves back 5 - 3 = 2 years. A difference of 3 or less changes
                    // nothing.
                    int nrBeginFristUnbegrenztImJahr = (declarationDate.Year - assessmentYear);
                    if (nrBeginFristUnbegrenztImJahr > 3)
                    {
                        nrBeginFristUnbegrenztImJahr -= 3;
                        // This shift happens after ModifyDate, so the result can land on a weekend
                        // or holiday, and DateModifiedBy does not include it.
                        step.Date = step.Date.Date.AddYears(-nrBeginFristUnbegrenztImJahr);
                        step.DateModifiedBecause = step.DateModifiedBecause + ", Frist beginnt spätestens mit Ablauf des dritten Kalenderjahres.";
                    }
                }

                // An assignment rather than Add, so a step type that appears twice, or types 0 and
                // 5 themselves, overwrite the earlier value.
                steps[step.StepType] = step;
            }

            calculatedTerm.BasedOnTermType = _termType.ID;
            calculatedTerm.BaseDate = baseDate;
            calculatedTerm.DeclarationDate = declarationDate;
            calculatedTerm.FederalState = (int)federalState;

            // Build Step List for Output
            ArrayList stepList = new ArrayList();
            // Hashtable order is not defined, so the output list is not sorted by StepType.
            foreach (WAC_TermStep step in steps.Values)
            {
                stepList.Add(step.UnderlyingObject);
            }

            calculatedTerm.Steps = stepList;

            return true;
        }

        #endregion

        #region Private Methods (1)

        /// <summary>
        /// Modifies a Datetime if it is a Weekend or before announced how
        /// </summary>
        /// <param name="date">datetime to be modified</param>
        /// <param name="federalState">the holiday state</param>
        /// <param name="modifier">the modifier (None, NextWeekday, PreviousWeekday, EndOfMonth, EndOfQuarter, EndOfYear)</param>
        /// <param name="modifiedBy">by how many days has been modified</param>
        /// <param name="modifiedBecause">what happened that the day was modified</param>
        /// <returns>the modified day</returns>
        private DateTime ModifyDate(DateTime date, Holiday.FederalState federalState, DateModifier modifier, out int modifiedBy, out string modifiedBecause)
        {
            modifiedBy = 0;
            modifiedBecause = "";

            // The time of day is dropped, so every day difference below counts whole days.
            date = new DateTime(date.Year, date.Month, date.Day);
            // Only used by the weekday loop; the period-boundary cases return before reaching it.
            int addModifier = -1;

            switch (modifier)
            {
                case DateModifier.None:
                    return date; // directly return, nothing to modify
                case DateModifier.NextWeekday:
                    addModifier = 1;
                    break;

                case DateModifier.PreviousWeekday:
                    addModifier = -1;
                    break;

                case DateModifier.EndOfMonth:
                    DateTime eom = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

                    modifiedBy = eom.Day - date.Day;
                    modifiedBecause = "Monatsende";

                    return eom; // directly return, nothing to modify
                case DateModifier.EndOfYear:
                    DateTime eoy = new DateTime(date.Year, 12, 31);

                    modifiedBy = eoy.Subtract(date).Days;
                    modifiedBecause = "Jahresende";

                    return eoy; // directly return, nothing to modify
                case DateModifier.EndOfQuarter:
                    // Rounds the month up to the last month of its quarter, for example May (5):
                    // ((5-1)/3+1)*3 = 6, so June 30.
                    int endOfQuarterMonth = (((date.Month - 1) / 3) + 1) * 3;
                    DateTime eoq = new DateTime(date.Year, endOfQuarterMonth, DateTime.DaysInMonth(date.Year, endOfQuarterMonth));

                    modifiedBy = eoq.Subtract(date).Days;
                    modifiedBecause = "Quartalsende";

                    return eoq; // directly return, nothing to modify
                case DateModifier.BeginOfNextMonth:
                    // Last day of the month plus one, which handles December rolling over into
                    // January of the next year.
                    DateTime bofmn = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
                    bofmn = bofmn.AddDays(1.0);

                    modifiedBy = bofmn.Subtract(date).Days;
                    modifiedBecause = "Beginn Folgemonat";

                    return bofmn; // directly return, nothing to modify
                case DateModifier.BeginOfNextQuarter:
                    // The day after the end of the quarter; Nov 15 gives Dec 31 plus one, which is
                    // Jan 1 of the following year.
                    int beginOfNextQuarterMonth = (((date.Month - 1) / 3) + 1) * 3;
                    DateTime bofnq = new DateTime(date.Year, beginOfNextQuarterMonth, DateTime.DaysInMonth(date.Year, beginOfNextQuarterMonth));
                    bofnq = bofnq.AddDays(1.0);

                    modifiedBy = bofnq.Subtract(date).Days;
                    modifiedBecause = "Beginn Folgequartal";

                    return bofnq; // directly return, nothing to modify
                case DateModifier.BeginOfNextYear:
                    DateTime bofny = new DateTime(date.Year + 1, 1, 1);

                    modifiedBy = bofny.Subtract(date).Days;
                    modifiedBecause = "Beginn Folgejahr";

                    return bofny; // directly return, nothing to modify

                default:
                    throw new ArgumentException("The given modifier is unknown", "modifier");
            }

            // Handle NextWeekday & PreviousWeekday
            string reasonForHoliday = "";
            // Moves one day at a time in the chosen direction until the date is neither a weekend
            // nor a holiday, so a holiday next to a weekend is also skipped. modifiedBy becomes
            // negative for PreviousWeekday.
            while (true)
            {
                if (date.DayOfWeek == DayOfWeek.Saturday)
                {
                    if (modifiedBecause.Length > 0) modifiedBecause = modifiedBecause + ", ";
                    modifiedBecause = modifiedBecause + "Samstag";

                    modifiedBy = modifiedBy + addModifier;
                    date = date.AddDays(addModifier);
                }
                else if (date.DayOfWeek == DayOfWeek.Sunday)
                {
                    if (modifiedBecause.Length > 0) modifiedBecause = modifiedBecause + ", ";
                    modifiedBecause = modifiedBecause + "Sonntag";

                    modifiedBy = modifiedBy + addModifier;
                    date = date.AddDays(addModifier);
                }
                else if (Holiday.IsHoliday(date, federalState, ref reasonForHoliday))
                {
                    if (modifiedBecause.Length > 0) modifiedBecause = modifiedBecause + ", ";
                    modifiedBecause = modifiedBecause + reasonForHoliday;

                    modifiedBy = modifiedBy + addModifier;
                    date = date.AddDays(addModifier);
                }
                else
                {
                    break;
                }
            }

            return date;
        }

        #endregion
    }
}
