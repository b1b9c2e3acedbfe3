/*
 * Layer model for resampling, holding the project, the target pixel size, a temporary opacity,
 * apply state and a UTM zone, each raising PropertyChanged through the base class when changed.
 * ResampleBy and SelectedPixelSize set each other, so the numeric size and the chosen entry from
 * SurfacingPixelSizeOptions stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;

namespace ControlResampleLayers
{
    public class ResampleLayerData : LayerVariables
    {
        /// <summary>
        /// Prefix of the lazily built MapperId, followed by the layer's Id.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "ResampleLayerOverlay";
        private ProjectVariables _projVars;

        /// <summary>
        /// Starts at 2.0 to match the entry that _selectedPixelSize starts on.
        /// </summary>
        private double _resampleBy = 2.0;
        private double _temporaryOpacity = 100;

        public ProjectVariables ProjVars
        {
            get => _projVars;
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        public double ResampleBy
        {
            get => _resampleBy;
            set
            {
                if (_resampleBy != value)
                {
                    _resampleBy = value;
                    // Picks the option whose size equals the new value; First throws if none
                    // matches, so only sizes from SurfacingPixelSizeOptions may be set. Setting
                    // SelectedPixelSize calls back into ResampleBy with the same value, and the
                    // equality check above ends that loop.
                    SelectedPixelSize = SurfacingPixelSizeOptions.Where(s => s.Item1 == _resampleBy).ToList().First();
                    OnPropertyChanged(nameof(ResampleBy));
                }
            }
        }

        public double TemporaryOpacity
        {
            get => _temporaryOpacity;
            set
            {
                if (_temporaryOpacity != value)
                {
                    _temporaryOpacity = value;
                    OnPropertyChanged(nameof(TemporaryOpacity));
                }
            }
        }

        /// <summary>
        /// A new list is built on every read, so its tuples are fresh instances each time.
        /// </summary>
        public List<Tuple<double, string>> SurfacingPixelSizeOptions => new List<Tuple<double, string>>()
        {
            Tuple.Create(0.125,"Mind. Blown."),
            Tuple.Create(0.25, "Overkill for most things"),
            Tuple.Create(0.5, "Precise terrain in small areas"),
            Tuple.Create(1.0, "Drain side slope work"),
            Tuple.Create(2.0, "Good for most purposes"),
            Tuple.Create(4.0, "For broad-acre drains work"),
            Tuple.Create(8.0, "For large scale contour bank/terrace designs"),
            Tuple.Create(16.0, "Large area topographical analysis work"),
            Tuple.Create(32.0, "Very large area topographical analysis work"),
            Tuple.Create(64.0, "Getting a little coarse aren't we?"),
            Tuple.Create(256.0, "You are not doing farm work are you"),
            Tuple.Create(512.0, "No doubt you have a good reason for this"),
            Tuple.Create(1024.0, "Huh?")
        };
        private Tuple<double, string> _selectedPixelSize = Tuple.Create(2.0, "Good for most purposes");

        public Tuple<double, string> SelectedPixelSize
        {
            get => _selectedPixelSize;
            set
            {
                // No equality check here: choosing 4.0 sets ResampleBy to 4.0, which sets
                // SelectedPixelSize to the 4.0 entry again; that call back into ResampleBy finds
                // 4.0 unchanged and stops.
                _selectedPixelSize = value;
                ResampleBy = _selectedPixelSize.Item1;
                OnPropertyChanged(nameof(SelectedPixelSize));
            }
        }
        private bool _canApply = true;

        /// <summary>
        /// Excluded from XML serialization, as is MapperId.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool CanApply
        {
            get => _canApply;
            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged(nameof(CanApply));
                }
            }
        }

        private int _utmZone;
        public int UtmZone
        {
            get => _utmZone;
            set
            {
                // Raises PropertyChanged on every set, even when the value is unchanged, as UtmNs
                // does.
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        private string _utmZoneNs = "S";
        public string UtmNs
        {
            get => _utmZoneNs;
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        private string _mapperId;

        [System.Xml.Serialization.XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built once from the prefix and Id and then cached, so a later Id change does not
                // alter it; the setter replaces the cached value, and setting null makes the next
                // read rebuild it.
                if (null == _mapperId)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }

                return _mapperId;
            }
            set => _mapperId = value;
        }

        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail image is produced for this layer type.
            return null;
        }
    }
}
