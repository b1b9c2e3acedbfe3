using CommonLib.HelperCode;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Windows.Threading;
using CommonLib.Comms.GPSModels;
using NGettext.Wpf;
using System.Windows.Media.Media3D;

namespace CommonLib.Comms.GPSModels {
	/// <summary>
	/// Holds the live reading for one receiver, keyed by its Implement slot, plus the running state
	/// used to estimate heading from travel.
	/// </summary>
	public class GPSState : IEquatable<GPSState> {
		public static readonly string SECONDS_ABBREV = Translation._("sec");
		public static readonly string SATELLITES_ABBREV = Translation._("sats");

		/// <summary>
		/// DateTime.MinValue marks a state that has never received a reading.
		/// </summary>
		public DateTime LocalTimeOfReading { get; internal set; } = DateTime.MinValue;

		#region HeadingsByDistance
		private bool _positionAnchored = false;
		/// <summary>
		/// Number of raw positions averaged before any heading check; the cache never holds more
		/// than this after a call returns.
		/// </summary>
		private int _positionCacheSize = 8;
		/// <summary>
		/// A heading is reported only once the averaged position has moved more than this far, so
		/// 0.1 m gives a threshold of 0.01 on the squared distance.
		/// </summary>
		private double _positionCacheDistance = .1; //meters
		private Point3D _positionAnchor = new Point3D(0, 0, 0);
		private List<Point3D> _positionCache = new List<Point3D>();
		/// <summary>
		/// Running sums of the cached X and Y values, kept in step with _positionCache so the
		/// average needs no loop over the list.
		/// </summary>
		private double _positionCacheXSum = 0;
		private double _positionCacheYSum = 0;
		private List<Vector3D> _positionDeltas = new List<Vector3D>();
		private TravelDirections _travelDirection = TravelDirections.Forward;
		#endregion

		public DateTime LastSeenVTG { get; internal set; } = DateTime.MinValue;

		public GPSState(CommonLib.Comms.GPSModels.Implement implementIndex) {
			Id = implementIndex;
		}

		/// <summary>
		/// a property to guard against use of default lat/longs
		/// </summary>
		public bool IsPopulated => (Longitude != 0 && Latitude != 0);

		/// <summary>
		/// Same test as IsPopulated, so a reading at exactly zero latitude or longitude counts as
		/// having no data.
		/// </summary>
		public bool HasData => IsPopulated;

		public Implement Id { get; }

		public DateTime GpsTime { get; internal set; }
		public int NumberOfSatellites { get; internal set; }

		/// <summary>
		/// Elevation comes from the raw UTM Z, not the zero-calibrated one.
		/// </summary>
		public string ElevationAndSatelliteCount => $"{Units.FormatAsChosenLengthUnits(UtmPositionRaw.Z, "N2")}\n{NumberOfSatellites} {SATELLITES_ABBREV}";
		public string LatLon => $"{Latitude:N5}\n {Longitude:N5}";
		public string FixDescription => $"{FixQuality.Description()} ({DifferentialTime} {SECONDS_ABBREV})\nVDOP {VDOP}";

		public FixQuality FixQuality { get; internal set; }
		public DateTime LastSeenCorrection { get; internal set; }
		public double DifferentialTime { get; set; }

		public double Latitude { get; internal set; }
		public double Longitude { get; internal set; }
		public Point3D UtmPositionZeroCalibrated { get; internal set; }
		public Point3D UtmPositionRaw { get; internal set; }
		/// <summary>
		/// Derived from UtmPositionZeroCalibrated, so it always equals that point's Z.
		/// </summary>
		public double AltitudeZeroCalibrated => UtmPositionZeroCalibrated.Z;

		public void resetLatLon() {
			Latitude = Longitude = 0;
		}

