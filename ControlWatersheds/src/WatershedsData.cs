/*
 * Holds the settings and results of a watersheds overlay layer and exposes them through change
 * notifications. ProjVars and the four computation settings raise PropertyChanged only when the
 * value really changes, so assigning the same value does not make the editor, which reacts to
 * these property names, start another segmentation run. The result and coordinate-zone properties
 * raise the event on every assignment. ProjVars must be set before GetActiveRealSurfaces is
 * called, since that method reads its elevation layers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using CommonLib.HelperCode;
using ControlLayerManagement;

namespace ControlWatersheds
{
    public class WatershedsData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "WatershedsOverlay";

        private ProjectVariables _projVars;
        private bool _filterDepressions;
        /// <summary>
        /// Defaults are a minimum depression depth of 0.1, five smoothing passes, the Solneto
        /// segmentation and surface output turned on.
        /// </summary>
        private double _minDepressionsDepth = 0.1;
        private int _preprocessingSmoothingSteps = 5;
        private SegmentationMethods _segmentationMethod = SegmentationMethods.Solneto;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;
        private string _utmZoneNs ="S";
        private int _utmZone;
        private string _mapperId;
 

        #region "Constructors"
        /// <summary>
        /// Passes this layer and the names of the properties to show to the overlay editor window;
        /// each string names a property declared here or, for Opacity, on the base class.
        /// </summary>
        public WatershedsData()
        {
            //Set properties to show in OverlayEditorWindow (OverlayEditorControl)
            OverlayEditor.InitializeProperties(this, new string[] { "FilterDepressions", "MinDepressionsDepth", 
                "OutputSurfaceLayer", "PreprocessingSmoothingSteps", "Opacity", "SegmentationMethod"});
        }


        #endregion

        #region Properties

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                }
            }
        }

        public bool FilterDepressions
        {
            get { return _filterDepressions; }
            set
            {
                if (_filterDepressions != value)
                {
                    _filterDepressions = value;
                    // The string passed to OnPropertyChanged is the case label the editor switches
                    // on, so renaming it here without changing the editor stops the overlay from
                    // refreshing.
                    OnPropertyChanged("FilterDepressions");
                }
            }
        }

        public double MinDepressionsDepth
        {
            get { return _minDepressionsDepth; }
            set
            {
                if (_minDepressionsDepth != value)
                {
                    _minDepressionsDepth = value;
                    OnPropertyChanged("MinDepressionsDepth");
                }
            }
        }

        public int PreprocessingSmoothingSteps
        {
            get { return _preprocessingSmoothingSteps; }
            set
            {
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged("PreprocessingSmoothingSteps");
                }
            }
        }

        public SegmentationMethods SegmentationMethod
        {
            get { return _segmentationMethod; }
            set
            {
                if (_segmentationMethod != value)
                {
                    _segmentationMethod = value;
                    OnPropertyChanged("SegmentationMethod");
                }
            }
        }

        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set
            {
                // No change check here: every assignment raises the event, even with the same
                // value.
                _outputSurfaceLayer = value;
                OnPropertyChanged("OutputSurfaceLayer");
            }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set
            {
                // The editor sets this to null when a run starts and to the new store when a run
                // finishes.
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                _resultBitmap = value;
                OnPropertyChanged("ResultBitmap");
            }
        }

        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }


        /// <summary>
        /// Left out of XML serialization; on first read the id is built from MAPPER_ID_PREFIX and
        /// Id, and later reads return that stored string unless the setter replaces it.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + this.Id.ToString();
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// No thumbview is created for this layer.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Returns, as a new list, every elevation layer of the project whose IsActiveRealSurface
        /// is true; the editor merges the list when it has several entries and uses the single
        /// entry directly otherwise.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface).ToList();
        }



        #endregion

    }

}
