using System;
using System.ComponentModel;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    #region Enums

    /// <summary>
    /// Which properties of the TermTypes should be enabled
    /// </summary>
    [Flags]
    public enum EnabledStates
    {
        /// <summary>
        /// Flags: values are powers of two so they can be combined, and All is the OR of every
        /// single flag.
        /// </summary>
        None = 0,
        BaseDate = 1,
        DeclarationDate = 2,
        Reminder = 4,
        ToDoUntil = 8,
        CompletionState = 16,
        TermType = 32,
        Steps = 64,
        All = BaseDate | DeclarationDate | Reminder | ToDoUntil | CompletionState | TermType | Steps,
    }

    /// <summary>
    /// Well known StepTypes of TermTypes
    /// </summary>
    public enum TermTypeStepType
    {
        /// <summary>
        /// Step types are sorted by their numeric value before calculation, so a step can only be
        /// based on a step with a lower value; the gaps leave room for new types.
        /// </summary>
        [Description("Basisdatum")]
        BaseDate = 0,

        /// <summary>
        /// Value 5 is fixed, because TermCalculator seeds step 5 with the declaration date and
        /// applies the three-year limit to steps based on it.
        /// </summary>
        [Description("Datum der Erklärung")]
        DeclarationDate = 5,

        [Description("Tag der Bekanntgabe")]
        DayOfAnnouncement = 100,

        [Description("Fristbeginn")]
        BeginOfTerm = 200,

        [Description("Fristende")]
        EndOfTerm = 300,

        [Description("Erinnerung")]
        Reminder = 400,

        [Description("Zu erledigen bis")]
        ToDoUntil = 500,

        [Description("Beginn FSVJ")]
        BeginFSVJ = 600,

        [Description("Ende FSVJ (normal)")]
        EndOfFSVJNormal = 700,

        [Description("Ende FSVJ (leichtfertig)")]
        EndOfFSVJFrivolous = 800,

        [Description("Ende FSVJ (Steuerhinterziehung)")]
        EndOfFSVJFiscalEvasion = 900
    }

    /// <summary>
    /// Well known Keys of TermTypes
    /// </summary>
    public enum SystemTermID
    {
        Standard = 1,
        TaxTerm = 2
    }

    /// <summary>
    /// Additional Information for a TermStepType giving additional hints to the user of what the date stored in the TermStepType stands for
    /// </summary>
    [Flags]
    public enum DateModifier
    {
        /// <summary>
        /// Although marked as flags, ModifyDate accepts only single values; any combination,
        /// UserOverwrite included, throws an ArgumentException.
        /// </summary>
        [Description("Genaues Datum")]
        None = 0,

        [Description("Nächster Werktag")]
        NextWeekday = 1,

        [Description("Vorheriger Werktag")]
        PreviousWeekday = 2,

        [Description("Ende des Monats")]
        EndOfMonth = 4,

        [Description("Ende des Quartals")]
        EndOfQuarter = 8,

        [Description("Ende des Jahres")]
        EndOfYear = 16,

        [Description("Benutzerüberschreibung")]
        UserOverwrite = 32,

        [Description("Beginn des Folgejahres")]
        BeginOfNextYear = 64,

        [Description("Beginn des Folgequartals")]
        BeginOfNextQuarter = 128,

        [Description("Beginn des Folgemonats")]
        BeginOfNextMonth = 256
    }

#pragma warning disable 1591

    /// <summary>
    /// On Which base Date a Term is based
    /// </summary>
    public enum BaseDateIs
    {
        [Description("Systemdatum")]
        SystemDate = 1,

        [Description("Ein-/Ausgangsdatum")]
        DateSentReceived = 2,

        [Description("Datum des Dokuments")]
        DateDocument = 3
    }

    /// <summary>
    /// Type Unit of Increment
    /// </summary>
    public enum IncrementType
    {
        /// <summary>
        /// The numeric values must match the IncrementType switch in TermCalculator.Calculate: 0
        /// adds days, 1 months, 2 years.
        /// </summary>
        [Description("Tag")]
        Days = 0,

        [Description("Monat")]
        Months = 1,

        [Description("Jahr")]
        Years = 2
    }

#pragma warning restore 1591

    #endregion
}
