using System.Windows;
using System.Windows.Input;

// One static class per layer command, so that callers write Name.Execute(parameter, target) and
// XAML binds {x:Static Name.Command}. The host control registers the handlers in its CommandBindings.
namespace ControlLayerManagement.Commands
{
	// Parameter: Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>.
	public static class LayerAddDesignElevation
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Add design elevation layer", nameof(LayerAddDesignElevation), typeof(LayerAddDesignElevation));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, List<LayerVariables>>.
	public static class LayersDelete
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Delete layers", nameof(LayersDelete), typeof(LayersDelete));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int> (collection, index).
	public static class LayerDelete
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Delete layer", nameof(LayerDelete), typeof(LayerDelete));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int, int> (collection, old index, new index); (0, 0) after any change of the list.
	public static class LayerMove
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Move layer", nameof(LayerMove), typeof(LayerMove));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int, string> (collection, index, name).
	public static class LayerSetDisplayName
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Set layer name", nameof(LayerSetDisplayName), typeof(LayerSetDisplayName));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: The layer collection holding the selection.
	public static class LayerCreateBoundaryFromSelected
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Create boundary from selected", nameof(LayerCreateBoundaryFromSelected), typeof(LayerCreateBoundaryFromSelected));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: The layer collection holding the selection.
	public static class LayerCreateRegionFromSelected
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Create region from selected", nameof(LayerCreateRegionFromSelected), typeof(LayerCreateRegionFromSelected));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: The tab to show.
	public static class ChangeLayerTabIndex
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Change layer tab", nameof(ChangeLayerTabIndex), typeof(ChangeLayerTabIndex));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int, double, bool, double?> (collection, index, opacity, dragging, undo value).
	public static class VisibilitySet
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Set layer opacity", nameof(VisibilitySet), typeof(VisibilitySet));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int, bool, bool> (collection, index, active, isolated).
	public static class ActivateIndividual
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Activate layer", nameof(ActivateIndividual), typeof(ActivateIndividual));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: Tuple<LayerVariablesCollection, int, bool, bool> (collection, index, select, modifying selection).
	public static class SelectIndividual
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Select layer", nameof(SelectIndividual), typeof(SelectIndividual));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: The layer collection.
	public static class SelectAll
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Select all layers", nameof(SelectAll), typeof(SelectAll));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: The layer collection.
	public static class SelectNone
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Select no layers", nameof(SelectNone), typeof(SelectNone));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}

	// Parameter: None.
	public static class ResetUndoRedo
	{
		public static RoutedUICommand Command { get; } = new RoutedUICommand("Clear undo history", nameof(ResetUndoRedo), typeof(ResetUndoRedo));

		public static void Execute(object parameter, IInputElement target) => Command.Execute(parameter, target);
	}
}
