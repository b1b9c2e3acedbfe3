namespace CommonLib.HelperCode {
	/// <summary>
	/// This interface describes the methods that allow both numbers and non-numbers to accumlate
	/// statistical data, that is completely separated from the positioning information.
	/// Best used with the ILinearBestFit interface.
	/// </summary>
	public interface IDataStatistics {
		/// <summary>
		/// This returns the coefficient of variance, as a percentage.
		/// </summary>
		double CoefficientOfVariance { get; }

		/// <summary>
		/// NullCount is tracked apart from Count; the shown code does not say whether Count
		/// includes the nulls.
		/// </summary>
		int Count { get; set; }

		double Maximum { get; set; }

		double Mean { get; }

		double Minimum { get; set; }

		int NullCount { get; set; }

		double PercentVariance { get; }

		/// <summary>
		/// Read-only values derived from the settable ones.
		/// </summary>
		double Range { get; }

		double StandardDeviation { get; set; }

		double Sum { get; set; }

		double SumOfSquares { get; set; }
	}
}
