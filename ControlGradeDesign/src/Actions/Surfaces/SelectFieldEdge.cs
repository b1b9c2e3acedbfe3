/*
 * Selects a buffer along the edge of each layer's field after saving prior selections for Undo.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectFieldEdge : SelectAction
	{
		protected int _buffer;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "buffer" };

		public SelectFieldEdge(LayerVariablesCollection layersCollection, int buffer) :
			base(layersCollection)
		{
			_buffer = buffer;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, buffer });
		}

		public override bool Execute()
		{
			this.SaveState();

			// The buffer is passed through as given; there is no range check here.
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectLayerEdgeBuffers(_layersCollection, _buffer);

			return true;
		}
	}
}
