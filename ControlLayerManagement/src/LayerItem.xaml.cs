/*
 * Code-behind for one layer row: it binds to a LayerVariables data context and turns user gestures
 * on the row into command executions against the Layers collection of the enclosing LayersList.
 * Opacity flows both ways: model changes are pushed into the slider behind a guard flag so they
 * are not sent back, while slider moves run VisibilitySet, and a finished thumb drag passes its
 * start value as the undo value. Right-click on the name opens an inline editor whose commit runs
 * LayerSetDisplayName. Left clicks that stay under the drag threshold run SelectIndividual, and
 * thumbnail resizes are debounced before reaching the model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using System.Windows.Threading;

namespace ControlLayerManagement
{
	/// <summary>
	/// Interaction logic for LayerItem.xaml
	/// </summary>
	public partial class LayerItem : UserControl
	{
		/// <summary>
		/// Squared pixel distance (5 px) the pointer must move after a press before the gesture
		/// counts as a drag; comparing against dx*dx+dy*dy avoids a square root, e.g. a move of
		/// (3,4) gives 25, which is not below it, so that is a drag.
		/// </summary>
		private const int DRAG_DROP_MOVE_THRESHOLD2 = 5 * 5;

		#region Constructors

		public LayerItem()
		{
			this.DataContextChanged += onDataContextChanged;

			InitializeComponent();

			// Debounce timer for thumbnail resizes: each size change restarts the 0.3 s interval,
			// so the model is written once the size settles.
			_resizeTimer = new DispatcherTimer()
								{
									Interval = TimeSpan.FromSeconds(0.3),
									IsEnabled = false,
								};
			_resizeTimer.Tick += onResizeTimerTick;

			textblockName.PreviewMouseDown += textblockName_PreviewMouseDown;
			textboxNameEditor.LostFocus += textboxNameEditor_LostFocus;
			textboxNameEditor.KeyDown += textboxNameEditor_KeyDown;

			this.MouseDown += onMouseDown;
			this.MouseMove += onMouseMove;
			this.MouseUp += onMouseUp;

			checkboxIsActive.Click += checkboxIsActive_Click;

			sliderOpacity.ThumbDragStarted += sliderOpacity_ThumbDragStarted;
			sliderOpacity.ThumbDragCompleted += sliderOpacity_ThumbDragCompleted;
			sliderOpacity.ValueChanged += sliderOpacity_ValueChanged;
		}

		#endregion

		#region DataContext

		private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
		{
			// A data context that is not a LayerVariables yields null and skips the subscription
			// and slider update.
			_layerVariables = args.NewValue as LayerVariables;
			if (_layerVariables != null)
			{
				_layerVariables.PropertyChanged -= onLayerVariablesPropertyChanged;//don't register multiple times in case of rebinding.
				_layerVariables.PropertyChanged += onLayerVariablesPropertyChanged;

				// The slider is synced to the current opacity at once, since PropertyChanged
				// reports only later changes.
				updateOpacity(_layerVariables.Opacity);
			}
		}

		private void onLayerVariablesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(LayerVariables.Opacity))
			{
				updateOpacity(_layerVariables.Opacity);
			}
		}

		private void updateOpacity(double value)
		{
			// Setting Value raises ValueChanged synchronously; the flag makes
			// sliderOpacity_ValueChanged ignore it, so a model-driven update does not run
			// VisibilitySet again.
			_ignoreSliderValueChange = true;
			sliderOpacity.Value = value;
			_ignoreSliderValueChange = false;
		}

		private bool _ctrlKeyIsPressed
		{
			// Reads the live keyboard state, so it reflects the keys held when the mouse-up is
			// handled; either Ctrl key counts.
			get { return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl); }
		}

		private LayerVariables _layerVariables { get; set; }
		private LayerVariablesCollection _layersCollection
		{
			get
			{
				// Found once by walking up to the LayersList ancestor and then cached, so first
				// use must happen while this row sits in that list's tree.
				if(_layersCollection_ == null)
				{
					LayersList layerList = UIHelper.FindAncestor<LayersList>(this);
					_layersCollection_ = layerList.Layers;
				}
				return _layersCollection_;
			}
		}
		private LayerVariablesCollection _layersCollection_ = null;
		private LayersList _parentLayersList
		{
			// Same lazy lookup and caching as _layersCollection, using ?? to assign on first
			// access.
			get { return _parentLayersList_ ?? (_parentLayersList_ = UIHelper.FindAncestor<LayersList>(this)); }
		}
		private LayersList _parentLayersList_ = null;

		#endregion

		#region Events

		/// <summary>
		/// Bubbling routed event, so any ancestor can handle removal requests from every row it
		/// contains.
		/// </summary>
		public static readonly RoutedEvent LayerRemoveEvent =
			EventManager.RegisterRoutedEvent(nameof(LayerRemove), RoutingStrategy.Bubble, typeof(LayerEventHandler), typeof(LayerItem));

		public event LayerEventHandler LayerRemove
		{
			add { AddHandler(LayerRemoveEvent, value); }
			remove { RemoveHandler(LayerRemoveEvent, value); }
		}

		#endregion

		#region Thumbview

		private readonly DispatcherTimer _resizeTimer;
		private bool _mouseDown = false;
		private bool _dragPerformed = false;
		private Point _mouseDownPoint;

		private void viewboxThumbview_SizeChanged(object sender, SizeChangedEventArgs args)
		{
			// Once a thumbnail image exists, resizes are debounced: Stop then Start restarts the
			// interval, so a burst of size changes leads to a single tick; before that, the size
			// is written directly.
			if(Thumbview.Source != null)
			{ // Thumb rendered.
				_resizeTimer.IsEnabled = true;
				_resizeTimer.Stop();
				_resizeTimer.Start();
			}
			else
			{
				changeThumbviewSize(args.NewSize.Width, args.NewSize.Height);
			}
		}

		private void onResizeTimerTick(object sender, EventArgs e)
		{
			// Disabling makes the timer one-shot; the size is read at tick time, so it is the
			// settled size rather than the one from the last event.
			_resizeTimer.IsEnabled = false;
			changeThumbviewSize(viewboxThumbview.ActualWidth, viewboxThumbview.ActualHeight);
		}

		private void changeThumbviewSize(double width, double height)
		{
			if(this.DataContext is LayerVariables layerVariables)
			{
				layerVariables.ThumbviewDimensions = new Size(width, height);
			}
		}

		#endregion

		#region Opacity

		private bool _sliderOpacityDragInProgress = false;
		private double _sliderDragStartValue = 1;
		private bool _ignoreSliderValueChange = false;

		private void sliderOpacity_ThumbDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs args)
		{
			// Kept so the drag-completed step can pass the pre-drag opacity as the undo value.
			_sliderDragStartValue = sliderOpacity.Value;
			_sliderOpacityDragInProgress = true;
		}

		private void sliderOpacity_ThumbDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs args)
		{
			// Each value change during the drag is sent with dragging true; on release, one more
			// VisibilitySet runs with dragging false and the start value for undo, e.g. dragging
			// from 1.0 to 0.4 sends 0.4 with undo value 1.0.
			changeOpacity(false, _sliderDragStartValue);
			_sliderOpacityDragInProgress = false;
		}

		private void sliderOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
		{
			if(_ignoreSliderValueChange)
			{
				return;
			}

			// Outside a drag, such as a click on the track, the change is sent with dragging false
			// and no undo value.
			changeOpacity(_sliderOpacityDragInProgress);
		}

		private void changeOpacity(bool dragging, double? undoValue = null)
		{
			// Commands take the collection plus this row's index rather than the model object
			// itself.
			int layerIndex = _layersCollection.IndexOf(_layerVariables);
			Commands.VisibilitySet.Execute(
				new Tuple<LayerVariablesCollection, int, double, bool, double?>(
					_layersCollection, layerIndex, sliderOpacity.Value, dragging, undoValue), this);
		}

		#endregion

		#region IsActive, Name, etc.

		private void checkboxIsActive_Click(object sender, RoutedEventArgs e)
		{
			int layerIndex = _layersCollection.IndexOf(_layerVariables);
			Commands.ActivateIndividual.Execute(
				new Tuple<LayerVariablesCollection, int, bool, bool>(
					_layersCollection, layerIndex, (bool)checkboxIsActive.IsChecked, true), this);
		}

		private void textblockName_PreviewMouseDown(object sender, MouseButtonEventArgs args)
		{
			// Right button starts an inline rename: the text block is swapped for the editor,
			// seeded with the current display name; marking the shared event args handled also
			// keeps the row's own onMouseDown from running.
			if(args.RightButton == MouseButtonState.Pressed)
			{
				textblockName.Visibility = Visibility.Collapsed;
				textboxNameEditor.Text = _layerVariables.DisplayName;
				textboxNameEditor.Visibility = Visibility.Visible;
				args.Handled = true;

				// Focus is queued on the dispatcher so it runs after this mouse event completes
				// and the editor has become visible.
				this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate ()
				{
					textboxNameEditor.Focus();
					textboxNameEditor.SelectAll();
				}));
			}
		}

		private void textboxNameEditor_LostFocus(object sender, RoutedEventArgs args)
		{
			// finishNameEdit collapses the editor and clears focus, which raises LostFocus again;
			// the visibility check stops that from committing a second time.
			if(textboxNameEditor.Visibility == Visibility.Visible)
			{
				finishNameEdit(true);
			}
		}

		private void textboxNameEditor_KeyDown(object sender, KeyEventArgs args)
		{
			// Enter commits the typed name; Escape closes the editor without running any command.
			if(args.Key == Key.Enter)
			{
				finishNameEdit(true);
			}
			else if(args.Key == Key.Escape)
			{
				finishNameEdit(false);
			}
		}

		private void finishNameEdit(bool edited)
		{
			textboxNameEditor.Visibility = Visibility.Collapsed;
			textblockName.Visibility = Visibility.Visible;
			// Focus is cleared after hiding the editor; the LostFocus this raises finds the editor
			// already collapsed.
			Keyboard.ClearFocus();

			if(edited)
			{
				int layerIndex = _layersCollection.IndexOf(_layerVariables);

				Commands.LayerSetDisplayName.Execute(new Tuple<LayerVariablesCollection, int, string>(
					_layersCollection, layerIndex, textboxNameEditor.Text), this);
			}
		}

		private void onRemove(object sender, RoutedEventArgs args)
		{
			LayerVariablesCollection layerCollection = _layersCollection;

			LayerVariables layerVariables = _layerVariables;
			// Returns quietly with no bound model, and below when the model is no longer in the
			// collection (index -1).
			if(layerVariables == null)
			{
				return;
			}

			int layerIndex = layerCollection.IndexOf(layerVariables);

			if(layerIndex >= 0)
			{
				Commands.LayerDelete.Execute(new Tuple<LayerVariablesCollection, int>(layerCollection, layerIndex), this);
			}
		}
		#endregion

		public enum InsertionIndication { Above, Below, None }

		#region Selection

		private void onMouseDown(object sender, MouseButtonEventArgs args)
		{
			// Any button press arms click-versus-drag tracking, but only a left release in
			// onMouseUp clears it.
			_mouseDown = true;
			_mouseDownPoint = args.GetPosition(this);
			_dragPerformed = false;
		}

		private void onMouseMove(object sender, MouseEventArgs args)
		{
			if(!_mouseDown)
			{
				return;
			}

			if(_dragPerformed)
			{
				return;
			}

			Point mousePoint = args.GetPosition(this);
			double dx = mousePoint.X - _mouseDownPoint.X;
			double dy = mousePoint.Y - _mouseDownPoint.Y;

			double len2 = dx * dx + dy * dy;
			if(len2 < DRAG_DROP_MOVE_THRESHOLD2)
			{
				return;
			}
			// Once set, later moves return early until the next press resets the flag.
			_dragPerformed = true;
		}

		private void onMouseUp(object sender, MouseButtonEventArgs args)
		{
			if(args.ChangedButton != MouseButton.Left)
			{
				return;
			}
			_mouseDown = false;
			// A press that turned into a drag ends without changing selection.
			if(_dragPerformed)
			{
				return;
			}

			bool select = true;
			bool modifyingSelection = false;
			// A plain click selects this layer with modifyingSelection false; Ctrl+click toggles
			// it and marks the change as modifying the existing selection.
			if(_ctrlKeyIsPressed)
			{
				select = !_layerVariables.IsSelected;
				modifyingSelection = true;
			}

			int layerIndex = _layersCollection.IndexOf(_layerVariables);
			Commands.SelectIndividual.Execute(
				new Tuple<LayerVariablesCollection, int, bool, bool>(
					_layersCollection, layerIndex, select, modifyingSelection), this);
		}
		#endregion
	}
}
