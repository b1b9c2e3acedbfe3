/*
 * Defines the settings object bound to the polyline offset window and read by
 * PolylineOffsetEditor: the project, the source layer, the offset distance, direction and count,
 * and the result overlay. Setters raise property-changed notifications, which the editor's
 * OnLayerPropertyChanged handles to rerun the offset when any of the three offset values changes.
 * The window fills the attributed properties from a cache on load and saves them on OK.
 * MarkerLabelTypes is a plain enum declared alongside.
 */
using System.Collections.Generic;

using CommonLib;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;

using System.Xml.Serialization;

namespace ControlPolylineOffset
{
	/// <summary>
	/// Backed by int, so Measurement, Count and None are 0, 1 and 2.
	/// </summary>
	public enum MarkerLabelTypes : int
	{
		Measurement,
		Count,
		None
	}

	public class PolylineOffsetData : LayerVariables
	{
		public const string MAPPER_ID_PREFIX = "PolylineOffsetOverlay";

		#region Member Variables ---------------------------------------------------------------------------------

		private ProjectVariables _projVars;

		private LayerVariables _sourceLayer;

		private double _offsetDistance;
		private Handedness _offsetDirection;
		private uint _offsetCount;

		private List<ElevationLayerVariables> _selectedSurfaces;

		private PolylineOverlay _resultPolylineOverlay;

		private int _utmZone;
		/// <summary>
		/// Starts as "S", while _utmZone starts at 0.
		/// </summary>
		private string _utmZoneNs = "S";

		#endregion

		#region Constructor --------------------------------------------------------------------------------------

		public PolylineOffsetData()
		{
			// Passes only OffsetDistance and OffsetDirection to InitializeProperties; OffsetCount
			// is not named here.
			ControlOverlays.OverlayEditor.InitializeProperties(this, nameof(this.OffsetDistance), nameof(this.OffsetDirection));
		}

		#endregion

		#region Data Members -------------------------------------------------------------------------------------

		public ProjectVariables ProjVars
		{
			get { return _projVars; }
			set
			{
				// A notification is raised only when the reference changes, so assigning the same
				// object is silent. SourceLayer and SelectedSurfaces follow the same rule.
				if (_projVars != value)
				{
					_projVars = value;
					OnPropertyChanged(nameof(this.ProjVars));
				}
			}
		}

		public LayerVariables SourceLayer
		{
			get { return _sourceLayer; }
			set
			{
				if (_sourceLayer != value)
				{
					_sourceLayer = value;
					OnPropertyChanged(nameof(this.SourceLayer));
				}
			}
		}

		/// <summary>
		/// Null whenever SourceLayer is not a PolylineOverlay.
		/// </summary>
		public ControlOverlays.Models.PolylineOverlay SourcePolyline
        {
			get { return this.SourceLayer as ControlOverlays.Models.PolylineOverlay; }
        }

		/// <summary>
		/// Marks the property for CacheUtil, which the window uses to fill it on load and save it
		/// on OK; the attribute argument is 10.
		/// </summary>
		[Cache(10)]
		public double OffsetDistance
		{
			get { return _offsetDistance; }
			set { this.setValue(ref _offsetDistance, value, nameof(this.OffsetDistance)); }
		}

		[Cache(Handedness.Right)]
		public Handedness OffsetDirection
		{
			get { return _offsetDirection; }
			set { this.setValue(ref _offsetDirection, value, nameof(this.OffsetDirection)); }
		}

		[Cache(1u)]
		public uint OffsetCount
        {
			get { return _offsetCount; }
			set { this.setValue(ref _offsetCount, value, nameof(this.OffsetCount)); }
        }

		public List<ElevationLayerVariables> SelectedSurfaces
		{
			get { return _selectedSurfaces; }
			set
			{
				if (_selectedSurfaces != value)
				{
					_selectedSurfaces = value;
					OnPropertyChanged(nameof(this.SelectedSurfaces));
				}
			}
		}

		public PolylineOverlay ResultPolylineOverlay
		{
			get { return _resultPolylineOverlay; }
			// Unlike the setters above, this setter and the two UTM setters raise a notification
			// on every assignment, even of an equal value.
			set { _resultPolylineOverlay = value; this.OnPropertyChanged(nameof(this.ResultPolylineOverlay)); }
		}

		public int UtmZone
		{
			get { return _utmZone; }
			set { _utmZone = value; this.OnPropertyChanged(nameof(this.UtmZone)); }
		}

		public string UtmNs
		{
			get { return _utmZoneNs; }
			set { _utmZoneNs = value; this.OnPropertyChanged(nameof(this.UtmNs)); }
		}

		[XmlIgnore]
		private string _mapperId;
		/// <summary>
		/// Excluded from XML serialization, so after loading, the id is rebuilt lazily from Id.
		/// </summary>
		[XmlIgnore]
		public override string MapperId
		{
			get
			{
				// Built on first read and then kept: with Id 7 it becomes
				// "PolylineOffsetOverlay7". A value set through the setter replaces it, and
				// setting null makes the next read rebuild it.
				if (_mapperId == null)
					_mapperId = MAPPER_ID_PREFIX + this.Id.ToString();

				return _mapperId;
			}
			set { _mapperId = value; }
		}

		protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
		{
			// No thumbnail image is produced for this layer type.
			return null;
		}

		#endregion
	}

}
