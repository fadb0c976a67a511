using System;
using System.ComponentModel;

namespace Akte.ServerProcesses.Separate.Digitalbar
{
    /// <summary>
    /// A class to check holidays on a given day for the German federal states.
    /// </summary>
    public class Holiday
    {
        /// <summary>
        /// An enumeration representing the German Länder
        /// </summary>
        public enum FederalState
        {
            /// <summary>
            /// bundeseinheitliche
            /// </summary>
            [Description("bundeseinheitliche")]
            GesamtBRD = 0,

            /// <summary>
            /// Baden Württemberg
            /// </summary>
            [Description("Baden Württemberg")]
            BadenWuerttemberg = 1,

            /// <summary>
            /// Bayern
            /// </summary>
            [Description("Bayern")]
            Bayern = 2,

            /// <summary>
            /// Berlin
            /// </summary>
            [Description("Berlin")]
            Berlin = 3,

            /// <summary>
            /// Bremen
            /// </summary>
            [Description("Bremen")]
            Bremen = 4,

            /// <summary>
            /// Hamburg
            /// </summary>
            [Description("Hamburg")]
            Hamburg = 5,

            /// <summary>
            /// Hessen
            /// </summary>
            [Description("Hessen")]
            Hessen = 6,

            /// <summary>
            /// Niedersachsen
            /// </summary>
            [Description("Niedersachsen")]
            Niedersachsen = 7,

            /// <summary>
            /// Nordrhein Westfalen
            /// </summary>
            [Description("Nordrhein-Westfalen")]
            NordrheinWestfalen = 8,

            /// <summary>
            /// Rheinland Pfalz
            /// </summary>
            [Description("Rheinland-Pfalz")]
            RheinlandPfalz = 9,

            /// <summary>
            /// Saarland
            /// </summary>
            [Description("Saarland")]
            Saarland = 10,

            /// <summary>
            /// Schleswig Holstein
            /// </summary>
            [Description("Schleswig-Holstein")]
            SchleswigHolstein = 11,

            /// <summary>
            /// Brandenburg
            /// </summary>
            [Description("Brandenburg")]
            Brandenburg = 14,
            /// <summary>
            /// Mecklenburg Vorpommern
            /// </summary>
            [Description("Mecklenburg Vorpommern")]
            MecklenburgVorpommern = 15,
            /// <summary>
            /// Sachsen
            /// </summary>
            [Description("Sachsen")]
            Sachsen = 16,
            /// <summary>
            /// Sachsen Anhalt
            /// </summary>
            [Description("Sachsen Anhalt")]
            SachsenAnhalt = 17,
            /// <summary>
            /// Thüringen
            /// </summary>
            [Description("Thüringen")]
            Thueringen = 18,
        }



        /// <summary>
        /// Checks if the given day is a holiday in the given state
        /// </summary>
        /// <param name="day">The day to be checked</param>
        /// <param name="federalState">The state the day should be checked for</param>
        /// <param name="holiday">Receives the name of the holiday</param>
        /// <returns></returns>
        public static bool IsHoliday(DateTime day, FederalState federalState, ref string holiday)
        {
            // The holiday name is set even on normal days, to whatever GetFeiertag returns for
            // them.
            Feiertage.FeierTage ft = new Feiertage.FeierTage();
            holiday = ft.GetFeiertag(day, (Feiertage.FeierTage.Bundesland)federalState);
            // The result comes only from IsFeiertag, independent of the name returned above.
            return ft.IsFeiertag(day, (Feiertage.FeierTage.Bundesland)federalState);
        }

        /// <summary>
        /// Vergleicht lediglich die Tageszahlen zweier DateTimes miteinander ohne Rücksicht auf die Uhrzeiten
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool compareDayWithoutHours(DateTime a, DateTime b)
        {
            return a.Day == b.Day && a.Month == b.Month && a.Year == b.Year;
        }

        /// <summary>
        /// Transfers a given DayOfWeek (System Metrics) to a German one with Montag as first day.
        /// </summary>
        /// <param name="dow">The DayOfWeek which should be converted.</param>
        /// <returns></returns>
        private static int DayOfWeekToInt(DayOfWeek dow)
        {
            // Maps Monday to 0 up to Sunday to 6, unlike DayOfWeek, where Sunday is 0.
            switch (dow)
            {
                case DayOfWeek.Monday: return 0;
                case DayOfWeek.Tuesday: return 1;
                case DayOfWeek.Wednesday: return 2;
                case DayOfWeek.Thursday: return 3;
                case DayOfWeek.Friday: return 4;
                case DayOfWeek.Saturday: return 5;
                case DayOfWeek.Sunday: return 6;
                default: return 0;
            }
        }
    }
}
