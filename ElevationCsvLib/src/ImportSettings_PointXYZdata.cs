/*
 * Holds the user's choices for importing delimited point files with X, Y and Z columns, and
 * reports each assignment to bound listeners through PropertyChanged. Settings that change how raw
 * lines are skipped or split (header flag, skipped line count, field delimiter, merging of
 * delimiters) first raise PreviewReloadRequiredEvent and then PropertyChanged, so a subscriber can
 * rebuild the preview from the new value. Column positions are plain integers, and -1 marks a
 * column not yet chosen. Setters for flags, enums and the skip count ignore an unchanged value,
 * while the remaining setters notify on every assignment.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ElevationCsvLib
{
    public class ImportSettings_PointXYZdata : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection rather than null, so readers can enumerate it at once.
        /// Adding or removing items raises only the collection's own CollectionChanged, while
        /// replacing the whole collection through the setter raises PropertyChanged for HeaderList.
        /// </summary>
        private ObservableCollection<string> _headerList = new ObservableCollection<string>();
        public ObservableCollection<string> HeaderList
        {
            get { return _headerList; }
            set
            {
                // There is no equality check here, so assigning the same instance again still
                // raises PropertyChanged.
                _headerList = value;
                OnPropertyChanged("HeaderList");
            }
        }

        /// <summary>
        /// Defaults to true, so loading proceeds without a click unless a caller clears it.
        /// </summary>
        private bool _loadAutomatically = true;
        /// <summary>
        /// If true, the "LoadClicked" event is fired in "ImportDataFileOptions.xaml.cs
        /// otherwise, the user must click on the Load button.
        /// This is used for ESRI XYZ files where we know the definition of these files so we can
        /// Set these options and then - since the XYZ files are so large (3 to 4mB) - 
        /// we want to go ahead and load these files so that we do not
        /// load the entire file to preview it - which causes an out-of-memory error!
        /// </summary>
        public bool LoadAutomatically
        {
            get { return _loadAutomatically; }
            set
            {
                if (_loadAutomatically != value)
                {
                    _loadAutomatically = value;
                    OnPropertyChanged("LoadAutomatically");
                }
            }
        }

        private bool _hasHeaders;
        public bool HasHeaders
        {
            get { return _hasHeaders; }
            set
            {
                if (_hasHeaders != value)
                {
                    _hasHeaders = value;
                    // The new value is stored before the reload event fires, so reload handlers
                    // that read HasHeaders see the updated flag; PropertyChanged follows only
                    // after they return.
                    RaisePreviewReloadRequiredEvent();
                    OnPropertyChanged("HasHeaders");
                }
            }
        }

        /// <summary>
        /// Defaults to true, unlike the other flags, which start false.
        /// </summary>
        private bool _hasCoordinates = true;
        public bool HasCoordinates
        {
            get { return _hasCoordinates; }
            set
            {
                if (_hasCoordinates != value)
                {
                    _hasCoordinates = value;
                    OnPropertyChanged("HasCoordinates");
                }
            }
        }
        /// <summary>
        /// Defaults to 0, meaning no lines are skipped; the setter accepts any integer, including
        /// negative values, without checking it.
        /// </summary>
        private int _numberOfLinesToIgnore;
        /// <summary>
        /// How many lines to skip over at the start of the file.
        /// This is useful if the actual data does not start on line
        /// one of the file or skipping over comment lines.
        /// </summary>
        public int NumberOfLinesToIgnore
        {
            get { return _numberOfLinesToIgnore; }
            set
            {
                if (_numberOfLinesToIgnore != value)
                {
                    _numberOfLinesToIgnore = value;
                    RaisePreviewReloadRequiredEvent();
                    OnPropertyChanged("NumberOfLinesToIgnore");
                }
            }
        }

        /// <summary>
        /// The default of -1 means no field is selected. The setter does not check the value
        /// against HeaderList, so an index of 2 refers to the third field of a line only if that
        /// field exists.
        /// </summary>
        private int _latitudeIndex = -1;
        /// <summary>
        /// Index into list of items
        /// </summary>
        public int LatitudeIndex
        {
            get { return _latitudeIndex; }
            set
            {
                _latitudeIndex = value;
                OnPropertyChanged("LatitudeIndex");
            }
        }

        private int _longitudeIndex = -1;
        /// <summary>
        /// Index into list of items.
        /// </summary>
        public int LongitudeIndex
        {
            get { return _longitudeIndex; }
            set
            {
                _longitudeIndex = value;
                OnPropertyChanged("LongitudeIndex");
            }
        }

        /// <summary>
        /// Follows the same -1 rule as the latitude and longitude indices and is likewise not
        /// validated.
        /// </summary>
        private int _zValueIndex = -1;
        public int ZValueIndex
        {
            get { return _zValueIndex; }
            set
            {
                _zValueIndex = value;
                OnPropertyChanged("ZValueIndex");
            }
        }

        /// <summary>
        /// Defaults to meters; the setter notifies even when the same unit is assigned again.
        /// </summary>
        private LengthTypes _zUnits = LengthTypes.Meters;
        public LengthTypes ZUnits
        {
            get { return _zUnits; }
            set
            {
                _zUnits = value;
                OnPropertyChanged("ZUnits");
            }
        }

        /// <summary>
        /// Values are kept as text. Items added to the existing list raise no notification; only
        /// assigning a new list raises PropertyChanged.
        /// </summary>
        private List<string> _zValuesToExclude = new List<string>();
        /// <summary>
        /// List of z-values to exclude, for example 1.70141E+38.
        /// </summary>
        public List<string> ZValuesToExclude
        {
            get { return _zValuesToExclude; }
            set
            {
                _zValuesToExclude = value;
                OnPropertyChanged("ZValuesToExclude");
            }
        }

        /// <summary>
        /// Defaults to comma. A change re-splits every line, which is why it requests a preview
        /// reload.
        /// </summary>
        private ImportFileDelimiters _fieldDelimiter = ImportFileDelimiters.Comma;
        public ImportFileDelimiters FieldDelimiter
        {
            get { return _fieldDelimiter; }
            set
            {
                if (_fieldDelimiter != value)
                {
                    _fieldDelimiter = value;
                    RaisePreviewReloadRequiredEvent();
                    OnPropertyChanged("FieldDelimiter");
                }
            }
        }

        /// <summary>
        /// Unlike FieldDelimiter, a change here raises only PropertyChanged and no preview reload.
        /// The field starts at the enum's zero value.
        /// </summary>
        private ImportDecimalSeparators _decimalSeparator;
        public ImportDecimalSeparators DecimalSeparator
        {
            get { return _decimalSeparator; }
            set
            {
                if (_decimalSeparator != value)
                {
                    _decimalSeparator = value;
                    OnPropertyChanged("DecimalSeparator");
                }
            }
        }

        /// <summary>
        /// Defaults to false. Toggling it changes how many fields a line yields, so it requests a
        /// preview reload.
        /// </summary>
        private bool _mergeConsecutiveDelimiters;
        /// <summary>
        /// If true, merge consecutive delimiters into one
        /// </summary>
        public bool MergeConsecutiveDelimiters
        {
            get { return _mergeConsecutiveDelimiters; }
            set
            {
                if (_mergeConsecutiveDelimiters != value)
                {
                    _mergeConsecutiveDelimiters = value;
                    RaisePreviewReloadRequiredEvent();
                    OnPropertyChanged("MergeConsecutiveDelimiters");
                }
            }
        }

        /// <summary>
        /// Starts at the enum's zero value and raises no preview reload when changed.
        /// </summary>
        private ImportCoordinateType _coordinateType;
        /// <summary>
        /// The 3 coordinate types: UTM, Latitude-Longitude, Custom
        /// </summary>
        public ImportCoordinateType CoordinateType
        {
            get { return _coordinateType; }
            set
            {
                if (_coordinateType != value)
                {
                    _coordinateType = value;
                    OnPropertyChanged("CoordinateType");
                }
            }
        }

        /// <summary>
        /// Starts at the enum's zero value; as with the other format enums, a change raises only
        /// PropertyChanged.
        /// </summary>
        private ImportDegreesFormat _degreesFormat;
        public ImportDegreesFormat DegreesFormat
        {
            get { return _degreesFormat; }
            set
            {
                if (_degreesFormat != value)
                {
                    _degreesFormat = value;
                    OnPropertyChanged("DegreesFormat");
                }
            }
        }

        /// <summary>
        /// Starts at the enum's zero value and notifies only when the value actually changes.
        /// </summary>
        private ImportHemisphereIndicator _hemisphereIndicator;
        public ImportHemisphereIndicator HemisphereIndicator
        {
            get { return _hemisphereIndicator; }
            set
            {
                if (_hemisphereIndicator != value)
                {
                    _hemisphereIndicator = value;
                    OnPropertyChanged("HemisphereIndicator");
                }
            }
        }

        /// <summary>
        /// -1 means no hemisphere column is selected; the index is not validated against the header
        /// count.
        /// </summary>
        private int _latitudeHemisphereIndex = -1;
        public int LatitudeHemisphereIndex
        {
            get { return _latitudeHemisphereIndex; }
            set
            {
                _latitudeHemisphereIndex = value;
                OnPropertyChanged("LatitudeHemisphereIndex");
            }
        }

        /// <summary>
        /// Uses the same -1 rule as LatitudeHemisphereIndex.
        /// </summary>
        private int _longitudeHemisphereIndex = -1;
        public int LongitudeHemisphereIndex
        {
            get { return _longitudeHemisphereIndex; }
            set
            {
                _longitudeHemisphereIndex = value;
                OnPropertyChanged("LongitudeHemisphereIndex");
            }
        }

        /// <summary>
        /// Starts at the enum's zero value and notifies only on a real change.
        /// </summary>
        private ImportUtmZoneChoice _utmZoneChoice;
        public ImportUtmZoneChoice UtmZoneChoice
        {
            get { return _utmZoneChoice; }
            set
            {
                if (_utmZoneChoice != value)
                {
                    _utmZoneChoice = value;
                    OnPropertyChanged("UtmZoneChoice");
                }
            }
        }

        /// <summary>
        /// -1 means no zone column is selected; as with the other indices, every assignment
        /// notifies.
        /// </summary>
        private int _utmZoneIndex = -1;
        public int UtmZoneIndex
        {
            get { return _utmZoneIndex; }
            set
            {
                _utmZoneIndex = value;
                OnPropertyChanged("UtmZoneIndex");
            }
        }

        /// <summary>
        /// Starts at zone 1; the setter does not restrict the range.
        /// </summary>
        private int _manualUtmZone = 1;
        public int ManualUtmZone
        {
            get { return _manualUtmZone; }
            set
            {
                _manualUtmZone = value;
                OnPropertyChanged("ManualUtmZone");
            }
        }

        /// <summary>
        /// Starts as "S"; any string is accepted without validation.
        /// </summary>
        private string _manualUtmHemisphere = "S";
        public string ManualUtmHemisphere
        {
            get { return _manualUtmHemisphere; }
            set
            {
                _manualUtmHemisphere = value;
                OnPropertyChanged("ManualUtmHemisphere");
            }
        }

        /// <summary>
        /// A plain auto-property, so changing Filename raises neither PropertyChanged nor a preview
        /// reload.
        /// </summary>
        public string Filename { get; set; }

         /// <summary>
         /// Starts at 1 and notifies on every assignment, even an unchanged count.
         /// </summary>
         private int _fileCount = 1;
        /// <summary>
        /// How many files are being loaded.
        /// This is used only to inform user, when warranted.
        /// </summary>
        public int FileCount
        {
            get { return _fileCount; }
            set
            {
                _fileCount = value;
                OnPropertyChanged("FileCount");
            }
        }

        /// <summary>
        /// Starts as null; the setter accepts null and notifies without comparing against the
        /// current projection.
        /// </summary>
        private DotSpatial.Projections.ProjectionInfo _customCoordinateSystem;
        /// <summary>
        /// If "CoordinateType" == ImportCoordinateType.Projection,
        /// then this defines the CustomProjectionCoordinateSystem;
        /// otherwise, this is set to null.
        /// </summary>
        public DotSpatial.Projections.ProjectionInfo CustomCoordinateSystem
        {
            get { return _customCoordinateSystem; }
            set
            {
                _customCoordinateSystem = value;
                OnPropertyChanged("CustomCoordinateSystem");
            }
        }

        /// <summary>
        /// Only four setters raise this event: HasHeaders, NumberOfLinesToIgnore, FieldDelimiter
        /// and MergeConsecutiveDelimiters, each only when its value actually changes.
        /// </summary>
        public event EventHandler PreviewReloadRequiredEvent;
        private void RaisePreviewReloadRequiredEvent()
        {
            // The check avoids a NullReferenceException when nothing has subscribed; handlers
            // receive this instance and an empty EventArgs.
            if (PreviewReloadRequiredEvent != null)
                PreviewReloadRequiredEvent(this, new EventArgs());
        }


        #region PropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name passed in must match the property name exactly, or WPF bindings listening for
        /// that property will not refresh.
        /// </summary>
        private void OnPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
        #endregion // PropertyChanged
    }
}
