/*
 * Contract for importing shapes from a boundary given as WPF points.
 */
using System.Collections.Generic;
using System.Windows;

namespace ControlLayerManagement.Models
{
    public interface IImportMultiplaneBoundary
    {
        int ImportShapes(List<Point> boundary);
    }
}
