using System.Collections.Generic;

namespace GeoImageLib.DataSources
{
    using CoordinateTransform;

    /// <summary>
    /// Data source interface for symbol export.
    /// </summary>
    public interface IDataSource : System.IDisposable
    {
        /// <summary>
        /// Data source coordinate transform to WGS-84.
        /// </summary>
        ICoordinateTransform CoordinateTransform { get; set; }

        /// <summary>
        /// Get data bounding box.
        /// </summary>
        Extent Extent { get; }
         
        /// <summary>
        /// Data source shape type. Shape types may not be mixed.
        /// </summary>
        ShapeType ShapeType { get; }
        
        /// <summary>
        /// Reset the data source so that it returns the first shape on GetNextShape().
        /// </summary>
        void ResetShapes();
        
        /// <summary>
        /// Return the next shape in the data source.
        /// </summary>
        /// <param name="shapeType">returns the shape type of the returned shape</param>
        /// <param name="symbolInfo">returns the symbol info of the returned shape</param>
        /// <returns>a list of x,y coordinate pairs that comprise the shape</returns>
        List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo);
    }
}
