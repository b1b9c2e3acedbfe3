/*
 * Pairs a title and statistics text with a boundary layer and polygon, and orders instances by
 * title.
 */
using System;
using System.Windows;

namespace ControlLayerManagement.Models
{
    public class PartStatistics : IComparable
    {
        public string Title;
        public string Statistics;

        public GeometryLayerVariables BoundaryLayer;
        public RegionPolygon BoundaryPart;

        public int CompareTo(object obj)
        {
            // A null argument or one that is not a PartStatistics compares as equal and returns 0.
            PartStatistics comp = obj as PartStatistics;
            if (comp != null)
                return string.Compare(Title, comp.Title);
            else
                return 0;
        }
    }
}
