/*
 * Contract for importing shapes either from a CSV file path or from an in-memory list of XYZPoint
 * values; each overload returns an int.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using VectorStructures;

namespace ControlLayerManagement.Models
{
    public interface IImportCsv
    {
        int ImportShapes(string filePath);
        int ImportShapes(List<XYZPoint> pointList);
    }
}
