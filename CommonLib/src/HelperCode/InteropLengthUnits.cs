/*
 * Byte-sized units for interop. Metric lengths run from 1 to 101 and imperial lengths from 150 to
 * 206.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {

	public enum InteropLengthUnits : byte {
		Millimeters = 1,
		Centimeters = 10,
		Meters = 100,
		Kilometers = 101,
		Inches = 150,
		Feet = 200,
		Miles = 201,

		[Description("International Feet")]
		InternationalFeet = 202,

		[Description("US Survey Feet")]
		UsSurveyFeet = 203,

		[Description("US Survey Mile")]
		UsSurveyMiles = 204,

		[Description("US Survey Feet (decimal)")]
		USSurveyFeetDecimal = 205,

		[Description("US Survey Feet (fractional)")]
		USSurveyFeetFractional = 206,

		/// <summary>
		/// Angle units start at 210, and the byte type caps any new value at 255. Gon has no
		/// Description attribute.
		/// </summary>
		[Description("Decimal Degree")]
		DecimalDegree = 210,

		[Description("Arc Second")]
		ArcSecond = 211,

		Gon = 212,
	}

}
