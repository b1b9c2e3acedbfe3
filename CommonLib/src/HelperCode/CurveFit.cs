/*
 * Holds the results of fitting linear, exponential, logarithmic, power and polynomial curves, with
 * one class per shape and an R² on each that no constructor sets. Each of these classes renders
 * its equation two ways. ToString gives rounded, readable text, and ToMapMathString gives an
 * unrounded map-algebra expression over [Layer1.Value]. Only the linear class evaluates a point
 * itself, through GetY. PlaneParameters is a separate holder of four values with no formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonLib.HelperCode
{
	public class LinearBestFitParams : ILinearBestFitParams
	{
		/// <summary>
		/// meanX is optional and defaults to NaN. This class stores it, but none of its methods
		/// read it.
		/// </summary>
		public LinearBestFitParams(double slope, double intercept, double meanX = double.NaN)
		{
			this.Slope = slope;
			this.Intercept = intercept;
			this.MeanX = meanX;
		}

		public double Slope { get; set; }
		public double Intercept { get; set; }
		public double MeanX { get; set; }
		/// <summary>
		/// The constructor does not set this, so it stays 0 until a caller assigns it, and ToString
		/// then shows "[r2 = 0]".
		/// </summary>
		public double R2 { get; set; }

		public override string ToString()
		{
			var Result = new StringBuilder();
			// Coefficients are rounded to 4 places and R² to 2 places, using the current culture.
			Result.Append("y = " + Math.Round(Slope, 4).ToString() + "*x + " + Math.Round(Intercept, 4).ToString());
			Result.Append(" [r2 = " + Math.Round(R2, 2).ToString() + "]");
			return Result.ToString();
		}

		public string ToMapMathString()
		{
			// This is a map-algebra expression applied to [Layer1.Value], with unrounded
			// coefficients in the current culture.
			return this.Slope.ToString() + " *  [Layer1.Value]  + " + this.Intercept.ToString();
		}

		public double GetY(double x)
		{
			// Y = a * X + b.
			return this.Slope * x + this.Intercept;
		}
	}

	public class ExponentialBestFitParams : ILinearBestFitParams
	{
		public ExponentialBestFitParams(double a, double b)
		{
			this.A = a;
			this.B = b;
		}

		public double A { get; set; }
		public double B { get; set; }
		public double R2 { get; set; }

		public override string ToString()
		{
			var Result = new StringBuilder();
			// A is shown as an absolute value, so a negative A appears positive in the text.
			Result.Append("y = " + Math.Abs(Math.Round(A, 4)).ToString() + " * e ^ (" + Math.Round(B, 4).ToString() + " * x)");
			Result.Append(" [r2 = " + Math.Round(R2, 2).ToString() + "]");
			return Result.ToString();
		}

		public string ToMapMathString()
		{
			// Unlike ToString, A keeps its sign and full precision here, so A = -2.5 and B = 0.1
			// give "-2.5 * $exp(0.1 * [Layer1.Value])".
			return this.A.ToString() + " * $exp(" + this.B.ToString() + " * [Layer1.Value])";
		}
	}

	public class LogarithmicBestFitParams : ILinearBestFitParams
	{
		public LogarithmicBestFitParams(double slope, double intercept)
		{
			this.Slope = slope;
			this.Intercept = intercept;
		}

		public double Slope { get; set; }
		public double Intercept { get; set; }
		public double R2 { get; set; }

		public override string ToString()
		{
			var Result = new StringBuilder();
			Result.Append("y = " + Math.Round(Slope, 4).ToString() + " * ln(x) + " + Math.Round(Intercept, 4).ToString());
			Result.Append(" [r2 = " + Math.Round(R2, 2).ToString() + "]");
			return Result.ToString();
		}

		public string ToMapMathString()
		{
			// Both values are written unrounded and joined with a fixed "+", so a negative
			// intercept yields text such as "2 * $log([Layer1.Value]) + -3".
			return this.Slope.ToString() + " * $log([Layer1.Value]) + " + this.Intercept.ToString();
		}
	}

	public class PowerBestFitParams : ILinearBestFitParams
	{
		public PowerBestFitParams(double a, double b)
		{
			this.A = a;
			this.B = b;
		}

		public double A { get; set; }
		public double B { get; set; }
		public double R2 { get; set; }

		public override string ToString()
		{
			var Result = new StringBuilder();
			// The string ends with "+ " before the r² part, so the text reads "… ) +  [r2 = …]".
			Result.Append("y = " + Math.Round(A, 4).ToString() + " * (x^" + Math.Round(B, 4).ToString() + ") + ");
			Result.Append(" [r2 = " + Math.Round(R2, 2).ToString() + "]");
			return Result.ToString();
		}

		public string ToMapMathString()
		{
			// For A = 3 and B = 0.5 this gives "3 * $pow([Layer1.Value],0.5)", with no space after
			// the comma.
			return this.A.ToString() + " * $pow([Layer1.Value]," + this.B.ToString() + ")";
		}
	}

	public class PolynomialBestFitParams : ILinearBestFitParams
	{
		public PolynomialBestFitParams(List<double> coefficients)
		{
			// The caller's list itself is kept rather than a copy, so later changes to that list
			// show up in both strings.
			this.Coefficients = coefficients;
		}

		public List<double> Coefficients { get; set; }
		public double R2 { get; set; }

		public override string ToString()
		{
			var Result = new StringBuilder();
			Result.Append("y = ");
			// Coefficients[i] multiplies x to the power i, with index 0 as the constant. The sign
			// is written separately so that negatives read as " - |c|".
			for (int i = 0; i < Coefficients.Count; i++)
				if (i == 0)
					Result.Append(Math.Round(Coefficients[0], 4).ToString());
				else
				{
					// The sign test uses the unrounded value and the power is the index written
					// after x, so {1, -2, 0.5} gives "y = 1 - 2*x1 + 0.5*x2 [r2 = …]". An empty
					// list leaves only "y =  [r2 = …]".
					if (Coefficients[i] >= 0)
						Result.Append(" + " + Math.Round(Coefficients[i], 4).ToString() + "*x" + i.ToString());
					else
						Result.Append(" - " + Math.Abs(Math.Round(Coefficients[i], 4)).ToString() + "*x" + i.ToString());
				}
			Result.Append(" [r2 = " + Math.Round(R2, 2).ToString() + "]");
			return Result.ToString();
		}

		public string ToMapMathString()
		{
			var Result = new StringBuilder();
			// The terms come in the same order as ToString but unrounded, with each power written
			// through $pow, so {1, -2, 0.5} gives "1 - 2 * $pow([Layer1.Value],1) + 0.5 *
			// $pow([Layer1.Value],2)". An empty list gives an empty string.
			for (int i = 0; i < Coefficients.Count; i++)
				if (i == 0)
					Result.Append(Coefficients[i].ToString());
				else
				{
					if (Coefficients[i] >= 0)
						Result.Append(" + " + Coefficients[i].ToString() + " * $pow([Layer1.Value]," + i.ToString() + ")");
					else
						Result.Append(" - " + Math.Abs(Coefficients[i]).ToString() + " * $pow([Layer1.Value]," + i.ToString() + ")");
				}
			return Result.ToString();
		}
	}

	/// <summary>
	/// Unlike the fit classes, this does not implement ILinearBestFitParams and has no R² or string
	/// methods. It only stores the four values passed in.
	/// </summary>
	public class PlaneParameters
	{
		public PlaneParameters(
			double a,
			double b,
			double c,
			double d)
		{
			A = a;
			B = b;
			C = c;
			D = d;
		}

		public double A { get; set; }
		public double B { get; set; }
		public double C { get; set; }
		public double D { get; set; }
	}
}
