/*
 * Describes one labelled point on a map: its location, a numeric value with a lock flag, caption
 * text, symbol shape, size and color, text size and rotation, and a subregion-title flag.
 * Construction hands the new instance to CacheUtil.RestoreFromCache. The properties marked with
 * the Cache attribute, some with a literal argument, are the ones tied to that cache. Every setter
 * goes through the base class setValue with the property's name. ToCsvString turns the point into
 * one comma-separated row and converts its grid location to latitude and longitude for the given
 * zone.
 */
using CommonLib.HelperCode;
using Shapes;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using STD = System.Text.RegularExpressions;


namespace ControlOverlays.Models
{
    [DataContract]
    public class PointLabel : NotifyPropertyChanged, ICacheable
    {

        public PointLabel()
        {
            CacheUtil.RestoreFromCache(this);
        }

        public Point _location;
        private double _value;
        private bool _valueIsLocked;
        private string _label;
        private double _textSize;
        private PointTypes _symbol;
        private double _symbolSize;
        private double _textRotation;
        private Color _symbolColor = Colors.Red;
        private bool _isSubregionTitle;

        [DataMember]
        public Point Location
        {
            get => _location;
            set => setValue(ref _location, value, nameof(Location));
        }

        [DataMember]
        public double Value
        {
            get => _value;
            set => setValue(ref _value, value, nameof(Value));
        }

        [DataMember]
        public bool ValueIsLocked
        {
            get => _valueIsLocked;
            set => setValue(ref _valueIsLocked, value, nameof(ValueIsLocked));
        }

        [DataMember]
        public string Label
        {
            // A null label reads as an empty string, and ToCsvString then leaves out the label
            // field.
            get => _label ?? "";
            set => setValue(ref _label, value, nameof(Label));
        }

        [Cache(12.0)]
        [DataMember]
        public double TextSize
        {
            get => _textSize;
            set => setValue(ref _textSize, value, nameof(TextSize));
        }

        [Cache(PointTypes.Circle)]
        [DataMember]
        public PointTypes Symbol
        {
            get => _symbol;
            set => setValue(ref _symbol, value, nameof(Symbol));
        }

        [Cache(6.0)]
        [DataMember]
        public double SymbolSize
        {
            get => _symbolSize;
            set => setValue(ref _symbolSize, value, nameof(SymbolSize));
        }

        [DataMember]
        public double TextRotation
        {
            get => _textRotation;
            // The incoming angle first passes through AngleCalcs.NormalizeAngle0To360. As a
            // result, both the change check and the stored value use the normalized result, not
            // the raw argument.
            set => setValue(ref _textRotation, AngleCalcs.NormalizeAngle0To360(value), nameof(TextRotation));
        }

        [Cache]
        [DataMember]
        public Color SymbolColor
        {
            get => _symbolColor;
            set => setValue(ref _symbolColor, value, nameof(SymbolColor));
        }

        [Cache(false)]
        [DataMember]
        public bool IsSubregionTitle
        {
            get=> _isSubregionTitle;
            set=> setValue(ref _isSubregionTitle, value, nameof(IsSubregionTitle));
        }

        public string ToCsvString(int utmZone, string utmNs)
        {

            // Zone number and hemisphere text are joined into one token, for example zone 33 with
            // "N" gives "33N". This token goes to the converter and is also written as the third
            // field.
            var zcmbd = utmZone.ToString() + utmNs;
            var lat = 0.0; var lon = 0.0;
            // Location.Y is passed before Location.X, and the converter fills lat and lon by
            // reference.
            CoordsConvert.IUTM2LatLon(Location.Y, Location.X, zcmbd, ref lat, ref lon);
            var sb = new StringBuilder();
            // Invariant culture keeps the decimal separator a period, so numbers never add stray
            // commas to the row.
            sb.Append(Location.X.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(Location.Y.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(zcmbd);
            sb.Append(',');
            sb.Append(lon.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(lat.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            // The value is converted to the current length unit, fixed at three decimals and
            // followed directly by the unit abbreviation with no space. For example, a converted
            // 12.3456 becomes "12.346" plus the abbreviation.
            sb.Append(Units.Meters2ChosenLengthUnits(this.Value).ToString("F3", CultureInfo.InvariantCulture) + Units.CurrentLengthUnitAbbreviation());
            // An empty label leaves the row at six fields; otherwise a seventh, quoted field is
            // added.
            if(!string.IsNullOrEmpty(this.Label))
            {

                sb.Append(',');
                // Double quotes inside the label become single quotes so the surrounding quotes
                // stay balanced. For example, Say "hi" is written as "Say 'hi'".
                string s = string.Format("\"{0}\"", this.Label.Replace('"', '\''));
                sb.Append(s);
            }
            return sb.ToString();
        }
    }
}
