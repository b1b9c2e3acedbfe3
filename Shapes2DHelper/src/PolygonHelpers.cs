/*
 * Turns the name/value attribute pairs of a set of polygons into a DataTable with one column per
 * distinct name and one row per polygon that has attributes.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace Shapes2DHelper
{
    public class PolygonHelpers
    {
        public static List<string> GetAttributeNameList(List<Polygon> polygons)
        {
            List<string> attributeList = new List<string>();

            //collect the distinct attribute names of all polygons
            foreach (var polygon in polygons)
            {
                if (polygon.Attributes != null)
                {
                    foreach (var attrib in polygon.Attributes)
                    {
                        // Names are kept in first-seen order, and that order becomes the column
                        // order in GetAttributesTable.
                        if (!attributeList.Contains(attrib.Item1))
                        {
                            attributeList.Add(attrib.Item1);
                        }
                    }
                }
            }
            return attributeList;
        }

        public static DataTable GetAttributesTable(List<Polygon> polygons)
        {
            List<string> attributeList = PolygonHelpers.GetAttributeNameList(polygons);

            // When no polygon carries any attribute name, null is returned rather than an empty
            // table.
            if (attributeList.Count > 0)
            {
                //polygons have attributes - setup data table
                DataTable dtAttribs = new DataTable();
                // Columns made from a name alone hold strings, so the Id and the values are stored
                // as text.
                dtAttribs.Columns.Add(new DataColumn("Polygon Id"));
                for (int i = 0; i < attributeList.Count; i++)
                {
                    dtAttribs.Columns.Add(new DataColumn(attributeList[i]));
                }
                foreach (var polygon in polygons)
                {
                    // Polygons whose Attributes is null get no row.
                    if (polygon.Attributes != null)
                    {
                        var newrow = dtAttribs.NewRow();
                        newrow[dtAttribs.Columns.IndexOf(dtAttribs.Columns["Polygon Id"])] = polygon.Id;
                        foreach (var attrib in polygon.Attributes)
                        {
                            // Every name already has a column, so the lookup succeeds; a name
                            // repeated in one polygon keeps its last value, and names a polygon
                            // lacks stay DBNull.
                            newrow[dtAttribs.Columns.IndexOf(dtAttribs.Columns[attrib.Item1])] = attrib.Item2;
                        }
                        dtAttribs.Rows.Add(newrow);
                    }
                }
                return dtAttribs;
            }
            return null;
        }
    }
}
