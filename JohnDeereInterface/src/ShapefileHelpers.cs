using EGIS.ShapeFileLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using static CommonLib.HelperCode.DoubleExtensions;

namespace JohnDeereInterface
{
    public static class ShapefileHelpers
    {
        /// <summary>
        /// merging all data with the same time into 1 row 
        /// </summary>
        private const bool MERGE_ROW_WITH_SAME_TIME = true;

        private const string TIME_COLUMN_NAME = "time";
        private const char SEPARATOR = ',';

        /// <summary>
        /// Only point shape types are accepted; any other type throws.
        /// </summary>
        public static string LoadShapefilePointsAsCsv(string filename, List<string> SelectedColumns)
        {
            using( var shapefile = new EGIS.ShapeFileLib.ShapeFile(filename) )
            {
                using ( var dbfReader = new DbfReader(Path.ChangeExtension(filename, ".dbf")) )
                {

                    switch( shapefile.ShapeType )
                    {
                        case ShapeType.Point:
                        case ShapeType.MultiPoint:
                        case ShapeType.PointZ:
                        case ShapeType.MultiPointZ:
                        case ShapeType.PointM:
                            return loadPoints(shapefile, dbfReader, SelectedColumns);
                        default:
                            throw new Exception("Shapefile has incorrect feature type: " + shapefile.ShapeType.ToString());
                    }
                }
            }
        }

        private static List<string> getHeaders( EGIS.ShapeFileLib.ShapeFile sf )
        {
            List<string> result = new List<string>();
            DbfFieldDesc[] fieldDescriptions = sf.RenderSettings.DbfReader.DbfRecordHeader.GetFieldDescriptions();
            foreach( var fieldDescription in fieldDescriptions )
            {
                result.Add(fieldDescription.FieldName);
            }
            return result;
        }

        private static string[] trimStringArray( string[] array )
        {
            int i;
            for( i = 0; i < array.Length; i ++)
            {
                // Numeric fields are reformatted in invariant culture so the averaging step can
                // reparse them; text is just trimmed.
                if( (array[i]).TryParseDoubleInvariant(out double result ) )
                {
                    array[i] = result.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    array[i] = array[i].Trim();
                }
            }
            return array;
        }

