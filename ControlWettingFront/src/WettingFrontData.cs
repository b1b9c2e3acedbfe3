/*
 * Holds the settings and results of one wetting-front overlay as change-notifying properties that
 * the editor and its window bind to. The elevation comes in through WettingFrontElevation, which
 * clamps it to the ElevationMinimum–ElevationMaximum range. The two range setters pull an
 * out-of-range front back inside whenever the range moves. After each calculation the editor
 * writes the raster, its bitmap and the submerged area back into ResultRasterStore, ResultBitmap
 * and SubmergedArea. GetActiveRealSurfaces reads the project's elevation layers, so ProjVars must
 * be set first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;

namespace ControlWettingFront
{
    public class WettingFrontData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "WettingFrontOverlay";

        private ProjectVariables _projVars;
        private bool _reversed = false;
        /// <summary>
        /// Percentage from 0 to 100; the editor divides it by 100 before passing it to the map, so
        /// the default 100 becomes 1.0.
        /// </summary>
        private double _temporaryOpacity = 100;
        private double _wettingFrontElevation;
        private double _submergedArea;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore = null;
        private WriteableBitmap _resultBitmap;
        private int _utmZone;
        private string _utmZoneNs = "S";
        private string _mapperId;

        public WettingFrontData()
        {
            // Hands the names of four properties to OverlayEditor.InitializeProperties; the range,
            // UTM and result properties are not among them.
            OverlayEditor.InitializeProperties(this, "TemporaryOpacity", "Reversed", "WettingFrontElevation", "OutputSurfaceLayer");
        }

        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => base.setValue(ref _projVars, value, "ProjVars");
        }

        public double TemporaryOpacity
        {
            get => _temporaryOpacity;
            set => base.setValue(ref _temporaryOpacity, value, "TemporaryOpacity");
        }

        public bool Reversed
        {
            get => _reversed;
            set => base.setValue(ref _reversed, value, "Reversed");
        }

        private double _elevationMinimum = 0;
        public double ElevationMinimum
        {
            get => _elevationMinimum;
            set
            {
                // The bool from setValue gates the check, so reassigning the same minimum does
                // nothing. An out-of-range front is written straight into its field at the new
                // minimum; for example, a front of 5 and a new minimum of 12 leave the front at
                // 12.
                if (base.setValue(ref _elevationMinimum, value, "ElevationMinimum"))
                {
                    // check that wetting front with current value is still valid
                    if (WettingFrontElevation < _elevationMinimum)
                        base.setValue(ref _wettingFrontElevation, _elevationMinimum, "WettingFrontElevation");
                }
            }
        }

        private double _elevationMaximum = 100;
        public double ElevationMaximum
        {
            get => _elevationMaximum;
            set
            {
                // Unlike the minimum, this goes through the WettingFrontElevation setter, which
                // clamps to the new maximum anyway; a front of 80 with the maximum set to 60 ends
                // at 60.
                if (base.setValue(ref _elevationMaximum, value, "ElevationMaximum"))
                {
                    // check that wetting front with current value is still valid
                    if (WettingFrontElevation > _elevationMaximum)
                        WettingFrontElevation = _elevationMaximum;
                }
            }
        }


        public double WettingFrontElevation
        {
            get => _wettingFrontElevation;
            set 
            {
                // Out-of-range values are stored as the nearest bound: with a range of 10–50,
                // setting 60 stores 50 and setting 3 stores 10. If the minimum ever exceeds the
                // maximum, the maximum test runs first and wins.
                if (value > ElevationMaximum)
                    base.setValue(ref _wettingFrontElevation, ElevationMaximum, "WettingFrontElevation");
                else if (value < ElevationMinimum)
                    base.setValue(ref _wettingFrontElevation, ElevationMinimum, "WettingFrontElevation");
                else                  
                    base.setValue(ref _wettingFrontElevation, value, "WettingFrontElevation");
            }
        }

        public double SubmergedArea
        {
            get => _submergedArea;
            set => base.setValue(ref _submergedArea, value, "SubmergedArea");
        }

        /// <summary>
        /// When true, the window's close button adds the result raster to the project as an
        /// elevation layer.
        /// </summary>
        public bool OutputSurfaceLayer
        {
            get => _outputSurfaceLayer;
            set => base.setValue(ref _outputSurfaceLayer, value, "OutputSurfaceLayer");
        }

        public RasterStore ResultRasterStore
        {
            get => _resultRasterStore;
            set => base.setValue(ref _resultRasterStore, value, "ResultRasterStore");
        }

        public WriteableBitmap ResultBitmap
        {
            get => _resultBitmap;
            set => base.setValue(ref _resultBitmap, value, "ResultBitmap");
        }

        public int UtmZone
        {
            get => _utmZone;
            set => base.setValue(ref _utmZone, value, "UtmZone");
        }

        public string UtmNs
        {
            get => _utmZoneNs;
            set => base.setValue(ref _utmZoneNs, value, "UtmNs");
        }

        /// <summary>
        /// Built from MAPPER_ID_PREFIX and Id on the first read and then cached. XmlIgnore keeps it
        /// out of XML, so a deserialized object rebuilds it on its first read.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();

                return _mapperId;
            }
            set { _mapperId = value; }
        }

        #region LayerVariables Members

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        #endregion
        #region private methods



        /// <summary>
        /// Keeps only the elevation layers with IsActiveRealSurface set; Cast throws if any layer
        /// is not an ElevationLayerVariables.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers
                .Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface).ToList();
        }

        #endregion

    }
}
