/*
 * A user control that expands or contracts a whole collection of named rasters by one distance
 * after the user confirms. It binds to itself and exposes the parent window, map, distance and
 * raster collection as dependency properties. For expansion, every raster is padded to the union
 * of all envelopes grown by the distance, so all outputs share one extent. Null cells near the
 * data are then filled from the nearest edge. For contraction, each raster's cells near its data
 * edge are set to null in place. Each entry in the collection is replaced with the updated raster.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using MapLib;
using Mapper;

namespace ControlExpandLayers
{
    /// <summary>
    /// Interaction logic for ctrlExpandLayers.xaml
    /// </summary>
    public partial class ctrlExpandLayers : System.Windows.Controls.UserControl
    {
        public ctrlExpandLayers()
        {
            InitializeComponent();
            // Binding to itself lets the XAML reach the dependency properties directly.
            this.DataContext = this;
        }

        private void buttonExpandLayers_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("This expansion or contraction is non-reversible, do you want to proceed?", "Caution", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                ExpandAllLayers();
            }
        }

        #region Dependency properties

        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(System.Windows.Window), typeof(ctrlExpandLayers), new UIPropertyMetadata(null));

        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }

        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(Mapper.MapControl), typeof(ctrlExpandLayers), new UIPropertyMetadata(null));

        public Mapper.MapControl MapControl
        {
            get { return (Mapper.MapControl)GetValue(MapControlProperty); }
            set { SetValue(MapControlProperty, value); }
        }

        /// <summary>
        /// Given in map units and 10 by default; a negative value contracts instead of expands.
        /// </summary>
        public static readonly DependencyProperty ExpansionDistanceProperty = DependencyProperty.Register("ExpansionDistance", typeof(double), typeof(ctrlExpandLayers), new UIPropertyMetadata((double)10));

        public double ExpansionDistance
        {
            get { return (double)GetValue(ExpansionDistanceProperty); }
            set { SetValue(ExpansionDistanceProperty, value); }
        }

        public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register("RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), typeof(ctrlExpandLayers), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnRasterStoresPropertyChanged)));

        public ObservableCollection<Tuple<string, RasterStore>> RasterStores
        {
            get
            {
                return (ObservableCollection<Tuple<string, RasterStore>>)GetValue(RasterStoresProperty);
            }
            set
            {
                SetValue(RasterStoresProperty, value);
            }
        }

        public static void OnRasterStoresPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var rasterStores = e.NewValue;
        }

        private void ExpandAllLayers()
        {
            // Returns for a missing or empty collection and for a distance of 0, so the method
            // changes nothing in those cases.
            if (RasterStores == null || RasterStores.Count == 0 || ExpansionDistance == 0) return;

            // 1. Find the union of all extents
            var unionExtent = RasterStores[0].Item2.Envelope;
            // Starts from the first envelope and unions in each of the others, so the result
            // covers every raster.
            if (RasterStores.Count > 1)
            {
                for (int i = 1; i < RasterStores.Count; i++)
                {
                    unionExtent = GeoRectangle.Union(unionExtent, RasterStores[i].Item2.Envelope);
                }
            }
            // exapnd the envelop by ExpansionDistance in both X and Y directions
            unionExtent.X -= ExpansionDistance;
            unionExtent.Width += 2 * ExpansionDistance;
            unionExtent.Y -= ExpansionDistance;
            unionExtent.Height += 2 * ExpansionDistance;

            // 2. Pad and set null value for each layer
            for (int i = 0; i < RasterStores.Count; i++)
            {
                var layer = RasterStores[i].Item2;
                if (ExpansionDistance > 0)
                {
                    // Padding to the shared union extent gives every expanded raster the same
                    // envelope.
                    var paddedRasterStore = layer.GetPaddedSurface<RasterStore>(unionExtent);
                    // The distance is converted to cells, so 10 units over 2-unit cells fills up
                    // to 5 cells out.
                    paddedRasterStore.SetGrid(GridHelpers.SetNullValuesToNearestEdgeValue(paddedRasterStore.GetGrid(), paddedRasterStore.NullValue, ExpansionDistance / paddedRasterStore.CellWidth));
                    RasterStores[i] = Tuple.Create(RasterStores[i].Item1, paddedRasterStore);
                }
                else
                {
                    // The negated distance gives a positive cell count, so -10 over 2-unit cells
                    // nulls 5 cells in from the edge.
                    layer.SetGrid(GridHelpers.SetValuesToNullNearEdge(layer.GetGrid(), layer.NullValue, -1 * ExpansionDistance / layer.CellWidth));
                    // Assigning a new tuple at the index raises a Replace change on the
                    // ObservableCollection, even though the raster object itself is unchanged.
                    RasterStores[i] = Tuple.Create(RasterStores[i].Item1, layer);
                }
            }
        }

        #endregion
    }
}
