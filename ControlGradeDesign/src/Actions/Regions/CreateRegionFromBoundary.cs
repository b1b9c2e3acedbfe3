/*
 * Builds a new active region layer from a boundary layer and inserts it at the front of the region
 * collection. Undo removes that same layer.
 */
using System;
using System.Collections.Generic;
using ScriptableActions;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Regions
{
	public class CreateRegionFromBoundary : UndoableAction
	{
		private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "boundary" };

		protected LayerVariablesCollection _regionCollection;
		protected BoundaryLayerVariables _layer;

		/// <summary>
		/// Null until Execute runs, so an Undo without a prior Execute does nothing.
		/// </summary>
		private LayerVariables _layerAdded;

		public CreateRegionFromBoundary(LayerVariablesCollection regionCollection, BoundaryLayerVariables boundaryLayer)
		{
			if (regionCollection == null)
				throw new ArgumentNullException(nameof(regionCollection));
			if (boundaryLayer == null)
				throw new ArgumentNullException(nameof(boundaryLayer));

			_regionCollection = regionCollection;
			_layer = boundaryLayer;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { regionCollection, boundaryLayer });
			TargetCollection = _regionCollection;
		}

		public override bool Execute()
		{
			// A new layer is built on every Execute, so a redo after an undo inserts a fresh
			// instance rather than the one removed before.
			RegionLayerVariables layer = new RegionLayerVariables(_layer);
			layer.IsActive = true;

			_layerAdded = layer;
			// Index 0 puts the new region first in the collection.
			_regionCollection.Insert(0, layer);

			return true;
		}

		public override bool Undo()
		{
			// Removes the exact instance that was inserted, wherever it sits now.
			if (_layerAdded != null)
				_regionCollection.Remove(_layerAdded);

			return true;
		}
	}
}
