/*
 * A pair of cut and fill volumes with net totals, plus Interpolate, which sums list entries over a
 * fractional index range and counts partial end entries by their fractional share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MapLib.Design_Tools
{
	public struct CutFill
	{
		public float Cut { get; set; }
		public float Fill { get; set; }

		public double Total { get => Fill - Cut;  }

		public double TotalWithCompaction(double? compactionRatio)
		{
			// Only Cut is scaled: Fill 10, Cut 6 and ratio 1.2 give 10 - 5 = 5; a null ratio
			// leaves Cut unchanged.
			return Fill - Cut / (compactionRatio ?? 1);
		}

		public static CutFill Interpolate(IList<CutFill> cutFills, double startIndex, double endIndex)
		{
			if (startIndex < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(startIndex));
			}
			if (endIndex < startIndex)
			{
				throw new ArgumentOutOfRangeException(nameof(endIndex), "end must be larger than start");
			}
			if (startIndex == endIndex || startIndex > cutFills.Count)
			{
				return default;
			}

			CutFill sum = default;
			// Whole entries from floor(start) to ceil(end), capped at the list end, are summed and
			// then trimmed: start 1.25 and end 3.5 add entries 1 to 3, then remove 0.25 of entry 1
			// and 0.5 of entry 3.
			int length = Math.Min((int)Math.Ceiling(endIndex), cutFills.Count);
			int start = (int)Math.Floor(startIndex);
			for (int i = start; i < length; i++)
			{
				var value = cutFills[i];
				sum.Cut += value.Cut;
				sum.Fill += value.Fill;
			}


			if (sum.Cut == 0 && sum.Fill == 0)
			{
				return sum;
			}

			double startOffset = startIndex % 1;
			if (startOffset != 0)
			{
				var startValue = cutFills[start];
				sum.Cut -= (float)(startValue.Cut * startOffset);
				sum.Fill -= (float)(startValue.Fill * startOffset);
			}


			double endOffset = endIndex % 1;
			if (endOffset != 0 && endIndex < cutFills.Count)
			{
				var endValue = cutFills[length - 1];
				sum.Cut -= (float)(endValue.Cut * (1 - endOffset));
				sum.Fill -= (float)(endValue.Fill * (1 - endOffset));
			}

			return sum;

		}

	}
}
