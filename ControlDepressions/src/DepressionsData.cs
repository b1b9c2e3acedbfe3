/*
 * Holds the settings and results of one surface-depressions overlay and announces changes through
 * OnPropertyChanged or setValue, so an editor listening to the layer can react. The filter flag,
 * minimum depth and output flag are the inputs. The result raster, bitmap, area and maximum depth
 * are written back when a background computation finishes. GetActiveRealSurfaces supplies the
 * elevation layers to analyse, so ProjVars must be assigned before any computation starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using Mapper.HelperCode;

namespace ControlDepressions
{
    public class DepressionsData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "SurfaceDepressionsOverlay";

        private bool _filterDepressions;
        /// <summary>
        /// Depth threshold, in the surface's elevation units, used only when FilterDepressions is
        /// true; cells whose fill depth is at or below it are dropped from the result.
        /// </summary>
        private double _minDepressionsDepth = 0.1;
        private bool _outputSurfaceLayer = true;
        private RasterStore _resultRasterStore;
        private System.Windows.Media.Imaging.WriteableBitmap _resultBitmap;
        private double _depressionAreaM2;
        private double _maxDepthEncountered;
        private ProjectVariables _projVars;
        private int _utmZone = 0; // 0 signifies Unassigned
        private string _utmZoneNs = "S";
        private string _mapperId;

        public DepressionsData()
        {
            // Passes these four names to OverlayEditor.InitializeProperties; three of them are the
            // names the editor's change handler switches on to recompute or re-tint.
            OverlayEditor.InitializeProperties(this, "FilterDepressions", "MinDepressionsDepth", "OutputSurfaceLayer", "Opacity");
        }

        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Only a real change raises a notification, so reassigning the same project does
                // nothing.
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
                // Guarded so that setting the same value does not notify, because each
                // notification of this property makes the editor recompute the whole depression
                // grid.
                if (_filterDepressions != value)
                {
                    _filterDepressions = value;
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

        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            // Unlike the filter settings, this setter notifies even when the value is unchanged;
            // the editor does not recompute on it, and it is read when the window's close action
            // runs.
            set
            {
                _outputSurfaceLayer = value;
                OnPropertyChanged("OutputSurfaceLayer");
            }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            // Set to null at the start of each editor update and replaced when the background
            // computation completes, so null means there is no finished result.
            set
            {
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        public System.Windows.Media.Imaging.WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set
            {
                _resultBitmap = value;
                OnPropertyChanged("ResultBitmap");
            }
        }

        public double DepressionAreaM2
        {
            get { return _depressionAreaM2; }
            set { setValue(ref _depressionAreaM2, value, "DepressionAreaM2"); }
        }

        public double MaxDepthEncountered
        {
            get { return _maxDepthEncountered; }
            set { setValue(ref _maxDepthEncountered, value, "MaxDepthEncountered"); }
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

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built lazily from the prefix and Id on first read, so an Id whose text is 7
                // gives SurfaceDepressionsOverlay7; an explicit set replaces it and it is never
                // rebuilt afterwards.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail is produced for this overlay.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Keeps the project's elevation layers flagged IsActiveRealSurface; Cast throws if an
            // element is not an ElevationLayerVariables, and an unset ProjVars fails on
            // dereference.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }
    }
}
