/*
 * Statistics output formats, each value a separate bit so they can combine.
 */
using CommonLib.HelperCode;
using MapLib;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays.SurfaceSweepTool
{
    public enum SweepSurfaceStatsFormat : ushort { Comma = 0x0001, Tab = 0x0004, HumanReadable = 0x0010 }
}
