/*
 * Merges several region layers into the first one and removes the others from the collection.
 * Execute snapshots the first layer's geometry and calls Merge. Only when Merge succeeds does it
 * record each other layer together with its collection index and remove it. Undo restores the
 * snapshot and reinserts the removed layers at their recorded indices in reverse order.
 */
using System.Collections.Generic;
using ScriptableActions;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Regions
{
	public class MergeRegions : UndoableAction
	{
		protected LayerVariablesCollection _layersCollection;
		protected RegionLayerVariables[] _layers;
		protected RegionLayerVariables _resultLayer;
		/// <summary>
		/// Passed straight to Merge; this class does no validity check of its own.
		/// </summary>
		protected bool _ignoreGeometryValidity;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "mergeLayers" };

		private GeometryState _geometryState;
		/// <summary>
		/// Both dictionaries are keyed by position in _layers, from 1 to Length-1; position 0 is
		/// the merge target and is never removed.
		/// </summary>
		protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();
		protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

		public MergeRegions(LayerVariablesCollection layersCollection, RegionLayerVariables[] layers, bool ignoreGeometryValidity)
		{
			if (layersCollection == null)
				throw new System.ArgumentNullException(nameof(layersCollection));
			if (layers == null)
				throw new System.ArgumentNullException(nameof(layers));
			// At least two layers are required: one target and at least one layer merged into it.
			if (layers.Length < 2)
				throw new System.ArgumentException(nameof(layers));

			_layersCollection = layersCollection;
			_layers = layers;
			_ignoreGeometryValidity = ignoreGeometryValidity;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layers });
			TargetCollection = _layersCollection;
			TargetItem = _layers[0];
		}

		public override bool Execute()
		{
			_resultLayer = _layers[0];
			_geometryState = _resultLayer.GetGeometryState();
			// On failure nothing has been removed yet, so false leaves the collection unchanged.
			if (!_resultLayer.Merge(_layers, _ignoreGeometryValidity))
				return false;

			_stateLayers.Clear();
			_stateIndices.Clear();
			for (int index = 1; index < _layers.Length; index++)
			{
				RegionLayerVariables layer = _layers[index];
				_stateLayers.Add(index, layer);
				// Each index is read after the earlier removals. Example: with [A,B,C,D] and merge
				// A,B,D, B is recorded at 1 and removed, giving [A,C,D]; D is then recorded at 2,
				// giving [A,C].
				_stateIndices.Add(index, _layersCollection.IndexOf(layer));
				_layersCollection.Remove(_layers[index]);
			}

			return true;
		}

		public override bool Undo()
		{
			// The target's geometry goes back first; the removed layers follow.
			_resultLayer.ApplyGeometryState(_geometryState);

			// Use reverse order to results in forward order.
			for (int index = _layers.Length - 1; index >= 1; index--)
			{
				LayerVariables layer = _stateLayers[index];
				int layerIndex = _stateIndices[index];

				// Continuing the example: D goes back in at 2, giving [A,C,D], then B at 1, giving
				// [A,B,C,D], which is the original order.
				_layersCollection.Insert(layerIndex, layer);
			}

			return true;
		}
	}
}
