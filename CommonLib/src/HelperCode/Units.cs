using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Contains measurement units and methods for converting between the chosen and SI units as selected in the app settings.
	/// </summary>
	public static class Units
	{
		/// <summary>
		/// Multiplying square meters by these gives the target unit, and dividing goes back. For
		/// example, 10,000 m² × 0.0001 = 1 ha, and 10,000 m² × 0.000247104 ≈ 2.47 ac.
		/// </summary>
		public const double SQUARE_METERS_TO_HECTARES_MULTIPLIER = 0.0001;
		public const double SQUARE_METERS_TO_ACRES_MULTIPLIER = 0.000247104;
		public const double SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER = 10.76391041670972;
		/// <summary>
		/// The exact international foot. Meters2 divides by this and AnyLengthUnits2Meters
		/// multiplies by it, so 1 m → 3.2808 ft → 1 m.
		/// </summary>
		public const double FEET_TO_METERS_MULTIPLIER = 0.3048;

		public static string CurrentLengthUnitAbbreviation()
			=> LengthUnitAbbreviation(MeasurementSettings.Instance.LengthType);

		/// <summary>
		/// An unknown length type gives an empty suffix instead of throwing, so the formatted text
		/// shows a bare number.
		/// </summary>
		public static string LengthUnitAbbreviation(LengthTypes lengthType)
		{
			switch (lengthType)
			{
				case LengthTypes.Meters:
					return "m";
				case LengthTypes.Feet:
					return "ft";
				case LengthTypes.Inches:
					return "in";
				case LengthTypes.Millimeters:
					return "mm";
				case LengthTypes.Centimeters:
					return "cm";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Surface area.
		/// </summary>
		public static string CurrentAreaUnitAbbreviation()
		{
			// Area types other than Hectares and Acres leave the suffix empty, while
			// SquareMeters2ChosenAreaUnits returns the value unchanged.
			var unitAbbreviation = string.Empty;

			switch (MeasurementSettings.Instance.AreaType)
			{
				case AreaTypes.Hectares:
					unitAbbreviation = "ha";
					break;
				case AreaTypes.Acres:
					unitAbbreviation = "ac";
					break;
			}

			return unitAbbreviation;
		}

		/// <summary>
		/// The small-area unit follows the area setting: hectares pair with m² and acres pair with
		/// ft².
		/// </summary>
		public static string CurrentSmallAreaUnitAbbreviation()
		{
			switch (MeasurementSettings.Instance.AreaType)
			{
				case AreaTypes.Hectares:
					return "m²";
				case AreaTypes.Acres:
					return "ft²";
				default:
					return string.Empty;
			}
		}

		public static string CurrentSolidVolumeUnitAbbreviation()
		{
			var unitAbbreviation = string.Empty;

			switch (MeasurementSettings.Instance.SolidVolumeType)
			{
				case SolidVolumeTypes.CubicMeters:
					unitAbbreviation = "m³";
					break;
				case SolidVolumeTypes.CubicFeet:
					unitAbbreviation = "ft³";
					break;
				case SolidVolumeTypes.CubicYards:
					unitAbbreviation = "yd³";
					break;
			}

			return unitAbbreviation;
		}

		/// <summary>
		/// Determines, based on the user setting, if the application should be in metric mode.
		/// </summary>

		public static bool CurrentLengthUnitIsMetric()
		{
			// Unlike the abbreviation helpers, an unknown length type throws here, so callers must
			// be ready for a DataException.
			switch (MeasurementSettings.Instance.LengthType)
			{
				case LengthTypes.Millimeters:
				case LengthTypes.Centimeters:
				case LengthTypes.Meters:
					return true;
				case LengthTypes.Inches:
				case LengthTypes.Feet:
					return false;
				default:
					throw new System.Data.DataException("Unknown unit type: " + MeasurementSettings.Instance.LengthType);
			}
		}

		/// <summary>
		/// Function to convert meters to the chosen unit type and then format as a string with appropriate unit marker.
		/// </summary>
		/// <param name="meters">Value in meters</param>
		/// <param name="stringFormat">String format for the number part. Default is "F2".</param>
		/// <returns>Formated measurement for display-only usage.</returns>
		public static string FormatAsChosenLengthUnits(double meters, string stringFormat = "F2")
		{
			// The number is formatted with the current culture and the suffix is appended with no
			// space, for example 12.50m.
			double convertedValue = Meters2ChosenLengthUnits(meters);
			return convertedValue.ToString(stringFormat) + CurrentLengthUnitAbbreviation();
		}

		/// <summary>
		/// Convert cubic meters to the chosen volume unit and assign units string.
		/// </summary>
		/// <param name="cubicMeters">Value in cubic meters.</param>
		public static string FormatAsChosenVolumeUnits(double cubicMeters, string stringFormat = "F2")
		{
			double convertedValue = CubicMeters2ChosenVolumeUnits(cubicMeters);
			return convertedValue.ToString(stringFormat) + CurrentSolidVolumeUnitAbbreviation();
		}

		/// <summary>
		/// Convert cubic meters to the chosen irrigation volume unit and assign units string.
		/// </summary>
		public static string FormatAsChosenIrrigationUnits(double cubicMeters, string stringFormat = "F2")
		{
			double convertedValue = CubicMeters2ChosenIrrigationVolumeUnits(cubicMeters);
			return convertedValue.ToString(stringFormat) + CurrentIrrigationVolumeUnitAbbreviation();
		}

		/// <summary>
		/// Convert meters to the chosen irrigation depth unit and assign units string.
		/// </summary>
		/// <param name="meters">Value in meters.</param>
		public static string FormatAsChosenWaterDepthUnits(double meters, string stringFormat = "N2")
		{
			// "N2" adds group separators, so 1234.5 m of depth in millimeters displays as
			// 1,234,500.00mm.
			double convertedValue = Meters2ChosenWaterDepthUnits(meters);
			return convertedValue.ToString(stringFormat) + CurrentWaterDepthUnitAbbreviation();
		}

		/// <summary>
		/// Convert square meters to the chosen area unit and assign units string.
		/// </summary>
		/// <param name="squareMeters">Value in square meters.</param>
		public static string FormatAsChosenAreaUnits(double squareMeters, string stringFormat = "F2")
		{
			double convertedValue = SquareMeters2ChosenAreaUnits(squareMeters);
			return convertedValue.ToString(stringFormat) + CurrentAreaUnitAbbreviation();
		}

		/// <summary>
		/// Convert meters per second to the chosen velocity unit and assign units string.
		/// </summary>
		/// <param name="metersPerSecond">Value in meters per second.</param>
		public static string FormatAsChosenVelocityUnits(double metersPerSecond, string stringFormat = "F2")
		{
			double convertedValue = MetersPerSecond2ChosenVelocityUnits(metersPerSecond);
			return convertedValue.ToString(stringFormat) + CurrentVelocityUnitAbbreviation();
		}

		/// <summary>
		/// Unit suffix for display purposes.
		/// </summary>
		public static string CurrentWaterDepthUnitAbbreviation()
			=> LengthUnitAbbreviation(MeasurementSettings.Instance.WaterDepthType);

		public static string CurrentIrrigationVolumeUnitAbbreviation()
		{
			var name = string.Empty;

			switch (MeasurementSettings.Instance.IrrigationVolumeType)
			{
				// The abbreviation is "Ml" even though the conversion comment writes ML.
				case LiquidVolumeTypes.MegaLiters: //1 ML = 1,000 cubic meters
					name = "Ml"; //Liquid units are also used for water volume.
					break;
				case LiquidVolumeTypes.Liters:
					name = "l";
					break;
				case LiquidVolumeTypes.USGallons:
					name = "ga";
					break;
				case LiquidVolumeTypes.AcreFeet:
					// Divide volume in cubic metres by 1,233.483
					name = "AF";
					break;
				default:
					break;
			}

			return name;
		}

		/// <summary>
		/// Unit description for display purposes.
		/// </summary>
		public static string CurrentIrrigationVolumeUnitName()
			=> MeasurementSettings.Instance.IrrigationVolumeType.Description();

		public static string CurrentVelocityUnitAbbreviation()
		{
			switch (MeasurementSettings.Instance.VelocityUnitType)
			{
				case VelocityUnitTypes.MetersPerSecond:
					return "m/s";
				case VelocityUnitTypes.FeetPerSecond:
					return "ft/s";
				case VelocityUnitTypes.MetersPerMinute:
					return "m/min";
				case VelocityUnitTypes.FeetPerMinute:
					return "ft/min";
				case VelocityUnitTypes.MetersPerHour:
					return "m/hr";
				case VelocityUnitTypes.KilometersPerHour:
					return "km/hr";
				case VelocityUnitTypes.MilesPerHour:
					return "mph";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Converts the value to the chosen length unit.
		/// </summary>
		public static double Meters2ChosenLengthUnits(double value)
			=> Meters2(MeasurementSettings.Instance.LengthType, value);

		/// <summary>
		/// Converts the value to the given length unit.
		/// </summary>
		public static double Meters2(LengthTypes lengthType, double valueMeters)
		{
			switch (lengthType)
			{
				case LengthTypes.Meters:
					return valueMeters;
				case LengthTypes.Feet:
					// Dividing by the foot length gives feet, so 3.048 m → 10 ft. The inches
					// factor below is the reciprocal of 0.0254 m.
					return valueMeters / FEET_TO_METERS_MULTIPLIER;
				case LengthTypes.Inches:
					return (valueMeters * 39.3700787);
				case LengthTypes.Centimeters:
					return (valueMeters * 100);
				case LengthTypes.Millimeters:
					return (valueMeters * 1000);
				default:
					// Unknown types pass the value through unchanged, the same as meters.
					return valueMeters;
			}
		}

		/// <summary>
		/// Convert the given length unit to meters. 
		/// </summary>
		public static double AnyLengthUnits2Meters(LengthTypes lengthType, double value)
		{
			switch (lengthType)
			{
				case LengthTypes.Meters:
					return value;
				case LengthTypes.Feet:
					return value * FEET_TO_METERS_MULTIPLIER;
				case LengthTypes.Inches:
					// This is the inverse of the Meters2 factor, so a round trip through inches
					// returns the same value.
					return value / 39.3700787;
				case LengthTypes.Centimeters:
					return value / 100;
				case LengthTypes.Millimeters:
					return value / 1000;
				default:
					return value;
			}
		}

		/// <summary>
		/// Convert the chosen length unit to meters. 
		/// </summary>
		public static double ChosenLengthUnits2Meters(double value)
			=> AnyLengthUnits2Meters(MeasurementSettings.Instance.LengthType, value);


		/// <summary>
		/// Meters to chosen measure for water depth units.
		/// </summary>
		public static double Meters2ChosenWaterDepthUnits(double value)
			=> Meters2(MeasurementSettings.Instance.WaterDepthType, value);

		/// <summary>
		/// Converts from chosen water depth units to meters.
		/// </summary>
		public static double ChosenWaterDepthUnits2Meters(double value)
			=> AnyLengthUnits2Meters(MeasurementSettings.Instance.WaterDepthType, value);

		/// <summary>
		/// Converts from feet to chosen length units.
		/// </summary>
		public static double Feet2ChosenLengthUnits(double value)
			=> Meters2ChosenLengthUnits(value * FEET_TO_METERS_MULTIPLIER);

		/// <summary>
		/// Converts from feet to meters.
		/// </summary>
		public static double FeetToMeters(double value)
			=> value * FEET_TO_METERS_MULTIPLIER;

		/// <summary>
		/// Converts from inches to chosen length units.
		/// </summary>
		public static double Inches2ChosenLengthUnits(double value)
		{
			// This takes inches directly rather than going through meters. The meters case uses
			// the same 39.3700787 divisor as Meters2.
			switch (MeasurementSettings.Instance.LengthType)
			{
				case LengthTypes.Meters:
					return value / 39.3700787;
				case LengthTypes.Feet:
					return value / 12;
				case LengthTypes.Inches:
					return value;
				case LengthTypes.Centimeters:
					return value * 2.54;
				case LengthTypes.Millimeters:
					return value * 25.4;
				default:
					return value;
			}
		}

		/// <summary>
		/// Inches to chosen measure for water depth units.
		/// </summary>
		public static double Inches2ChosenWaterDepthUnits(double value)
		{
			// This is the same table as Inches2ChosenLengthUnits, but keyed on the water-depth
			// setting instead of the length setting.
			switch (MeasurementSettings.Instance.WaterDepthType)
			{
				case LengthTypes.Meters:
					return value / 39.3700787;
				case LengthTypes.Feet:
					return value / 12;
				case LengthTypes.Inches:
					return value;
				case LengthTypes.Centimeters:
					return value * 2.54;
				case LengthTypes.Millimeters:
					return value * 25.4;
				default:
					return value;
			}
		}

		/// <summary>
		/// Converts from chosen water depth units to inches.
		/// </summary>
		public static double ChosenWaterDepthUnits2Inches(double value)
		{
			// Dividing by the size of one inch in the chosen unit inverts the conversion. With
			// millimeters, 25.4 / 25.4 = 1 in.
			return value / Inches2ChosenWaterDepthUnits(1);
		}

		/// <summary>
		/// Convert square meters to the chosen area unit. 
		/// </summary>
		public static double SquareMeters2ChosenAreaUnits(double value)
		{
			double convertedValue = value;

			switch (MeasurementSettings.Instance.AreaType)
			{
				case AreaTypes.Hectares:
					convertedValue = value * SQUARE_METERS_TO_HECTARES_MULTIPLIER;
					break;
				case AreaTypes.Acres:
					convertedValue = value * SQUARE_METERS_TO_ACRES_MULTIPLIER;
					break;
			}

			return convertedValue;
		}

		/// <summary>
		/// Convert square meters to the chosen small area unit. 
		/// </summary>
		public static double SquareMeters2ChosenSmallAreaUnits(double value)
		{
			double convertedValue = value;

			// Hectares maps to m² here, so the value stays in square meters. Acres maps to ft².
			switch (MeasurementSettings.Instance.AreaType)
			{
				case AreaTypes.Hectares:
					convertedValue = value;
					break;
				case AreaTypes.Acres:
					convertedValue = value * SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER;
					break;
			}

			return convertedValue;
		}

		/// <summary>
		/// Convert the chosen area unit to square meters. 
		/// </summary>
		public static double ChosenAreaUnits2SquareMeters(double value)
			=> AnyAreaUnits2SquareMeters(MeasurementSettings.Instance.AreaType, value);

		public static double ChosenSmallAreaUnits2SquareMeters(double value)
		{
			switch (MeasurementSettings.Instance.AreaType)
			{
				case AreaTypes.Hectares:
					return value;
				case AreaTypes.Acres:
					return value / SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER;
				default:
					return value;
			}
		}

		/// <summary>
		/// Dividing by the forward multiplier inverts it, for example 1 ha / 0.0001 = 10,000 m².
		/// Any other area type passes through unchanged.
		/// </summary>
		public static double AnyAreaUnits2SquareMeters(AreaTypes areaType, double value)
		{
			double convertedValue = value;
			switch (areaType)
			{
				case AreaTypes.Hectares:
					convertedValue = value / SQUARE_METERS_TO_HECTARES_MULTIPLIER;
					break;
				case AreaTypes.Acres:
					convertedValue = value / SQUARE_METERS_TO_ACRES_MULTIPLIER;
					break;
			}
			return convertedValue;
		}

		/// <summary>
		/// Convert cubic meters to the chosen volume unit. 
		/// </summary>
		public static double CubicMeters2ChosenVolumeUnits(double value)
		{
			double convertedValue = value;
			switch (MeasurementSettings.Instance.SolidVolumeType)
			{
				case SolidVolumeTypes.CubicMeters:
					convertedValue = value;
					break;
				case SolidVolumeTypes.CubicYards:
					// Cubic yards and cubic feet per cubic meter. ChosenVolumeUnits2CubicMeters
					// divides by the same constants, so the two stay consistent only if both are
					// changed together.
					convertedValue = value * 1.307950619;
					break;
				case SolidVolumeTypes.CubicFeet:
					convertedValue = value * (35.3146667);
					break;
			}
			return convertedValue;
		}

		/// <summary>
		/// Convert the chosen volume unit to cubic meters. 
		/// </summary>
		public static double ChosenVolumeUnits2CubicMeters(double value)
		{
			double convertedValue = value;
			switch (MeasurementSettings.Instance.SolidVolumeType)
			{
				case SolidVolumeTypes.CubicMeters:
					convertedValue = value;
					break;
				case SolidVolumeTypes.CubicYards:
					convertedValue = value / 1.307950619;
					break;
				case SolidVolumeTypes.CubicFeet:
					convertedValue = value / (35.3146667);
					break;
			}

			return convertedValue;
		}

		/// <summary>
		/// Convert cubic meters to the chosen irrigation volume unit. 
		/// </summary>
		public static double CubicMeters2ChosenIrrigationVolumeUnits(double value)
		{
			double convertedValue = value;
			switch (MeasurementSettings.Instance.IrrigationVolumeType)
			{
				case LiquidVolumeTypes.MegaLiters: //1 ML = 1,000 cubic meters
					// All of these factors are the reciprocals of the ones in
					// AnyLiquidVolumeUnits2CubicMeters, for example 1,233.483 m³ → 1 AF.
					convertedValue = value * 0.001;
					break;
				case LiquidVolumeTypes.Liters: //1 L = 0.001 cubic meters
					convertedValue = value * 1000;
					break;
				case LiquidVolumeTypes.USGallons: //1 galUS = 0.00378541 cubic meters
					convertedValue = value * 264.172052;
					break;
				case LiquidVolumeTypes.AcreFeet: //1 AF = 1233.483 cubic meters
					convertedValue = value / 1233.483;
					break;
			}
			return convertedValue;
		}

		/// <summary>
		/// Convert the chosen irrigation volume unit to cubic meters. 
		/// </summary>
		public static double ChosenIrrigationVolumeUnits2CubicMeters(double value)
			=> AnyLiquidVolumeUnits2CubicMeters(MeasurementSettings.Instance.IrrigationVolumeType, value);

		public static double AnyLiquidVolumeUnits2CubicMeters(LiquidVolumeTypes irrigationVolumeType, double value)
		{
			double convertedValue = value;
			switch (irrigationVolumeType)
			{
				case LiquidVolumeTypes.MegaLiters: //1 ML = 1,000 cubic meters
					// Dividing by 0.001 is the same as multiplying by 1,000, so 2 ML → 2,000 m³.
					convertedValue = value / 0.001;
					break;
				case LiquidVolumeTypes.Liters: //1 L = 0.001 cubic meters
					convertedValue = value / 1000;
					break;
				case LiquidVolumeTypes.USGallons: // 1 galUS = 0.00378541 cubic meters
					convertedValue = value / 264.172052;
					break;
				case LiquidVolumeTypes.AcreFeet: // 1 AF = 1233.483 cubic meters
					convertedValue = value * 1233.483;
					break;
			}
			return convertedValue;
		}

		/// <summary>
		/// Convert meters per second to the chosen velocity unit. 
		/// </summary>
		public static double MetersPerSecond2ChosenVelocityUnits(double value)
		{
			switch (MeasurementSettings.Instance.VelocityUnitType)
			{
				case VelocityUnitTypes.MetersPerSecond:
					return value;
				case VelocityUnitTypes.FeetPerSecond:
					// Example: 1 m/s → 3.2808 ft/s, 60 m/min, 3,600 m/hr, 3.6 km/hr, or about
					// 2.237 mph.
					return value / FEET_TO_METERS_MULTIPLIER;
				case VelocityUnitTypes.MetersPerMinute:
					return value * 60;
				case VelocityUnitTypes.FeetPerMinute:
					return (value * 60) / FEET_TO_METERS_MULTIPLIER;
				case VelocityUnitTypes.MetersPerHour:
					return value * 60 * 60;
				case VelocityUnitTypes.KilometersPerHour:
					return (value * 60 * 60) / 1000;
				case VelocityUnitTypes.MilesPerHour:
					return value * 2.23694;
				default:
					return value;
			}
		}

		/// <summary>
		/// Convert the chosen velocity unit to meters per second. 
		/// </summary>
		public static double ChosenVelocityUnits2MetersPerSecond(double value)
			=> AnyVelocityUnits2MetersPerSecond(MeasurementSettings.Instance.VelocityUnitType, value);

		public static double AnyVelocityUnits2MetersPerSecond(VelocityUnitTypes velocityType, double value)
		{
			switch (velocityType)
			{
				case VelocityUnitTypes.MetersPerSecond:
					return value;
				case VelocityUnitTypes.FeetPerSecond:
					return value * FEET_TO_METERS_MULTIPLIER;
				case VelocityUnitTypes.MetersPerMinute:
					return value / 60;
				case VelocityUnitTypes.FeetPerMinute:
					// Operations run left to right: (value / 60) × 0.3048, so 60 ft/min → 0.3048
					// m/s.
					return value / 60 * FEET_TO_METERS_MULTIPLIER;
				case VelocityUnitTypes.MetersPerHour:
					return value / 60 / 60;
				case VelocityUnitTypes.KilometersPerHour:
					// Example: 36 km/hr / 3600 × 1000 = 10 m/s.
					return value / 60 / 60 * 1000;
				case VelocityUnitTypes.MilesPerHour:
					return value / 2.23694;
				default:
					return value;
			}
		}



		/// <summary>
		/// Converts between measurement units. 
		/// </summary>
		/// <param name="unit">The unit to convert from.</param>
		/// <param name="measurement">The amount of the unit to convert</param>
		/// <returns>The measurement in meters.</returns>
		public static double AnyLengthUnits2Meters(InteropLengthUnits unit, double measurement)
		{
			// This overload takes InteropLengthUnits and uses the scale table below rather than
			// the LengthTypes switch.
			return LengthScaleMeters(unit) * measurement;
		}

		/// <summary>
		/// Returns then meter equivilent length of a given unit of measure.
		/// </summary>
		public static double LengthScaleMeters(InteropLengthUnits unit)
		{
			// Each case returns the length of one unit in meters. Unknown units throw
			// KeyNotFoundException rather than passing through.
			switch (unit)
			{
				case InteropLengthUnits.Meters:
					return 1;
				// Feet is treated the same as InternationalFeet. US survey feet are slightly
				// longer, at 1200/3937 m.
				case InteropLengthUnits.Feet: //for backwards compatbility
				case InteropLengthUnits.InternationalFeet:
					return 0.304800;
				case InteropLengthUnits.UsSurveyFeet:
				case InteropLengthUnits.USSurveyFeetDecimal:
				case InteropLengthUnits.USSurveyFeetFractional:
					return 0.304800609601219;
				case InteropLengthUnits.Centimeters:
					return 0.01;
				case InteropLengthUnits.Millimeters:
					return 0.001;
				case InteropLengthUnits.Kilometers:
					return 1000;
				case InteropLengthUnits.Inches:
					return 0.0254000000259080;
				case InteropLengthUnits.Miles:
					return 1609.344;
				case InteropLengthUnits.UsSurveyMiles:
					return 1609.34721869444;
				default:
					throw new KeyNotFoundException("Unknown length unit");
			}
		}

		/// <summary>
		/// Returns the length unit abbreviation. 
		/// </summary>
		public static string LengthUnitAbbreviation(InteropLengthUnits unit)
		{
			switch (unit)
			{
				case InteropLengthUnits.Meters:
					return "m";
				case InteropLengthUnits.Feet: //backwards compatibility
				case InteropLengthUnits.InternationalFeet:
					return "ft";
				case InteropLengthUnits.UsSurveyFeet:
				case InteropLengthUnits.USSurveyFeetDecimal:
				case InteropLengthUnits.USSurveyFeetFractional:
					return "us-ft";
				case InteropLengthUnits.Centimeters:
					return "cm";
				case InteropLengthUnits.Millimeters:
					return "mm";
				case InteropLengthUnits.Kilometers:
					return "km";
				case InteropLengthUnits.Inches:
					return "in";
				case InteropLengthUnits.Miles:
					return "mi";
				case InteropLengthUnits.UsSurveyMiles:
					return "us-mi";
				default:
					throw new KeyNotFoundException("Unknown length unit");
			}
		}

		/// <summary>
		/// Returns the scale between two length units.
		/// </summary>
		public static double LengthScale(InteropLengthUnits from, InteropLengthUnits to)
		{
			// The ratio of the two meter lengths. For example, feet to inches is 0.3048 / 0.0254 ≈
			// 12.
			return LengthScaleMeters(from) / LengthScaleMeters(to);
		}

		/// <summary>
		/// Rescales value from one measurement unit to another.
		/// </summary>
		public static double LengthRescale(double value, InteropLengthUnits from, InteropLengthUnits to)
		{
			return value * LengthScale(from, to);
		}

	}


}
