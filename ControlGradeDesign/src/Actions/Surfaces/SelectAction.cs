/*
 * Base for selection actions. Each subclass calls SaveState before changing selections, which
 * snapshots the selection state of every active layer. Undo writes those snapshots back into each
 * layer's selection attachment and then has the shared region selection control rebuild its
 * selections from the layers.
 */
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Surfaces
{
	public abstract class SelectAction : UndoableAction
	{
		/// <summary>
		/// Attachment key under which a layer stores its selection state.
		/// </summary>
		protected const string SELECTION_ATTACHMENT_KEY = "selection";

		protected LayerVariablesCollection _layersCollection;

		/// <summary>
		/// Keyed by layer; holds only layers that were active when SaveState ran.
		/// </summary>
		protected Dictionary<ElevationLayerVariables, object> _layerSelectionStates = new Dictionary<ElevationLayerVariables, object>();

		public SelectAction(LayerVariablesCollection layersCollection)
		{
			if (layersCollection == null)
				throw new System.ArgumentNullException(nameof(layersCollection));

			_layersCollection = layersCollection;
			TargetCollection = _layersCollection;
		}

		protected void SaveState()
		{
			_layerSelectionStates.Clear();
			// foreach casts each item to ElevationLayerVariables, so any other kind of item in the
			// collection throws InvalidCastException.
			foreach (ElevationLayerVariables layer in _layersCollection)
			{
				if (layer.IsActive)
					_layerSelectionStates.Add(layer, layer.GetSelectionState());
			}
		}

		public override bool Undo()
		{
			foreach (ElevationLayerVariables layer in _layersCollection)
			{
				object layerState = null;
				if (_layerSelectionStates.TryGetValue(layer, out layerState))
				{
					// The old entry is removed first so Add cannot hit an existing key. A null
					// snapshot leaves the layer with no selection attachment.
					layer.Attachments.Remove(SELECTION_ATTACHMENT_KEY);
					if (layerState != null)
						layer.Attachments.Add(SELECTION_ATTACHMENT_KEY, layerState);
				}
			}
			// Runs after every attachment is restored so the control reads the restored state.
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.ApplyBitArrays(_layersCollection);
			return true;
		}
	}
}
