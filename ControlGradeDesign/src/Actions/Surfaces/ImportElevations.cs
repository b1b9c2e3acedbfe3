/*
 * Reads an elevation file into a new layer and inserts it at the front of the collection; Undo
 * removes that layer. The constructor checks that the file exists. Execute picks a reader by
 * format; only DEM is handled, and any other format throws NotImplementedException. Only the first
 * layer returned by the reader is used.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class ImportElevations : UndoableAction
	{
		protected LayerVariablesCollection _layersCollection;
		protected string _filePath;
		protected SurfaceFileFormats _format;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "filePath", "format" };

		protected ElevationLayerVariables _newLayer;

		public ImportElevations(LayerVariablesCollection layersCollection, string filePath, SurfaceFileFormats format)
		{
			if (layersCollection == null)
				throw new ArgumentNullException($"Elevations cannot be null", nameof(layersCollection));
			if (String.IsNullOrEmpty(filePath))
				throw new ArgumentNullException($"File path cannot be null/empty", nameof(filePath));
			// Existence is checked only at construction and not again in Execute.
			if (!System.IO.File.Exists(filePath))
				throw new ArgumentException($"File does not exist", nameof(filePath));

			_layersCollection = layersCollection;
			_filePath = filePath;
			_format = format;

			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, filePath, format });
		}

		public override bool Execute()
		{
			IElevationsReader elevReader = null;
			switch (_format)
			{
				case SurfaceFileFormats.Dem: elevReader = new DemReader(); break;
				default:
					// Throws at execution time, not in the constructor, so an unsupported format
					// is accepted until the action runs.
					throw new NotImplementedException("Format not yet supported");
			}

			var layers = elevReader.GetElevations(_filePath, -1, null, null, 2d);
			// If the reader returns no layers, or the first one is not an ElevationLayerVariables,
			// _newLayer stays null and nothing is inserted, but Execute still returns true.
			_newLayer = (layers != null && layers.Count > 0) ? layers[0] as ElevationLayerVariables : null;
			if (_newLayer != null)
			{
				_newLayer.DisplayName = "Elevations";
				_newLayer.IsActive = true;
				// Index 0 puts the imported layer first in the collection.
				_layersCollection.Insert(0, _newLayer);
			}

			return true;
		}

		public override bool Undo()
		{
			// Does nothing when the import produced no layer.
			if (_newLayer != null)
				_layersCollection.Remove(_newLayer);

			return true;
		}
	}
}
