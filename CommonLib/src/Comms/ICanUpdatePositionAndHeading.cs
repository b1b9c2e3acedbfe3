/*
 * Read-only position source contract: latitude, longitude, altitude and GPS time.
 */
using System;

namespace CommonLib.Comms {
	public interface ICanUpdatePositionAndHeading {
		double LatitudeDD { get; }

		double LongitudeDD { get; }

		double Altitude { get; }

		DateTime GpsTime { get; }
	}
}
