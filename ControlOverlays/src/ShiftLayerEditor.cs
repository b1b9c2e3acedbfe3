/*
 * Previews a surface shifted by the ShiftLayerData distances as a temporary raster layer on the
 * map. UpdateAsync runs the static Shift on a worker thread. Shift clones the surface's raster,
 * moves the clone's envelope by whole cells, stores it in ResultRasterStore and colors it into a
 * bitmap, which is then added to the map. Raster stores built from surface layers are cached per
 * surface. A surface change discards the preview, and an opacity change only restyles it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using Mapper;
using MapLib;
using ControlLayerManagement.Models;


namespace ControlOverlays
{
  public class ShiftLayerEditor : OverlayEditor
  {
    public const string SHIFTED_LAYER_NAME = "Shifted Surface Layer (Temporary)";

    /// <summary>
    /// One in-memory raster per surface, built on the first shift and reused so later shifts skip
    /// the conversion from the grid layer.
    /// </summary>
    readonly Dictionary<ElevationLayerVariables, RasterStoreFast> _rasterStores 
      = new Dictionary<ElevationLayerVariables, RasterStoreFast>();
    
    public ShiftLayerEditor(MapControl mapper, ShiftLayerData layer) : base(mapper, layer)
    {
    }

    ShiftLayerData _data => this.Layer as ShiftLayerData;

    public override Mapper.HelperCode.MappingCursorType CreateCursor => Mapper.HelperCode.MappingCursorType.Default;

    public override Mapper.HelperCode.MappingCursorType EditCursor => Mapper.HelperCode.MappingCursorType.Default;

    public override void Update()
    {
      // Starts the asynchronous update and returns without waiting for it.
      this.UpdateAsync();
    }

    public async Task UpdateAsync()
    {
      // CanApply stays false during the computation and is set true afterwards, even when no
      // surface is chosen.
      _data.CanApply = false;

      if (_data.SurfaceLayer != null)
      {
        using (_data.BusyStatus.Start("Shifting"))
        {
          // The shift runs on the thread pool, and after the await the bitmap is added on the
          // calling context.
          BitmapSource shifted = await Task.Run(() => Shift(this._data, _rasterStores, this.MapControl));

          if (shifted != null && this.MapControl != null)
          {
            // The bitmap is placed at the shifted envelope stored by Shift; TemporaryOpacity is a
            // percentage, so 50 becomes 0.5.
            MapControl.AddRasterData(SHIFTED_LAYER_NAME, _data.ResultRasterStore.Envelope, shifted);
            MapControl.SetLayerOpacity(SHIFTED_LAYER_NAME, _data.TemporaryOpacity / 100);
          }
        }
      }

      _data.CanApply = true;
    }

    public static BitmapSource Shift(
      ShiftLayerData data, Dictionary<ElevationLayerVariables, RasterStoreFast> rasterStores, MapControl mapControl = null)
    {
      BitmapSource shifted = null;

      try
      {
        // get the store from the dictionary or from the layer
        if (rasterStores == null || !rasterStores.TryGetValue(data.SurfaceLayer, out var store))
        {
          // create in-memory raster store
          store = SerializableGridLayerHelpers.ToRasterStore(data.SurfaceLayer.GridLayer, "Serialized Grid");
          rasterStores?.Add(data.SurfaceLayer, store);
        }

        // Shifts snap to whole cells with Math.Round, which rounds halves to even: 25 units with
        // 10-unit cells gives 2.5, which rounds to 2 and moves the envelope by 20 units.
        int shiftByColumns = (int)Math.Round(data.ShiftByX / store.CellWidth);
        int shiftByRows = (int)Math.Round(data.ShiftByY / store.CellHeight);
  
        // compute the new envelope for the shifted grid layer
        Rect envelope = store.Envelope;
        envelope.X += shiftByColumns * store.CellWidth;
        envelope.Y += shiftByRows * store.CellHeight;
        
        // new raster store is a clone of the original with its envelope shifted by the user
        var shiftedStore = store.Clone();
        shiftedStore.Envelope = envelope;
        data.ResultRasterStore = shiftedStore;
  
        // The MaxValue and MinValue sentinels mean no range was set, so the clone's own minimum
        // and maximum drive the coloring.
        double min = data.AltitudeMin;
        if (min == double.MaxValue)
          min = shiftedStore.ZStatistics.Minimum;

        double max = data.AltitudeMax;
        if (max == double.MinValue)
          max = shiftedStore.ZStatistics.Maximum;
  
        shifted = BitmapHelpers.CreateBitmapUsingContinuousColors(shiftedStore,
                    new DataStatistics()
                    {
                      Minimum = min,
                      Maximum = max
                    });
      }
      catch (Exception e)
      {
        // Any failure is tracked and logged, and null is returned, so UpdateAsync adds nothing to
        // the map.
        Telemetry.TrackException(e);
        Console.WriteLine(e.Message);
      }

      return shifted;
    }


    private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      var layer = this.Layer as ShiftLayerData;
      // Progress is copied only when the layer is a ShiftLayerData.
      if (layer != null)
        layer.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
    }

    public override void Clear()
    {
      MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
    }

    // layer property changed
    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      base.OnLayerPropertyChanged(sender, args);

      switch (args.PropertyName)
      {
        case "SurfaceLayer":
          // A different surface makes the old result stale, so it is discarded and the preview is
          // removed until the next update.
          this._data.ResultRasterStore = null;
          MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
          break;
        case "TemporaryOpacity":
          // Opacity changes restyle the existing preview without recomputing it.
          MapControl.SetLayerOpacity(SHIFTED_LAYER_NAME, _data.TemporaryOpacity / 100);
          break;
      }
    }

    // create the control window
    public override Window CreateControlWindow()
    {
      return new WindowShiftLayerControls()
      {
        DataContext = this.Layer,
        Owner = this.ParentWindow
      };
    }

    public void OnClosing()
    {}

    public void Calculate()
    {
      // The previous result and preview are cleared before recomputing, so a failed shift leaves
      // no stale preview.
      this._data.ResultRasterStore = null;
      MapControl.DeleteRasterLayer(SHIFTED_LAYER_NAME);
      this.Update();
    }
  }
}
