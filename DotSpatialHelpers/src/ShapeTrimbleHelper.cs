/*
 * Prepares a DotSpatial FeatureSet with a fixed set of attribute columns and stamps each feature
 * with a date and time. AddTrimbleColumns adds the columns through addDataColumns, which skips
 * names already present, then fills only Date and Time row by row. The other added columns are
 * left unset in every row.
 */
using DotSpatial.Data;
using DotSpatial.Projections;
using System;
using System.Data;
using System.Linq;

namespace DotSpatialHelpers
{
	public static class ShapeTrimbleHelper
    {
        /// <summary>
        /// トリンブルが出力するシェープの属性情報をAddする
        /// </summary>
        /// <param name="featureSet"></param>
        /// <returns></returns>
        public static FeatureSet AddTrimbleColumns(FeatureSet featureSet)
		{
			featureSet = addDataColumns(featureSet, "Date", typeof(DateTime));
			featureSet = addDataColumns(featureSet, "Time", typeof(String));
			featureSet = addDataColumns(featureSet, "Version", typeof(String));
			featureSet = addDataColumns(featureSet, "Id", typeof(Int64));
			featureSet = addDataColumns(featureSet, "Name", typeof(String));
			featureSet = addDataColumns(featureSet, "Length", typeof(double));
			featureSet = addDataColumns(featureSet, "Dist1", typeof(double));
			featureSet = addDataColumns(featureSet, "Dist2", typeof(double));
			featureSet = addDataColumns(featureSet, "UniqueID", typeof(String));
			// Each row is edited between BeginEdit and EndEdit; Date gets the current local
			// DateTime and Time a 12-hour string such as "03:07:09PM", whose AM/PM part follows
			// the current culture.
			foreach (Feature feature in featureSet.Features)
			{
				//エラーが発生するんで、とりあえず一つずつセットしていく
				feature.DataRow.BeginEdit();

				//Dateをセットする
				int dateIndex = feature.DataRow.Table.Columns.IndexOf("Date");
				feature.DataRow[dateIndex] = DateTime.Now;

				//Timeをセットする
				int tmeIndex = feature.DataRow.Table.Columns.IndexOf("Time");
				feature.DataRow[tmeIndex] = DateTime.Now.ToString("hh:mm:sstt");


				feature.DataRow.EndEdit();
			}
			return featureSet;

		}

		/// <summary>
		/// フィーチャセットに指定した列を追加する
		/// </summary>
		/// <param name="featureSet"></param>
		/// <param name="columnName"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public static FeatureSet addDataColumns(FeatureSet featureSet, string columnName, Type type)
		{
			//列名が入力されているか
			if (!string.IsNullOrEmpty(columnName))
			{
				//列が未追加の場合は作成する
				if (!featureSet.DataTable.Columns.Contains(columnName))
				{
					// An existing column with the same name is kept even if its type differs; a
					// null or empty name adds nothing, and the same FeatureSet instance is
					// returned either way.
					featureSet.DataTable.Columns.Add(new DataColumn(columnName, type));
				}
			}
			return featureSet;
		}
	}
}
