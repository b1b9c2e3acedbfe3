/*
 * Contract for importing shapes from a DotSpatial feature set, returning an int.
 */
using DotSpatial.Data;

namespace ControlLayerManagement.Models
{
    public interface IImportShapefile 
    {
        int ImportShapes(IFeatureSet featureSet);
    }
}
