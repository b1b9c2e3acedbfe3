/*
 * Checks a three-column longitude, latitude, elevation CSV before import. ColumnSanityCheck reads
 * the header once, shows a translated message box and returns false at the first problem, and
 * reports the elevation unit. CsvLineValidation then checks each split data row and returns an
 * error text instead of showing anything.
 */
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommonLib.HelperCode
{
    public static class FileSanityCheck
    {
        /// <summary>
        /// Accepted elevation names, compared after isElevationColumn lowercases the name, strips
        /// '(ft)' and '(m)' and trims it.
        /// </summary>
        static readonly List<string> _pattern = new List<string>() { "elev", "elevation", "height", "z", "alt", "altitude" };
        /// <summary>
        /// Validates the CSV header: exactly "longitude" then "latitude" in any case, then an
        /// elevation column. Returns false after showing a message; unit is Meters unless the third
        /// name has "(ft)" in any case.
        /// </summary>
        public static bool ColumnSanityCheck(string title, string fileName, string expectedColumns, out LengthTypes unit)
        {
            // Set before any return because it is an out parameter, so every failed check leaves
            // it at Meters.
            unit = LengthTypes.Meters;
            List<string> titles = new List<string>();

            // the file has no header line
            if (string.IsNullOrEmpty(title))
            {
                MessageBoxHelper.Show(Translation._("Failed to read column data.") + Environment.NewLine +
                    Translation._("Expected columns: {0}", expectedColumns),
                    fileName);
                return false;
            }
            else
                titles = title.Split(',').ToList();

            // the file has the wrong number of columns
            if (titles.Count < 3)
            {
                MessageBoxHelper.Show(Translation._("Not enough columns.") + Environment.NewLine +
                    Translation._("Expected columns: {0}", expectedColumns),
                     fileName);
                return false;
            }

            // the file has the wrong column names
            if (titles[0].ToLower() != "longitude" || titles[1].ToLower() != "latitude")
            {
                MessageBoxHelper.Show(Translation._("Wrong column names.") + Environment.NewLine + title + Environment.NewLine +
                    Translation._("Expected columns: {0}", expectedColumns),
                     fileName);
                return false;
            }

            // this column is not standard
            if (!isElevationColumn(titles[2]))
            {
                if (MessageBoxHelper.ShowResult(Translation._("Do you want to use {0} column for elevation?", titles[2]) + Environment.NewLine +
                    Translation._("Expected column name: ") + "Elevation", fileName, System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
                    return false;
            }

            // the elevation is measured in feet
            if (titles[2].ToLower().Contains("(ft)"))
            {
                unit = LengthTypes.Feet;
            }

            return true;
        }

        static bool isElevationColumn(string column)
        {
            // For example 'Elevation (ft)' becomes 'elevation' and 'Height(m)' becomes 'height',
            // and both match. Other unit tags such as '(km)' are not stripped.
            column = column.ToLower().Replace("(ft)", "").Replace("(m)", "").Trim();
            return _pattern.Any(p => p == column);
        }

        public static (bool ok, string errorDetail) CsvLineValidation(string fileName, string [] vals)
        {
            // Missing or empty fields fail first, before any number check or parsing.
            if (vals.Length < 3 || vals[0].Length == 0 || vals[1].Length == 0 || vals[2].Length == 0)
                return (false, fileName + "-" + Translation._("has empty value"));

            if (!vals[0].IsValidDouble(true) || !vals[1].IsValidDouble(true) || !vals[2].IsValidDouble(true))
                return (false, fileName + "-" + Translation._("has wrong number"));

            try
            {
                double longitude = double.Parse(vals[0], CultureInfo.InvariantCulture);
                double latitude = double.Parse(vals[1], CultureInfo.InvariantCulture);

                // Bounds are strict, so exactly 180, -180, 90 or -90 is rejected. The elevation
                // value is checked only as a number.
                if (longitude >= 180 || longitude <= -180 || latitude >= 90 || latitude <= -90)
                    return (false, fileName + "-" + Translation._("latitude or longitude are invalid (out of range)"));
            }
            catch (Exception)
            {
                return (false, fileName + "-" + Translation._("latitude or longitude are invalid"));
            }


            return (true, string.Empty);
        }
    }
}