		/// <summary>
		/// Call this whenever positions stop being continuous, so the next position becomes a fresh
		/// anchor instead of being compared with stale averages.
		/// </summary>
		public void ClearPositionCaches() {
			_positionDeltas.Clear();
			_positionCache.Clear();
			_positionCacheXSum = 0;
			_positionCacheYSum = 0;
			_positionAnchored = false;
		}

		/// <summary>
		/// Esimates heading by comparing the present position to the position at some
		/// distance in the past, hence heading and distance travelled only update after
		/// having travelled a certain distance (_positionCacheDistance, meters).  This
		/// method gets position updates from about 10 Hz, and after each new position
		/// has come in it compares it to the "anchor" position stored in _positionAnchor.
		/// If the current position is about _positionCacheDistance meters away from the
		/// anchor, it checks the heading.  Only after the distance threshold has been reached
		/// does it update the anchor to the current position.  The current position is an
		/// average of the last _positionCacheSize positions received.
		/// Generally, the _positionCacheSize number should match the update frequency of
		/// the GPS to get a smoothed/filtered reading.
		/// </summary>
		/// <returns>true if a new heading is estimated, false otherwise</returns>
		internal bool EstimateHeadingByDistance(Point3D newRawPosition, out double newHeading) {
			bool gotNewHeading = false;
			newHeading = 0;

			// The first position after a clear becomes the anchor, so the first heading compares
			// later averages against a single raw point.
			if (!_positionAnchored) {
				_positionAnchor.X = newRawPosition.X;
				_positionAnchor.Y = newRawPosition.Y;
				_positionAnchored = true;
			}

			_positionCacheXSum += newRawPosition.X;
			_positionCacheYSum += newRawPosition.Y;
			_positionCache.Add(newRawPosition);
			// Until the cache is full no heading is produced; with a size of 8 the eighth position
			// is the first one tested.
			if (_positionCache.Count >= _positionCacheSize) {
				// Dividing by the fixed size is valid only because the sums cover exactly
				// _positionCacheSize entries at this point.
				double AvgX = _positionCacheXSum / (double)_positionCacheSize;
				double AvgY = _positionCacheYSum / (double)_positionCacheSize;

				double dx = AvgX - _positionAnchor.X;
				double dy = AvgY - _positionAnchor.Y;

				// Squared distances are compared to avoid a square root; for example dx = 0.08 and
				// dy = 0.07 gives 0.0113, which is more than 0.01, so a heading is produced.
				gotNewHeading = ((dx * dx) + (dy * dy)) > (_positionCacheDistance * _positionCacheDistance);

				if (gotNewHeading) {
					newHeading = GeoCalcs.OffsetToBearing(dx, dy);
					// The anchor moves only when a heading is produced, so slow creep adds up
					// until it crosses the threshold instead of being lost.
					_positionAnchor.X = AvgX;
					_positionAnchor.Y = AvgY;
				}

				// Remove the oldest value from the cache
				Point3D removedValue = _positionCache[0];
				// Subtracting the oldest entry keeps the sums matched to the list, so the next
				// call again averages the latest _positionCacheSize points.
				_positionCacheXSum -= removedValue.X;
				_positionCacheYSum -= removedValue.Y;
				_positionCache.RemoveAt(0);
			}

			return gotNewHeading;
		}

		public double Heading { get; internal set; }

		public TravelDirections TravelDirection {
			get => _travelDirection;
			set {
				// LastDirection changes only on a real change of direction, so setting the same
				// value again keeps the earlier direction.
				if (_travelDirection != value) {
					LastDirection = _travelDirection;
					_travelDirection = value;
				}
			}
		}
		public TravelDirections LastDirection { get; set; }

		public double Speed { get; internal set; }
		/// <summary>
		/// Speed is taken as km/h here; for example 36 km/h gives 10 m/s.
		/// </summary>
		public double SpeedMS => Speed / 3.6;
		public double VDOP { get; internal set; }

		public double Roll { get; internal set; }
		public double Pitch { get; internal set; }
		public double Yaw { get; internal set; }

