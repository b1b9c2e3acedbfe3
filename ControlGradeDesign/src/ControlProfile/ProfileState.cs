/*
 * Defines a profile state that adds an index field to GeometryState, and a point record that holds
 * coordinates, a distance and an optional value.
 */
using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using OxyPlot;
using OxyPlot.Wpf;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows.Threading;
using System.Data.Common;
using Mapper;
using CommonWindows.Extensions;



namespace ControlProfile
{
    public class ProfileState : GeometryState
    {
        public int PointDIndex = 0;
    }

    public class PointData
    {
        public double X;
        public double Y;
        public double Distance;
        /// <summary>
        /// Nullable, so a point can carry no value at all.
        /// </summary>
        public double? Value;
    }
}
