using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;

namespace ControlLayerManagement
{
	/// <summary>
	/// The layers of the 3D view, each with a check box for whether it is shown in 3D.
	/// Every layer gets its item (no virtualisation), so each one reports its 3D visibility changes.
	/// </summary>
	public partial class LayersList3d : UserControl
	{
		public static readonly DependencyProperty LayersProperty =
			DependencyProperty.Register(
				nameof(Layers),
				typeof(LayerVariablesCollection),
				typeof(LayersList3d),
				new PropertyMetadata(null));

		public LayerVariablesCollection Layers
		{
			get { return (LayerVariablesCollection)GetValue(LayersProperty); }
			set { SetValue(LayersProperty, value); }
		}

		public LayersList3d()
		{
			InitializeComponent();
		}
	}
}
