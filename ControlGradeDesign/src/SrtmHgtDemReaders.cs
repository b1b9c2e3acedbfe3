using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using MapLib;
using SRTM;

namespace ControlGradeDesign {
    /// <summary>
    /// Reads an SRTM .hgt tile (big-endian 16-bit samples, upper-left first) in lon/lat and
    /// reprojects it to UTM at the accepted cell size nearest the tile's own. The tile's place
    /// comes from its name (n45e007).
    /// </summary>
    public abstract class SrtmHgtDemReader : ElevationsReader {
        private Rect _extent = Rect.Empty;

        public SrtmDemHeader Header { get; private set; }

        protected abstract string Name { get; }

        /// <summary>Throws when the file is not a tile of this kind.</summary>
        protected abstract void Validate(string path);

        public Rect Extent {
            get {
                if (_extent.IsEmpty) {
                    // ULXMAP/ULYMAP are the centre of the upper-left sample
                    _extent = new Rect(Header.ULXMAP - Header.XDIM / 2, Header.ULYMAP - (Header.NROWS - 1) * Header.YDIM - Header.YDIM / 2, Header.XDIM * Header.NCOLS, Header.YDIM * Header.NROWS);
                }
                return _extent;
            }
        }

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            var rasterStore = Read(path, utmZone, utmNs, progressCallback);
            var layerVariables = new ElevationLayerVariables(rasterStore) {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };
            progressCallback?.Report(this, 100, "Import complete");
            return new List<LayerVariables> { layerVariables };
        }

        /// <summary>
        /// Loads the tile and returns it in UTM; no-data samples stay null. A zone of -1 takes the
        /// zone of the tile's centre.
        /// </summary>
        public RasterStore Read(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null) {
            Validate(path);
            var grid = SrtmHelpers.LoadPointsAsLatLonGrid(path, out var header, progressCallback);
            Header = header;
            _extent = Rect.Empty;
            var llGrid = GridHelpers.ConvertGridType<int, double>(grid);

            progressCallback?.Report(this, 90, "Reprojecting " + Path.GetFileName(path));
            var cellSize = GridHelpers.GetNearestAcceptableGridCellSize(ImportUtility.GetAverageLonLatGridCellSizeinMeters(llGrid, Extent, utmZone, utmNs), true);
            var zone = LlGrid2UtmGrid.ReprojectLlToUtm(llGrid, Extent, int.MaxValue, out var utmGrid, out var utmEnvelope, cellSize, utmZone, utmNs, null);
            _utmZone = Convert.ToInt32(zone.Substring(0, zone.Length - 1));
            _utmZoneNs = zone.Substring(zone.Length - 1, 1);

            var rasterStore = new RasterStore(RasterDataTypes.Single, Name + " UTM") {
                Envelope = utmEnvelope,
                UTMZone = _utmZone,
                UTMNS = _utmZoneNs,
                DataUnits = "METERS"
            };
            // cells no sample reached carry the load's no-data mark
            for (int i = 0; i < utmGrid.GetLength(0); i++)
                for (int j = 0; j < utmGrid.GetLength(1); j++)
                    if (utmGrid[i, j] == int.MaxValue) utmGrid[i, j] = rasterStore.NullValue;
            rasterStore.SetGrid(utmGrid);
            return rasterStore;
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2) {
            return null;
        }

        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null) {
            if (Header == null) Header = SrtmHelpers.GetSrtmDemHeader(filename);
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected) return _utmZonesSpan;
            _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
            _utmZone = utmZone;
            _utmZoneNs = utmNs;
            _utmDetected = true;
            return _utmZonesSpan;
        }
    }

    /// <summary>SRTM1: 3601 x 3601 samples, one arc-second apart.</summary>
    public class Srtm1DemReader : SrtmHgtDemReader {
        protected override string Name => "SRTM1";

        protected override void Validate(string path) {
            SrtmHelpers.ValidateSrtm1DemFile(path);
        }
    }

    /// <summary>SRTM3: 1201 x 1201 samples, three arc-seconds apart.</summary>
    public class Srtm3DemReader : SrtmHgtDemReader {
        protected override string Name => "SRTM3";

        protected override void Validate(string path) {
            SrtmHelpers.ValidateSrtm3DemFile(path);
        }
    }
}