		public override bool Equals(object obj) {
			return Equals(obj as GPSState);
		}

		/// <summary>
		/// Value equality over every reading field. The heading-estimation caches are not compared,
		/// so two states with different anchors can still be equal.
		/// </summary>
		public bool Equals(GPSState other) {
			return other != null &&
				   IsPopulated == other.IsPopulated &&
				   Id == other.Id &&
				   LocalTimeOfReading == other.LocalTimeOfReading &&
				   GpsTime == other.GpsTime &&
				   NumberOfSatellites == other.NumberOfSatellites &&
				   FixQuality == other.FixQuality &&
				   LastSeenCorrection == other.LastSeenCorrection &&
				   DifferentialTime == other.DifferentialTime &&
				   Latitude == other.Latitude &&
				   Longitude == other.Longitude &&
				   EqualityComparer<Point3D>.Default.Equals(UtmPositionZeroCalibrated, other.UtmPositionZeroCalibrated) &&
				   EqualityComparer<Point3D>.Default.Equals(UtmPositionRaw, other.UtmPositionRaw) &&
				   AltitudeZeroCalibrated == other.AltitudeZeroCalibrated &&
				   Heading == other.Heading &&
				   Speed == other.Speed &&
				   SpeedMS == other.SpeedMS &&
				   VDOP == other.VDOP &&
				   LastSeenVTG == other.LastSeenVTG &&
				   Roll == other.Roll &&
				   Pitch == other.Pitch &&
				   Yaw == other.Yaw;
		}

		/// <summary>
		/// Uses the same fields as Equals so that equal states hash alike; overflow wraps because
		/// the default context is unchecked.
		/// </summary>
		public override int GetHashCode() {
			int hashCode = 1598245916;
			hashCode = hashCode * -1521134295 + IsPopulated.GetHashCode();
			hashCode = hashCode * -1521134295 + Id.GetHashCode();
			hashCode = hashCode * -1521134295 + LocalTimeOfReading.GetHashCode();
			hashCode = hashCode * -1521134295 + GpsTime.GetHashCode();
			hashCode = hashCode * -1521134295 + NumberOfSatellites.GetHashCode();
			hashCode = hashCode * -1521134295 + FixQuality.GetHashCode();
			hashCode = hashCode * -1521134295 + LastSeenCorrection.GetHashCode();
			hashCode = hashCode * -1521134295 + DifferentialTime.GetHashCode();
			hashCode = hashCode * -1521134295 + Latitude.GetHashCode();
			hashCode = hashCode * -1521134295 + Longitude.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<Point3D>.Default.GetHashCode(UtmPositionZeroCalibrated);
			hashCode = hashCode * -1521134295 + EqualityComparer<Point3D>.Default.GetHashCode(UtmPositionRaw);
			hashCode = hashCode * -1521134295 + AltitudeZeroCalibrated.GetHashCode();
			hashCode = hashCode * -1521134295 + Heading.GetHashCode();
			hashCode = hashCode * -1521134295 + Speed.GetHashCode();
			hashCode = hashCode * -1521134295 + SpeedMS.GetHashCode();
			hashCode = hashCode * -1521134295 + VDOP.GetHashCode();
			hashCode = hashCode * -1521134295 + LastSeenVTG.GetHashCode();
			hashCode = hashCode * -1521134295 + Roll.GetHashCode();
			hashCode = hashCode * -1521134295 + Pitch.GetHashCode();
			hashCode = hashCode * -1521134295 + Yaw.GetHashCode();
			return hashCode;
		}

		/// <summary>
		/// Goes through EqualityComparer so that null on either side is handled without a
		/// NullReferenceException.
		/// </summary>
		public static bool operator ==(GPSState left, GPSState right) {
			return EqualityComparer<GPSState>.Default.Equals(left, right);
		}

		public static bool operator !=(GPSState left, GPSState right) {
			return !(left == right);
		}
	}
}
