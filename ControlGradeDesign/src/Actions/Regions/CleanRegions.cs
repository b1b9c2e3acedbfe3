/*
 * Cleans each given region layer with a threshold and keeps a cleaned result only when the layer's
 * geometry is still valid afterwards. Execute snapshots a layer's geometry before calling Clean.
 * If Clean returns true and validation finds no errors, the snapshot is stored for Undo. If
 * validation fails, the snapshot is reapplied at once. Undo reapplies only the stored snapshots,
 * so layers that were left unchanged or rolled back are not touched.
 */
using System.Collections.Generic;
using ScriptableActions;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;

namespace ControlGradeDesign.Actions.Regions
{
	public class CleanRegions : UndoableAction
	{
		protected LayerVariablesCollection _layersCollection;
		protected RegionLayerVariables[] _layers;
		protected double _threshold;

		/// <summary>
		/// Order matches the object array passed to FormatScript in the constructor.
		/// </summary>
		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "cleanLayers", "threshold" };

		/// <summary>
		/// Holds only the layers whose cleaned geometry was kept, each mapped to its geometry
		/// before cleaning.
		/// </summary>
		protected Dictionary<RegionLayerVariables, GeometryState> _stateLayers = new Dictionary<RegionLayerVariables, GeometryState>();

		public CleanRegions(LayerVariablesCollection layersCollection, RegionLayerVariables[] layers, double threshold)
		{
			if (layersCollection == null)
				throw new System.ArgumentNullException(nameof(layersCollection));
			if (layers == null)
				throw new System.ArgumentNullException(nameof(layers));
			// At least one layer is required because the first one becomes TargetItem.
			if (layers.Length < 1)
				throw new System.ArgumentException(nameof(layers));

			_layersCollection = layersCollection;
			_layers = layers;
			_threshold = threshold;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layers, threshold });
			TargetCollection = _layersCollection;
			TargetItem = _layers[0];
		}

		public override bool Execute()
		{
			// Cleared so that executing again after an undo starts from an empty record.
			_stateLayers.Clear();
			for (int index = 0; index < _layers.Length; index++)
			{
				RegionLayerVariables layer = _layers[index];
				// Taken before Clean runs, because it is the only way back if the cleaned geometry
				// turns out invalid.
				GeometryState state = layer.GetGeometryState();

				if (layer.Clean(_threshold))
				{
					GeometryValidityErrors validityErrors = layer.IsGeometryValid();
					if (validityErrors == GeometryValidityErrors.None)
					{
						_stateLayers.Add(layer, state);
					}
					else
					{
						// The invalid result is rolled back and the layer is not recorded, so Undo
						// leaves it alone.
						layer.ApplyGeometryState(state);
					}
				}
			}

			// Returns true even when no layer changed.
			return true;
		}

		public override bool Undo()
		{
			foreach (KeyValuePair<RegionLayerVariables, GeometryState> layerState in _stateLayers)
			{
				RegionLayerVariables layerForUndo = layerState.Key;
				GeometryState state = layerState.Value;
				layerForUndo.ApplyGeometryState(state);
			}

			return true;
		}
	}
}
