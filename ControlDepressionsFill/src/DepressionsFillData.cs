/*
 * Holds the settings and results of the depressions fill layer: the project variables that supply
 * elevation surfaces, whether the filled result should be kept as a surface, and the raster and
 * bitmap the editor writes after each run. Property setters raise change notifications, so the
 * bound window and the editor react to edits. The editor reads active surfaces through
 * GetActiveRealSurfaces and stores its output in ResultRasterStore and ResultBitmap.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlDepressionsFill
{
    public class DepressionsFillData : LayerVariables
    {
        public DepressionsFillData()
        {
            OverlayEditor.InitializeProperties(this, nameof(OutputSurfaceLayer), nameof(Opacity));
        }
        public const string MAPPER_ID_PREFIX = "SurfaceDepressionsFillDesign";

        private ProjectVariables _projVars = null;
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                // Notifies only on an actual change, unlike the other setters here, which notify
                // on every assignment.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        private bool _outputSurfaceLayer = true;
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set { _outputSurfaceLayer = value; OnPropertyChanged(nameof(OutputSurfaceLayer)); }
        }


        private RasterStore _resultRasterStore = null;
        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); }
        }

        private WriteableBitmap _resultBitmap = null;
        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }

        private int _utmZone = 0;
        public int UtmZone
        {
            get { return _utmZone; }
            set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); }
        }


        private string _utmZoneNs = "S";
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); }
        }

        private string _mapperId = null;
        /// <summary>
        /// Built from the prefix and Id on first read and excluded from XML, so after loading it is
        /// rebuilt from Id unless it is assigned.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get { if (_mapperId == null) { _mapperId = MAPPER_ID_PREFIX + Id.ToString(); }
                return _mapperId; }
            set { _mapperId = value; }
        }

        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail is produced for this layer; callers get null.
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Requires ProjVars to be set; Cast throws if any elevation layer is not an
            // ElevationLayerVariables, and the list is empty when no layer is an active real
            // surface.
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

    }
}
