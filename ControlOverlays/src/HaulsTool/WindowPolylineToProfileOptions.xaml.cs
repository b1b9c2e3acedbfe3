/*
 * Ways of aggregating haul values: summed volume, maximum volume, or pass count.
 */
using System.Windows;
using CommonLib.HelperCode;
using ControlOverlays.Models;

namespace ControlOverlays.HaulsTool
{
    public enum HaulAggregation : byte
    {
        VolumeSum,
        VolumeMax,
        PassCount
    }
}
