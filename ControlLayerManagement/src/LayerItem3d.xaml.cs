using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;

namespace ControlLayerManagement
{
	/// <summary>
	/// One layer of LayersList3d. Whenever the layer's IsActiveIn3d changes (from the check box or
	/// from code), LayerVisibilityIn3dChanged bubbles up with the layer.
	/// </summary>
	public partial class LayerItem3d : UserControl
	{
		public static readonly RoutedEvent LayerVisibilityIn3dChangedEvent =
			EventManager.RegisterRoutedEvent(nameof(LayerVisibilityIn3dChanged), RoutingStrategy.Bubble, typeof(LayerEventHandler), typeof(LayerItem3d));

		public event LayerEventHandler LayerVisibilityIn3dChanged
		{
			add { AddHandler(LayerVisibilityIn3dChangedEvent, value); }
			remove { RemoveHandler(LayerVisibilityIn3dChangedEvent, value); }
		}

		public LayerItem3d()
		{
			InitializeComponent();

			// Listening only while loaded, so a closed window's items no longer report.
			this.DataContextChanged += (s, args) =>
			{
				detach(args.OldValue as LayerVariables);
				if(this.IsLoaded)
				{
					attach(args.NewValue as LayerVariables);
				}
			};
			this.Loaded += (s, args) => attach(this.DataContext as LayerVariables);
			this.Unloaded += (s, args) => detach(this.DataContext as LayerVariables);
		}

		private void attach(LayerVariables layerVariables)
		{
			if(layerVariables != null)
			{
				layerVariables.PropertyChanged -= onLayerVariablesPropertyChanged;//don't register multiple times.
				layerVariables.PropertyChanged += onLayerVariablesPropertyChanged;
			}
		}

		private void detach(LayerVariables layerVariables)
		{
			if(layerVariables != null)
			{
				layerVariables.PropertyChanged -= onLayerVariablesPropertyChanged;
			}
		}

		private void onLayerVariablesPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if(args.PropertyName == nameof(LayerVariables.IsActiveIn3d))
			{
				RaiseEvent(new LayerEventArgs(LayerVisibilityIn3dChangedEvent, (LayerVariables)sender));
			}
		}
	}
}
