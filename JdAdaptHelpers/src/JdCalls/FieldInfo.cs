/*
 * Wraps one field record so bindings can read its active boundary and a padded box around it.
 * Setting the record also raises a change for the active boundary, which is recomputed on every
 * read. The padded extent grows the boundary's box on each side by the degree offsets of a
 * 1609-metre step north and east from its centre.
 */
using System.Windows;
using CommonLib.HelperCode;

using JohnDeereInterface.Jd.JdStructures;
using System.Linq;

namespace JdAdaptHelpers.JdCalls
{
	public class FieldInfo : NotifyPropertyChanged
	{
		JdFieldItem _jdFieldInfo;
		public JdFieldItem JdFieldInfo {
			get {
				return _jdFieldInfo;
			}
			set {
				setValue(ref _jdFieldInfo, value);
				onPropertyChanged(nameof(JdActiveBoundary));
			}
		}

		public JdBoundaryItem JdActiveBoundary {
			get {
				try {
					// A null record, a null or empty boundary list, or a list with no active
					// boundary throws here, and the catch turns that into null.
					return JdFieldInfo.Boundaries.Where(v => v.Active).First();
				} catch {
				}
				return null;
			}
		}

		public Extent JdActiveBoundaryExtentExtended {
			get {
				double midLat = (JdActiveBoundary.Extent.BottomRight.Lat + JdActiveBoundary.Extent.TopLeft.Lat) / 2;
				double midLong = (JdActiveBoundary.Extent.BottomRight.Lon + JdActiveBoundary.Extent.TopLeft.Lon) / 2;
				Point top = SphericalCoordCalcs.HaversineDestination(midLong, midLat, 0d, 1609);  //this is the top mid of a 1 mile square...this is kind of arbitrary
				Point right = SphericalCoordCalcs.HaversineDestination(midLong, midLat, 90, 1609);//one mile east of the mid point
				// Longitude degrees per metre rise with latitude, so away from the equator lonDiff
				// is larger than latDiff.
				var latDiff = top.Y - midLat;
				var lonDiff = right.X - midLong;
				Extent ret = new Extent() {
					BottomRight = new Points() {
						Lon = JdActiveBoundary.Extent.BottomRight.Lon + lonDiff,
						Lat = JdActiveBoundary.Extent.BottomRight.Lat - latDiff,
					},
					TopLeft = new Points() {
						Lon = JdActiveBoundary.Extent.TopLeft.Lon - lonDiff,
						Lat = JdActiveBoundary.Extent.TopLeft.Lat + latDiff,
					}
				};
				return ret;
			}
		}
	}
}
