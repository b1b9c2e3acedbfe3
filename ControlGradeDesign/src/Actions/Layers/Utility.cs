/*
 * Each Get method saves one value per layer in a dictionary, and the matching Apply method writes
 * it back, touching only layers whose value differs. Selection and active snapshots restore by
 * position. If layers were reordered in between, a flag goes to whichever layer now holds that
 * index, and indexes that no longer exist are skipped. The opacity snapshot is keyed by the layer
 * itself, so it stays with that layer wherever it has moved.
 */
using System.Collections.Generic;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// Saves and restores the selection, active and visibility states of a layer collection for
    /// the undoable layer actions. Selection and active flags are keyed by index, opacity by layer.
    /// </summary>
    public static class Utility
    {
        public static Dictionary<int, bool> GetSelectionStates(LayerVariablesCollection layersCollection)
        {
            var state = new Dictionary<int, bool>();
            for (int i = 0; i < layersCollection.Count; i++)
            {
                state[i] = layersCollection[i].IsSelected;
            }
            return state;
        }

        /// <summary>
        /// Returns true when any flag changed.
        /// </summary>
        public static bool ApplySelectionStates(LayerVariablesCollection layersCollection, Dictionary<int, bool> state)
        {
            bool hasChanged = false;
            foreach (var entry in state)
            {
                // An index past the end, for example 5 after the collection shrank to 3 layers, is
                // skipped instead of throwing.
                if (entry.Key < 0 || entry.Key >= layersCollection.Count) { continue; }
                var layer = layersCollection[entry.Key];
                // Only flags that differ are written, so restoring a snapshot equal to the current
                // state returns false.
                if (layer.IsSelected != entry.Value)
                {
                    layer.IsSelected = entry.Value;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        public static Dictionary<int, bool> GetActiveStates(LayerVariablesCollection layersCollection)
        {
            var state = new Dictionary<int, bool>();
            for (int i = 0; i < layersCollection.Count; i++)
            {
                state[i] = layersCollection[i].IsActive;
            }
            return state;
        }

        /// <summary>
        /// Returns true when any flag changed.
        /// </summary>
        public static bool ApplyActiveStates(LayerVariablesCollection layersCollection, Dictionary<int, bool> state)
        {
            bool hasChanged = false;
            foreach (var entry in state)
            {
                // As with selection, out-of-range indexes are skipped and only differing flags are
                // written and counted as a change.
                if (entry.Key < 0 || entry.Key >= layersCollection.Count) { continue; }
                var layer = layersCollection[entry.Key];
                if (layer.IsActive != entry.Value)
                {
                    layer.IsActive = entry.Value;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        public static Dictionary<LayerVariables, double> GetVisibilityStates(LayerVariablesCollection layersCollection)
        {
            var state = new Dictionary<LayerVariables, double>();
            foreach (LayerVariables layer in layersCollection)
            {
                // Keyed by the layer object rather than its index, so a later reorder does not
                // affect which layer gets this opacity back.
                state[layer] = layer.Opacity;
            }
            return state;
        }

        public static void ApplyVisibilityStates(LayerVariablesCollection layersCollection, Dictionary<LayerVariables, double> state)
        {
            if (state == null) { return; }
            foreach (var entry in state)
            {
                // A layer removed since the state was taken is left alone.
                if (layersCollection.Contains(entry.Key))
                {
                    entry.Key.Opacity = entry.Value;
                }
            }
        }
    }
}