        /// <summary>
        /// Create CSV file from the data in the given ShapeFile. 
        /// * Filters result by the given amount of columns
        /// * merge (average) points with the same time
        /// </summary>
        /// <param name="sf">ShapeFile object from the EGIS.ShapeFileLib</param>
        /// <param name="dbfReader">DbfReader object from the EGIS.ShapeFileLib</param>
        /// <param name="selectedColumns">List of required column names</param>
        /// <returns></returns>
        private static string loadPoints(EGIS.ShapeFileLib.ShapeFile sf, DbfReader dbfReader, List<string> selectedColumns )
        {
            List<string> fileHeaders = getHeaders(sf);

            // A null or empty list, or one containing "*", selects every column in the file.
            if( ( selectedColumns == null || selectedColumns.Count == 0) || selectedColumns.Find(str=>str.Equals("*")) != null )
            {
                selectedColumns = fileHeaders.Select(item=>(string)item.Clone()).ToList();
            }

            // Coordinates are always written first from the shape geometry, so same-named dbf
            // columns are dropped to avoid duplicates.
            selectedColumns.RemoveAll(item => item.ToLower() == "longitude" || item.ToLower() == "latitude");

            // The time column is always requested so rows can be merged by timestamp.
            if ( selectedColumns.Where(t=>t.ToLower() == TIME_COLUMN_NAME).FirstOrDefault() == null )
            {
                // the shapefile does not have time stamp, then add it
                selectedColumns.Add(TIME_COLUMN_NAME);
            }

            int timeColumnIndex = -1;
            List<int> fileHeaderCorespondingOutputHeaderId = new List<int>();        
            // initialize corespondig index list [ocation of the column in the file corespond with the location in col seleted by user]
            for (int i = 0; i < selectedColumns.Count; i++)
            {
                fileHeaderCorespondingOutputHeaderId.Add(-1);
            }

            // Fill list where fileHeaderCorespondingOutputHeaderId[index] return the location of this index in the column that should be put into the CSV      
            for ( int i = 0; i < fileHeaders.Count; i ++)
            {
                for (int j = 0; j < selectedColumns.Count; j++)
                {
                    if (fileHeaders[i].ToLower().Equals(TIME_COLUMN_NAME))
                    {
                        timeColumnIndex = i;
                    }
                    if ( fileHeaders[i].ToLower().Equals( selectedColumns[j].ToLower() ) )
                    {
                        fileHeaderCorespondingOutputHeaderId[j] = i;
                    }
                }
            }
            // Clears the local header list; the column index map built above is kept.
            fileHeaders.Clear();

            // the output of this function
            StringBuilder sb = new StringBuilder();

            // add header of CSV
            sb.Append( "Longitude,Latitude," );
            sb.Append( string.Join(SEPARATOR.ToString(), selectedColumns.ToArray()));
            sb.Append("\n");
            

            ShapeFileEnumerator sfe = sf.GetShapeFileEnumerator();

            string lastRecordTime = string.Empty;
            // Merging by time needs a time column in the file; without one this stays false.
            bool useTimeStampToMergeRows = timeColumnIndex >= 0 && MERGE_ROW_WITH_SAME_TIME;

            string notProcessedRow = "";    // row that has different time or have same time for the first time

            bool processingFirstRow = true; // process first time
            int recordIndex = 0;            // index of the record (from the shapefile)
            List<string> sameTimeRows = new List<string>();  // in case that we have multiple point for the same time
            while (sfe.MoveNext())
            {
                ReadOnlyCollection<PointD[]> po = sfe.Current;                                                      // value at current shapefile row
                // The dbf record index is advanced in step with the shape enumerator, so both must
                // list records in the same order.
                string[] fieldValues = trimStringArray( dbfReader.GetFields(recordIndex) );     // lodad fields from the shapefile that should be corelated with the geo point
                // Only the first vertex of the record is used, so a multipoint record gives one
                // row.
                Point pt = new Point(po[0][0].X, po[0][0].Y);                                               // point location
                bool rowHasContent = false;                                                                 // we want to write only value with a content into csv, check if CSV has content

                string currentRow = getCurrentRowContent(selectedColumns, fileHeaderCorespondingOutputHeaderId, fieldValues, pt, ref rowHasContent);

                // write only rows where at least one selected column was found in the file
                if( rowHasContent)
                {
                    if ( useTimeStampToMergeRows)
                    {
                        if ( processingFirstRow )
                        {
                            processingFirstRow = false;
                            sameTimeRows.Add(currentRow);
                        }else if ( lastRecordTime == fieldValues[timeColumnIndex] || sameTimeRows.Count == 0 )
                        {
                            sameTimeRows.Add(currentRow);
                        }
                        else
                        {
                            // processAccumulatedRecords clears the list, so the current row starts
                            // a new group.
                            sb.Append(processAccumulatedRecords(sameTimeRows));
                            sb.Append( "\n" );

                            // append remaining items
                            if (notProcessedRow.Length > 0)
                            {
                                sb.Append(notProcessedRow);
                                sb.Append("\n");
                                notProcessedRow = "";
                            }

                            sameTimeRows.Add(currentRow);
                        }

                        // Updated for every row with content, so grouping compares against the
                        // immediately preceding row only.
                        lastRecordTime = fieldValues[timeColumnIndex];
                    }
                    else
                    {
                        sb.Append(currentRow);
                        sb.Append("\n");
                    }
                }

                recordIndex++;
            }

            if (sameTimeRows.Count > 0)
            {
                sb.Append(processAccumulatedRecords(sameTimeRows));
            }

            // we need latitude and longitude at first 2 columns for convertion to shapefile 
            selectedColumns.Insert(0, "Latitude");
            selectedColumns.Insert(0, "Longitude");

            string retval = sb.ToString().TrimEnd('\n');
            sb.Clear();

            return retval;
        }

