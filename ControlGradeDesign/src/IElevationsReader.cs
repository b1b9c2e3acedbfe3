using ControlLayerManagement.Models;
using DotSpatial.Projections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using MapLib;

namespace ControlGradeDesign {
  /// <summary>
  /// Contract for loading elevation rasters as layers in a UTM zone.
  /// </summary>
  public interface IElevationsReader {
    /// <summary>
    /// The zone and hemisphere come back through out parameters; an existing projection may be
    /// passed in as a hint.
    /// </summary>
    int GetUtmZone(string path, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null);

    /// <summary>
    /// Gets a set of elevations layers with the base name in the list.
    /// If we have a set of MxN layers, we create MxN layer models.
    /// </summary>
    List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2.0);

    /// <summary>
    /// Same as the overload above, but with an explicit projection supplied by the caller.
    /// </summary>
    List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2.0);

    /// <summary>
    /// The import: the elevations (and any other layers the file carries) in the given zone, or
    /// in the file's own zone when none is given, with grids stored at the given precision.
    /// </summary>
    List<LayerVariables> ReadElevationsAndOtherStuffIntoLayers(string path, SerializableGridLayer.GridStringFormats floatingPointPrecision, int utmZone, string utmNs, ProjectionInfo projection, double pixelSize, ProgressChangedEventHandler progressCallback, CancellationToken cancellationToken);
  }
}
