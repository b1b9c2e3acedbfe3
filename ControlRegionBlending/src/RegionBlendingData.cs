/*
 * Holds the settings for a region-blending overlay layer: the slope limit, the blend distance and
 * whether every part of a clicked region is blended. It also holds the project variables and the
 * surface the editor reads from and writes to. ProjVars and CanApply raise a change notification
 * only when the value actually differs, so a bound window refreshes only on real edits. The editor
 * fills StartingSurface on each click and sets CanApply after each run; CanApply and MapperId are
 * marked to be skipped by XML serialization.
 */
using ControlOverlays;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;
using Mapper.HelperCode;
using Mapper;
using System.Xml.Serialization;
using ControlLayerManagement;
using CommonLib.HelperCode;
using System.Windows;
using SurfaceLib;
using SurfaceLib.HelperCode;

#nullable enable

namespace ControlRegionBlending
{
    public class RegionBlendingData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "RegionBlendingOverlay";

        private ProjectVariables? _projVars = null;

        /// <summary>
        /// Default limit is 3, which the editor passes to the smoothing as a percentage. The
        /// default blend distance of 20 is passed as the buffer in meters and also sizes the
        /// kernel, at a tenth of it but never under three cells.
        /// </summary>
        private double _maxSlope = 3.0;
        private double _blendDistance = 20.0;
        private bool _blendAllRegionParts = false;
        private bool _canApply = false;
        private string? _mapperId = null;
         /// <summary>
         /// Set by the editor to the top surface found under the most recent click.
         /// </summary>
         internal ElevationLayerVariables? StartingSurface;

        public RegionBlendingData()
            : base()
        {
            OverlayEditor.InitializeProperties(this, "RegionBlending");
        }

        #region GradeDesignProjectVariables
        public ProjectVariables? ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }
        #endregion

        #region command fields
        public double MaxSlope
        {
            get { return _maxSlope; }
            set { setValue(ref _maxSlope, value, nameof(MaxSlope)); }
        }
        public double BlendDistance
        {
            get { return _blendDistance; }
            set { setValue(ref _blendDistance, value, nameof(BlendDistance)); }
        }
        public bool BlendAllRegionParts
        {
            get { return _blendAllRegionParts; }
            set { setValue(ref _blendAllRegionParts, value, nameof(BlendAllRegionParts)); }
        }
        [XmlIgnore] public bool CanApply
        {
            get { return _canApply; }
            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged(nameof(CanApply));
                }
            }
        }
        [XmlIgnore] public override string MapperId
        {
            get
            {
                // Built from the prefix and Id on first read, then cached, so a later change to Id
                // does not change it; an Id whose text is 7 gives RegionBlendingOverlay7. A value
                // assigned through the setter replaces the cached one.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }
        #endregion command fields

        #region thumbnail view
        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }
        #endregion
    }
}
