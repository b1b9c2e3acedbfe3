/*
 * A WPF user control that grows or shrinks every raster in its bound RasterStores collection by
 * one shared ExpansionDistance, after the user confirms a warning. The dependency properties are
 * the inputs, and the control makes itself its own DataContext so its XAML can bind to them. When
 * the distance is positive, all the rasters' envelopes are unioned and the union is widened by the
 * distance on each side. Each raster is then padded to that common rectangle, and its new null
 * cells are filled from the nearest edge values. When the distance is negative, cells near each
 * raster's edge are set to null in place. Each entry is then written back as a new tuple that
 * keeps its original name.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Mapper;
using MapLib;
using System.Xml.Serialization;
using SurfaceLib.HelperCode;
using System.Linq;
using Shapes2DHelper;
using CommonLib;
using System.Windows.Interop;
using CommonLib.HelperCode;
using ScriptableActions.Actions;

namespace ControlDepressionsBreach
{
    public partial class CtrlDepressionsBreach : UserControl
    {
        #region Events

        /// <summary>
        /// Holds the owning window, and defaults to null.
        /// </summary>
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register(
            "ParentWindow", typeof(Window), typeof(CtrlDepressionsBreach), new UIPropertyMetadata(null));

        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register(
            "MapControl", typeof(MapControl), typeof(CtrlDepressionsBreach), new UIPropertyMetadata(null));

        /// <summary>
        /// Defaults to 10.0, in the same units as the raster envelopes and cell widths. A positive
        /// value pads, a negative value contracts, and zero makes the button do nothing.
        /// </summary>
        public static readonly DependencyProperty ExpansionDistanceProperty = DependencyProperty.Register(
            "ExpansionDistance", typeof(double), typeof(CtrlDepressionsBreach), new UIPropertyMetadata(10.0));

        /// <summary>
        /// Registers a change callback so that assigning a whole new collection goes through
        /// OnRasterStoresPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty RasterStoresProperty = DependencyProperty.Register(
            "RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), typeof(CtrlDepressionsBreach),
            new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnRasterStoresPropertyChanged)));

        #endregion

        #region Methods

        public CtrlDepressionsBreach()
        {
            InitializeComponent();

            // Makes bindings in the XAML resolve against this control's own dependency properties.
            this.DataContext = this;
        }

        private void buttonDepressionsBreach_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer runs the change, because the collection entries are replaced and
            // their previous grids are not kept.
            if (MessageBox.Show("This expansion or contraction is non-reversible, do you want to proceed?",
                "Caution", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                this.expandAllLayers();
            }
        }

        public Window ParentWindow
        {
            get
            {
                return (Window)GetValue(ParentWindowProperty);
            }
            set
            {
                SetValue(ParentWindowProperty, value);
            }
        }

        public MapControl MapControl
        {
            get
            {
                return (MapControl)GetValue(MapControlProperty);
            }
            set
            {
                SetValue(MapControlProperty, value);
            }
        }

        public double ExpansionDistance
        {
            get
            {
                return (double)GetValue(ExpansionDistanceProperty);
            }
            set
            {
                SetValue(ExpansionDistanceProperty, value);
            }
        }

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
            var value = e.NewValue;
        }

        private void expandAllLayers()
        {
            // A null or empty collection, or a distance of exactly 0.0, leaves every raster
            // untouched.
            if (this.RasterStores != null && this.RasterStores.Count > 0 && this.ExpansionDistance != 0.0)
            {
                // Union the extents of all the surfaces.
                //
                var maxExtents = this.RasterStores[0].Item2.Envelope;
                // With a single raster the union is just that raster's own envelope.
                if (this.RasterStores.Count > 1)
                {
                    for (var i = 1; i < this.RasterStores.Count; i++)
                    {
                        maxExtents = GeoRectangle.Union(maxExtents, this.RasterStores[i].Item2.Envelope);
                    }
                }

                // Example: with a union at X=0, Y=0, W=100, H=50 and a distance of 10, the
                // rectangle becomes X=-10, Y=-10, W=120, H=70. The contract branch does not use
                // this rectangle.
                maxExtents.X -= this.ExpansionDistance;
                maxExtents.Width += 2 * this.ExpansionDistance;
                maxExtents.Y -= this.ExpansionDistance;
                maxExtents.Height += 2 * this.ExpansionDistance;

                for (var j = 0; j < this.RasterStores.Count; j++)
                {
                    var origRasterStore = this.RasterStores[j].Item2;
                    if (this.ExpansionDistance > 0.0) // Pad
                    {
                        // All the padded rasters share the same extents, because each is padded to
                        // the common widened union.
                        var newRasterStore = RasterMorphs.GetPaddedSurface(origRasterStore, maxExtents);
                        // The distance is converted into cells for the fill. For example, a
                        // distance of 10 with CellWidth 2 fills nulls up to 5 cells in from the
                        // old edge.
                        newRasterStore.SetGrid(GridHelpers.SetNullValuesToNearestEdgeValue(newRasterStore.GetGrid(), newRasterStore.NullValue, this.ExpansionDistance / newRasterStore.CellWidth));
                        // Tuples are immutable, so a new tuple is built. Setting the indexer makes
                        // the ObservableCollection raise a Replace notification for bound views.
                        this.RasterStores[j] = Tuple.Create(this.RasterStores[j].Item1, newRasterStore);
                    }
                    else // Contract
                    {
                        // Negating the distance gives a positive cell count. For example, a
                        // distance of -4 with CellWidth 2 nulls cells within 2 cells of the edge.
                        origRasterStore.SetGrid(GridHelpers.SetValuesToNullNearEdge(origRasterStore.GetGrid(), origRasterStore.NullValue, (-1.0 * this.ExpansionDistance) / origRasterStore.CellWidth));
                        // The same store is written back in a new tuple, so the collection still
                        // raises a Replace notification even though the grid was changed in place.
                        this.RasterStores[j] = Tuple.Create(this.RasterStores[j].Item1, origRasterStore);
                    }
                }
            }
        }

        #endregion

    }
}
