/*
 * Moves one vertex of a geometry layer to a fixed point as an undoable, scriptable action. The
 * constructor records the target and the script text. Execute saves the prior position, moves the
 * vertex, and reverts the move if it turns valid geometry invalid. Undo restores the saved
 * position, which SetUndoData can supply before Execute runs.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using CommonLib;

namespace ControlGradeDesign.Actions.Geometry {
  public class MoveVertex : ScriptableActions.UndoableAction {
    protected LayerVariables _layer;
    protected IGeometryLayer _geometryLayer;
    protected int _vertexIndex;
    protected int _featureIndex;


    private Point _newCoordinates;
    private Point _oldCoordinates;


    public MoveVertex(LayerVariables layer, int vertexIndex, int featureIndex, double x, double y) {
      if (layer == null) {
        throw new ArgumentNullException("layer");
      }

      // The layer must also implement IGeometryLayer; a non-null layer that does not is reported
      // with the same ArgumentNullException.
      _geometryLayer = layer as IGeometryLayer;
      if (_geometryLayer == null) {
        throw new ArgumentNullException("layer");
      }

      _layer = layer;
      _vertexIndex = vertexIndex;
      _featureIndex = featureIndex;

      _newCoordinates = new Point(x, y);

      _Script = FormatScript(ARGUMENT_NAMES, layer, vertexIndex, featureIndex, x, y);
      // Sets the target information
      TargetCollection = null;
      TargetItem = _layer;
      TargetData = vertexIndex;
    }

    private readonly static string[] ARGUMENT_NAMES = { "layer", "vertex", "feature", "x", "y" };

    public override bool Execute() {
      // An out-of-range index is only logged here; execution still goes on to GetVertex.
      if (_geometryLayer.VertexCount <= _vertexIndex || _vertexIndex < 0) {
        Telemetry.TrackTrace($"_layer={_layer.Editor}/{_layer.DisplayName},_geometryLayer.VertexCount={_geometryLayer?.VertexCount}, _vertexIndex={_vertexIndex}",
          Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information, null);
      }
      var previousCoordinates = _geometryLayer.GetVertex(_vertexIndex);

      // When undo data was already supplied, that earlier position is kept for Undo instead of
      // this pre-move one.
      if (!_undoDataSet)
        _oldCoordinates = previousCoordinates;

      bool geoValid = _geometryLayer.IsGeometryValid() == CommonLib.HelperCode.GeometryValidityErrors.None;

      _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, _newCoordinates);

      // Only a move that breaks geometry that was valid beforehand is rejected; if the geometry
      // was already invalid, any move is kept and true is returned.
      if (geoValid && _geometryLayer.IsGeometryValid() != CommonLib.HelperCode.GeometryValidityErrors.None) {
        // Reverts to the position read just before this move, which can differ from the position
        // Undo restores.
        _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, previousCoordinates); // undo
        return false;
      }
      return true;
    }

    public override bool Undo() {
      _geometryLayer.MoveVertex(_vertexIndex, _featureIndex, _oldCoordinates);
      return true;
    }

    /// <summary>
    /// Allows undo data to be set ahead of time.
    /// I.e. on the BeginMultiSelect.
    /// </summary>
    public override void SetUndoData(object point) {
      // Any argument that is not a Point is ignored and leaves the undo flag unchanged.
      if (point is Point) {
        _oldCoordinates = (Point)point;
        UndoDataSet = true;
      }
    }
  }
}
