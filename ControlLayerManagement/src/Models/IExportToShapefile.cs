/*
 * Produces shapefile features for a coordinate mode, using a feature set that is passed by
 * reference.
 */
using System.Collections.Generic;
using DotSpatial.Data;

namespace ControlLayerManagement.Models
{
    public interface IExportToShapefile 
    {
        List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode);
    }
}
