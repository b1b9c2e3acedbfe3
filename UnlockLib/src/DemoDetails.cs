/*
 * Holds a demo unlock request's date range and description. Each end of the range is stored as
 * separate year, month and day fields, which are what gets serialized, while the From and To
 * DateTime views are marked JsonIgnore. Setting From or To rewrites both ends so the window stays
 * DEMO_DAYS long; setting a single component changes only that field. ValidationErrorMessage
 * checks the range and the description and returns an empty string when everything passes.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;

namespace UnlockLib
{
    public class DemoDetails : NotifyPropertyChanged
    {
        /// <summary>
        /// Length of the demo window in days; it sets the default range, the offset between From
        /// and To, and the maximum span validation accepts.
        /// </summary>
        private const int DEMO_DAYS = 2;
        private int _fromYear, _fromMonth, _fromDay;
        private int _toYear, _toMonth, _toDay;
        [JsonIgnore]
        public DateTime From
        {
            // Builds the date from the three stored parts, so parts that form no real date throw,
            // e.g. FromMonth set to 13 or FromDay set to 31 in a 30-day month.
            get { return new DateTime(FromYear, FromMonth, FromDay); }
            set
            {
                _fromYear = value.Year;
                _fromMonth = value.Month;
                _fromDay = value.Day;

                // Year and month roll over through AddDays, so a From on the last day of a month
                // gives To parts in the following month.
                _toYear = value.AddDays(DEMO_DAYS).Year;
                _toMonth = value.AddDays(DEMO_DAYS).Month;
                _toDay = value.AddDays(DEMO_DAYS).Day;

                onPropertyChanged(nameof(From), nameof(To), nameof(FromYear), nameof(FromMonth), nameof(FromDay));
            }
        }
        public int FromYear
        {
            get { return _fromYear; }
            set { setValue(ref _fromYear, value, nameof(FromYear), nameof(From)); }
        }
        public int FromMonth
        {
            get { return _fromMonth; }
            set { setValue(ref _fromMonth, value, nameof(FromMonth), nameof(From)); }
        }
        public int FromDay
        {
            get { return _fromDay; }
            set { setValue(ref _fromDay, value, nameof(FromDay), nameof(From)); }
        }

        [JsonIgnore]
        public DateTime To
        {
            // To is always derived from From; the stored _to parts are not read here, so it cannot
            // differ from From by anything but DEMO_DAYS.
            get { return From.AddDays(DEMO_DAYS); }
            set
            {
                // Assigning From also fills the _to parts; they are then set again from value's
                // parts, which name the same calendar day.
                From = value.AddDays(-DEMO_DAYS);
                _toYear = value.Year;
                _toMonth = value.Month;
                _toDay = value.Day;
                onPropertyChanged(nameof(To), nameof(ToYear), nameof(ToMonth), nameof(ToDay));
            }
        }
        public int ToYear
        {
            get { return _toYear; }
            set { setValue(ref _toYear, value, nameof(ToYear), nameof(To)); }
        }
        public int ToMonth
        {
            get { return _toMonth; }
            set { setValue(ref _toMonth, value, nameof(ToMonth), nameof(To)); }
        }
        public int ToDay
        {
            get { return _toDay; }
            set { setValue(ref _toDay, value, nameof(ToDay), nameof(To)); }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set { setValue(ref _description, value, nameof(Description)); }
        }

        /// <summary>
        /// Both ends start from the local clock's current date, with the time of day dropped
        /// because only year, month and day are kept.
        /// </summary>
        public DemoDetails()
        {
            _fromYear = DateTime.Now.Year;
            _fromMonth = DateTime.Now.Month;
            _fromDay = DateTime.Now.Day;

            _toYear = DateTime.Now.AddDays(DEMO_DAYS).Year;
            _toMonth = DateTime.Now.AddDays(DEMO_DAYS).Month;
            _toDay = DateTime.Now.AddDays(DEMO_DAYS).Day;
            _description = string.Empty;
        }

        /// <summary>
        /// Checks run in order and the first failing one's message is returned; an empty string
        /// means valid.
        /// </summary>
        public string ValidationErrorMessage()
        {
            if (To.Ticks <= From.Ticks) return "Your dates don't make any sense?";
            // A span of exactly DEMO_DAYS passes; only a longer one fails.
            if (To.Subtract(From) > new TimeSpan(DEMO_DAYS, 0, 0, 0)) return $"Currently you can only run a demo for {DEMO_DAYS} days";
            // A null or empty description fails, and so does any description shorter than two
            // characters.
            if (string.IsNullOrEmpty(Description) || Description.Length < 2) return "You must enter a description of the demo you are requesting an unlock for.";
            return string.Empty;
        }
    }
}
