using System;
using System.Windows;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using MapLib;
using System.ComponentModel;
using System.Collections.Generic;
using DotSpatial.Projections;
using SRTM;

namespace ControlGradeDesign {
    /// <summary>
    /// Reads an SRTM30 DEM in lon/lat and always reprojects it to UTM.
    /// </summary>
    public class Srtm30DemReader : ElevationsReader {
        private Rect _extent = Rect.Empty;

        public SrtmDemHeader Header { get; private set; }
        public Rect Extent {
            get {
                if (_extent.IsEmpty) {
                    // SRTM uses the upper left corner
                    _extent = new Rect(Header.ULXMAP - Header.XDIM/2, Header.ULYMAP - (Header.NROWS - 1) * Header.YDIM - Header.YDIM / 2, Header.XDIM * Header.NCOLS, Header.YDIM * Header.NROWS);
                }
                return _extent;
            }
        }

        private bool IsLonLat {
            get {
                var left = Extent.X;
                var bottom = Extent.Y;
                var right = left + Extent.Width;
                var top = bottom + Extent.Height;
                return (left >= -180 && left <= 180 && right >= -180 && right <= 180 &&
                        bottom >= -90 && bottom <= 90 && top >= -90 && top <= 90);
            }
        }

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            // The caller's pixelSize is always replaced with 512.
            pixelSize = 512; //default pixel size same as default unavco used for IdWaterShed

            // first verify this is the correct file type and try to recover gracefully
            SrtmHelpers.ValidateSrtm30DemFile(path);

            // load the SRTM30 file
            int[,] grid = null;
            grid = SrtmHelpers.LoadPointsAsLatLonGrid(path, out var header, progressCallback);
            var envelope = new Rect(header.ULXMAP - header.XDIM / 2, header.ULYMAP - (header.NROWS - 1) * header.YDIM - header.YDIM / 2, header.XDIM * header.NCOLS, header.YDIM * header.NROWS);

            // REPROJECT TO UTM
            // Convert to UTM
            double[,] utmGrid;
            Rect utmEnvelope;
            // The returned zone string is a zone number followed by a one-letter hemisphere, and
            // it is split into those two parts below.
            var zone = LlGrid2UtmGrid.ReprojectLlToUtm(GridHelpers.ConvertGridType<int, double>(grid), envelope, double.MaxValue, out utmGrid, out utmEnvelope, pixelSize, utmZone, utmNs, null); // double max so we reproject NaN (no data values)
            _utmZone = Convert.ToInt32(zone.Substring(0, zone.Length - 1));
            _utmZoneNs = zone.Substring(zone.Length - 1, 1);

            progressCallback?.Report(this, 90, "Building display layer...");
            // Create a drawing layer
            var rasterStore = new RasterStore(RasterDataTypes.Single, "SRTM30 UTM") {
                Envelope = utmEnvelope,
                UTMZone = _utmZone,
                UTMNS = _utmZoneNs,
                DataUnits = "METERS"//guaranteed by SRTM30 file format folder name
            };
            rasterStore.SetGrid(utmGrid);

            //resample to a reasonable native pixel size for our program (0.5 which is 1/55 the current size for some european countries or XX GB of memory 
            var resampledRasterStore = rasterStore;
            // This resample runs only for cells smaller than 0.5 in either direction.
            if (rasterStore.CellWidth < .5 || rasterStore.CellHeight < .5) {
                resampledRasterStore = RasterMorphs.ResampleRasterStore(rasterStore, .5); // this is no longer called because we only default to 512 (30.9m) pixel iD
            }
            var layerVariables = new ElevationLayerVariables(resampledRasterStore) {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };
            progressCallback?.Report(this, 100, "Import complete");
            return new List<LayerVariables> { layerVariables };
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            return null;
        }

        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null) {
            if (Header == null) Header = SrtmHelpers.GetSrtm30DemHeader(filename);
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected) return _utmZonesSpan;
            var center = new Point(Extent.X + Extent.Width/2, Extent.Y + Extent.Height/2);
            // The span count comes from the whole extent, while the stored zone and hemisphere
            // come from its centre point.
            _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
            _utmZone = CoordsConvert.GetUtmZone(center);
            _utmZoneNs = center.Y < 0 ? "S" : "N";
            _utmDetected = true;
            return _utmZonesSpan;
        }
    }
}
