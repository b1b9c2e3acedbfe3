using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlWetnessIndex
{
    /// <summary>
    /// Enum for the possible outputs of the wetness index overlay.
    /// </summary>
    public enum WetnessOutputs
    {
        WetnessIndex,
        Slope,
        MaxSlopeDirection,
        CatchmentArea
    }

    /// <summary>
    /// Settings and results for one wetness index overlay layer. It raises PropertyChanged, and the
    /// editor reacts to that.
    /// </summary>
    public class WetnessIndexData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX                = "WetnessIndexOverlay";

        private bool _filterDepressions;
        /// <summary>
        /// Depression settings are stored and watched, but the editor shown here never reads them.
        /// </summary>
        private double _minDepressionsDepth = 0.1;
        private int _preprocessingSmoothingSteps = 5;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private WriteableBitmap _resultBitmap;

        private ProjectVariables _projVars;
        private int _utmZone;
        private string _utmZoneNs = "S";
        private WetnessOutputs _wetnessOutput;
        private string _mapperId;

        /// <summary>
        /// Constructor for WetnessIndexData layer properties.
        /// </summary>
        public WetnessIndexData()
        {
            // This object watches the properties which its paths passed to, and send PropertyChanged events, if they are valid.
            ControlOverlays.OverlayEditor.InitializeProperties(
            this,
            nameof(FilterDepressions),
            nameof(MinDepressionsDepth),
            nameof(OutputSurfaceLayer),
            nameof(PreprocessingSmoothingSteps),
            nameof(Opacity),
            nameof(WetnessOutput));
        }

        public ProjectVariables ProjVars { 
            get => _projVars; 
            set { 
                if(_projVars != value) {_projVars = value; OnPropertyChanged(nameof(ProjVars)); }
            } 
        }

        /// <summary>
        /// Property for saving the chosen wetness output when the data is serialized.
        /// </summary>
        public WetnessOutputs WetnessOutput {
            get => _wetnessOutput;
            set {
                if(_wetnessOutput != value) {
                    _wetnessOutput = value;
                    OnPropertyChanged(nameof(WetnessOutput));
                }
            }
        }

        /// <summary>
        /// Property for saving whether or not the user wants the wetness index to filter
        /// depressions (note: filter depressions before smoothing).
        /// </summary>
        public bool FilterDepressions {
            get => _filterDepressions;
            set {
                if(_filterDepressions != value) {
                    _filterDepressions = value;
                    OnPropertyChanged(nameof(FilterDepressions));
                }
            }
        }

        /// <summary>
        /// Property for saving the minimum depressions depth.
        /// </summary>
        public double MinDepressionsDepth {
            get => _minDepressionsDepth; 
            set {
                if(_minDepressionsDepth != value) {
                    _minDepressionsDepth = value;
                    OnPropertyChanged(nameof(MinDepressionsDepth));
                }
            }
        }

        /// <summary>
        /// Property for saving the number of smoothing steps.
        /// </summary>
        public int PreprocessingSmoothingSteps {
            get => _preprocessingSmoothingSteps; 
            set {
                if(_preprocessingSmoothingSteps != value) {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged(nameof(PreprocessingSmoothingSteps));
                }
            }
        }

        /// <summary>
        /// Property for saving whether or not the result can be put in a new layer.
        /// </summary>
        public bool OutputSurfaceLayer {
            get => _outputSurfaceLayer;
            set {
                // Unlike the settings above, the properties from here down raise PropertyChanged
                // on every set, even when the value has not changed.
                _outputSurfaceLayer = value;
                OnPropertyChanged(nameof(OutputSurfaceLayer));
            }
        }

        /// <summary>
        /// Property for saving the spatial result of the overlay as a raster.
        /// </summary>
        public RasterStore ResultRasterStore {
            get => _resultRasterStore;
            set {
                _resultRasterStore = value;
                OnPropertyChanged(nameof(ResultRasterStore));
            }
        }

        /// <summary>
        /// Property for saving the bitmap of the result, this is used when the result is
        /// put into an elevation layer to be immediately shown in the map.
        /// </summary>
        public WriteableBitmap ResultBitmap {
            get => _resultBitmap;
            set {
                _resultBitmap = value;
                OnPropertyChanged(nameof(ResultBitmap));
            }
        }

        /// <summary>
        /// Property for saving the utm zone, this is used when the result is
        /// put into an elevation layer.
        /// </summary>
        public int UtmZone {
            get => _utmZone;
            set {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        /// <summary>
        /// Property for saving the North/South location, this is used when the result is
        /// put into an elevation layer.
        /// </summary>
        public string UtmNs {
            get => _utmZoneNs;
            set {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        /// <summary>
        /// Creates a mapper id from the prefix and this layer's id
        /// </summary>
        [XmlIgnore]
        public override string MapperId {
            get {
                // The id is built once from Id and cached; if Id changes after the first read, the
                // old id stays until the setter replaces it.
                if (_mapperId == null) {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
             set => _mapperId = value; 
        }



        /// <summary>
        /// Returns no thumbview
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns>Always null</returns>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // This layer has no thumbnail image.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Throws if ProjVars has not been set. Layers that are not ElevationLayerVariables
            // make Cast throw.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
