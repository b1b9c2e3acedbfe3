/*
 * Merges several boundary layers into the first one and removes the rest from the collection, as
 * an undoable action. Execute asks the first layer to merge all of them and keeps the boundaries
 * that were added. It then records each other layer with its index before removing it. Undo takes
 * the added boundaries back out of the first layer and reinserts the removed layers at their
 * recorded positions, in reverse order.
 */
using System;
using System.Collections.Generic;
using ControlGradeDesign;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using ScriptableActions;
using VectorStructures.Boundaries;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class MergeBoundaries : UndoableAction
    {
        List<SingleBoundary> _addedBoundaries = new List<SingleBoundary>();
        protected LayerVariablesCollection _layersCollection = null;
        protected BoundaryLayerVariables[] _layers = null;
        protected BoundaryLayerVariables _resultLayer = null;
        /// <summary>
        /// Both dictionaries are keyed by the layer's position in _layers, starting at 1, because
        /// position 0 is the layer that is kept.
        /// </summary>
        protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();
        public bool IgnoreGeometryValidity = false;
        public GeometryValidityErrors MergeErrors;

        public MergeBoundaries(LayerVariablesCollection layersCollection, BoundaryLayerVariables[] layers, bool ignoreGeometryValidity)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            if (layers == null)
            {
                throw new ArgumentNullException("layers");
            }

            // At least two layers are needed: one to keep and one to merge into it.
            if (layers.Length < 2)
            {
                throw new ArgumentException("layers");
            }

            _layersCollection = layersCollection;
            _layers = layers;
            IgnoreGeometryValidity = ignoreGeometryValidity;

            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layers });

            TargetCollection = _layersCollection;
            TargetItem = _layers[0];
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            MergeErrors = GeometryValidityErrors.None;
            _resultLayer = _layers[0];
            MultiBoundary multiBoundary = _resultLayer.MultiBoundary;
            // Merge returns the boundaries it added to the first layer, or null on failure with
            // the reason in MergeErrors. IgnoreGeometryValidity is passed through to it.
            _addedBoundaries = _resultLayer.Merge(_layers, IgnoreGeometryValidity, out MergeErrors);
            if (_addedBoundaries == null)
            {
                return false;
            }


            _stateLayers.Clear();
            _stateIndices.Clear();
            for (int i = 1; i < _layers.Length; i++)
            {
                BoundaryLayerVariables mergeLayer = _layers[i];
                _stateLayers.Add(i, mergeLayer);
                // Each index is read after the earlier layers were removed, so it is a position in
                // the partly reduced collection.
                _stateIndices.Add(i, _layersCollection.IndexOf(mergeLayer));
                _layersCollection.Remove(_layers[i]);
            }

            return true;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            if (_addedBoundaries != null)
            {
                foreach(SingleBoundary singleBoundary1 in _addedBoundaries)
                {
                    _resultLayer.MultiBoundary.Boundaries.Remove(singleBoundary1);
                }
                _resultLayer.UpdateGeometry();
            }

            // Reinserting from the last removed layer to the first replays the removals backwards,
            // so each recorded index is valid again. Example: merging A, C and D in the collection
            // A,B,C,D records C at 2, then D at 2 after C is gone. Undo inserts D at 2, giving
            // A,B,D, then C at 2, giving A,B,C,D.
            for (int i = _layers.Length - 1; i >= 1; i--)
            {
                LayerVariables mergeLayer = _stateLayers[i];
                int index = _stateIndices[i];
                _layersCollection.Insert(index, mergeLayer);
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layersCollection", "mergeLayers" };
    }
}