        /// <summary>
        /// Process accumulated records with the same timestamps
        /// </summary>
        /// <param name="records"></param>
        /// <returns></returns>
        private static string processAccumulatedRecords( List<string> records )
        {
            if( records.Count == 0)
            {
                throw new ArgumentOutOfRangeException("Accumulated records cannot be empty.");
            }

            StringBuilder sb = new StringBuilder();

            if (records.Count > 1)
            {
                int numOfRecordsInPartialAverage = 0;
                // Counts per column how many values have gone into the running mean, so each new
                // value gets the right weight.
                int[] recordRepeatList = Enumerable.Repeat(1, records[0].Split(',').Length).ToArray();
                string tmpRow = "";
                for (int i = 1; i < records.Count; i++)
                {
                    string[] splittedRecordsA = string.IsNullOrEmpty(tmpRow)?records[i - 1].Split(','):tmpRow.Split(',');
                    string[] splittedRecordsB = records[i].Split(',');

                    tmpRow = "";
                    for (int j = 0; j < splittedRecordsA.Length; j++)
                    {
                        numOfRecordsInPartialAverage++;
                        if( tmpRow.Length > 0 )
                        {
                            tmpRow += SEPARATOR;
                        }

                        if( (splittedRecordsA[j]).TryParseDoubleInvariant(out double a) && (splittedRecordsB[j]).TryParseDoubleInvariant(out double b))
                        {
                            // Running mean: with the average of 2 values a=4 and a new b=7, the
                            // result is (4*2+7)/3=5.
                            tmpRow += ((a * recordRepeatList[j] + b) / (recordRepeatList[j] + 1)).ToString(CultureInfo.InvariantCulture);
                            recordRepeatList[j]++;
                        }
                        else
                        {
                            // A differing text column, such as a time, ends the merged row: the
                            // partial result is written and averaging restarts.
                            if( (splittedRecordsA[j]).Equals(splittedRecordsB[j]))
                            {
                                tmpRow += splittedRecordsA[j];
                            }
                            else
                            {
                                // non array item is different
                                sb.Append(string.Join(SEPARATOR.ToString(), splittedRecordsA));
                                sb.Append("\n");

                                recordRepeatList = Enumerable.Repeat(1, splittedRecordsA.Length).ToArray();

                                if( j == splittedRecordsA.Length - 1 )
                                {
                                    tmpRow = string.Join(SEPARATOR.ToString(), splittedRecordsB);
                                    break;
                                }
                                else
                                { 
                                    tmpRow = string.Empty;
                                    break;
                                }
                            }
                        }
                    }

                    if ( i == records.Count - 1)
                    {
                        // tmpRow is empty when the last record began a new group at a differing text
                        // column; that record is then written as it is.
                        sb.Append(string.IsNullOrEmpty( tmpRow ) ? records[i] : tmpRow);
                        sb.Append("\n");
                    }
                }
            }
            else
            {
                sb.Append(records[0]);
            }
            records.Clear();

            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Form one line of CSV content at the current record 
        /// * select only chosen columns (selectedColumns) from all exist in csv (fileHeaderCorespondingOutputHeaderId)
        /// * ouput in format   longitude,  latitude,    value0, value1....valueN   where N >= 1, values is decimal
        /// * `rowHasContent` value is set to true if at least one selected column exists in the file
        /// </summary>
        /// <param name="selectedColumns">all selected columns</param>
        /// <param name="fileHeaderCorespondingOutputHeaderId">Location in selected column corespond with the column in input file</param>
        /// <param name="currentFieldValues">Values in the current (current line being processed) row in DBF file</param>
        /// <param name="currentLocation">Value of the current location</param>
        /// <param name="rowHasContent">if value is true then at least one column has value. False otherwise</param>
        /// <returns>comma separated sting of value to be wwritten into CSV</returns>
        private static string getCurrentRowContent(List<string> selectedColumns, List<int> fileHeaderCorespondingOutputHeaderId, string[] currentFieldValues, Point currentLocation, ref bool rowHasContent)
        {
            // Each row starts with X then Y, matching the "Longitude,Latitude," header.
            string result = currentLocation.X.ToString(CultureInfo.InvariantCulture) + SEPARATOR + currentLocation.Y.ToString(CultureInfo.InvariantCulture);
            for ( int i = 0; i < selectedColumns.Count; i ++)
            {
                int dbfHeaderLocation = fileHeaderCorespondingOutputHeaderId[i];
                if( dbfHeaderLocation >= 0 )
                {
                    result += SEPARATOR + currentFieldValues[dbfHeaderLocation];
                    rowHasContent = true;
                }
                else
                {
                    // A selected column missing from the file leaves an empty field so positions
                    // stay aligned with the header.
                    result += ",";
                }
            }
            return result;
        }
    }
}
