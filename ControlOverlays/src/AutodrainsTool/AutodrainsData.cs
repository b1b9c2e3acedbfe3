/*
 * Holds the state of the automatic drain tool: the elevation layers it reads, the AutoDrains
 * calculator and its settings, the computed drain paths and the layer built from them. It listens
 * to the elevation collection, to each elevation layer's IsActiveRealSurface and to the
 * calculator's parameters. Any of these changes sets IsDirty, and surface changes also set
 * SourceSurfaceDirty so the editor smooths the surface again. _subscribedSurfaces records every
 * layer it has hooked, so a collection Reset or Dispose can detach handlers from layers the
 * collection no longer holds.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using CommonLib.HelperCode;
using SurfaceLib.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlOverlays.AutodrainsTool
{
    public class AutodrainsData : LayerVariables, IDisposable
    {
        /// <summary>
        /// Joined with Id to build the default MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "AutodrainsData";

        private LayerVariables _resultLayer;
        private LayerVariablesCollection _elevationLayers;
        private LayerVariablesCollection _overlayLayers;
        private bool _isDirty;
        private bool _sourceSurfaceDirty;
        private List<List<Point>> _paths;
        private string _mapperId;
        private bool _disposed;
        /// <summary>
        /// Needed because a Reset notification carries no OldItems, so the hooked layers cannot be
        /// read from the event.
        /// </summary>
        private readonly List<LayerVariables> _subscribedSurfaces = new List<LayerVariables>();

        public AutodrainsData(LayerVariablesCollection elevations, LayerVariablesCollection overlays, BusyStatus busyStatus)
        {
            ElevationLayers = elevations;
            OverlayLayers = overlays;
            BusyStatus = busyStatus;
            Core = new AutoDrains();
            Core.PropertyChanged += core_PropertyChanged;
            ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;

            // Only layers present now are hooked here; later additions are hooked by
            // elevationLayers_CollectionChanged.
            subscribeToSurfaceChanges(ElevationLayers);
        }

        /// <summary>
        /// A null list or items that are not LayerVariables are skipped; each detached layer is
        /// also dropped from _subscribedSurfaces.
        /// </summary>
        private void unsubscribeToSurfaceChanges(IList surfaces)
        {
            if (surfaces != null)
                foreach (var surface in surfaces)
                    if (surface is LayerVariables lv)
                    {
                        lv.PropertyChanged -= surface_PropertyChanged;
                        _subscribedSurfaces.Remove(lv);
                    }
        }

        private void subscribeToSurfaceChanges(IList surfaces)
        {
            if (surfaces != null)
                foreach (var surface in surfaces)
                    if (surface is LayerVariables lv)
                    {
                        lv.PropertyChanged += surface_PropertyChanged;
                        _subscribedSurfaces.Add(lv);
                    }
        }

        private void surface_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes on a layer leave both flags untouched.
            if (e.PropertyName == nameof(LayerVariables.IsActiveRealSurface))
            {
                SourceSurfaceDirty = true;
                IsDirty = true;
            }
        }

        private void elevationLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsDirty = true;
            SourceSurfaceDirty = true;

            // The recorded list is copied with ToList because unsubscribing removes entries from
            // it during the loop; every current layer is then hooked again.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                unsubscribeToSurfaceChanges(_subscribedSurfaces.ToList());
                subscribeToSurfaceChanges(ElevationLayers);
                return;
            }

            // For Add, Remove or Replace, OldItems or NewItems may be null, which the helpers'
            // null checks absorb.
            unsubscribeToSurfaceChanges(e.OldItems);
            subscribeToSurfaceChanges(e.NewItems);
        }

        private void core_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these five parameters mark the result stale; setting CellSize from the editor
            // does not.
            if (e.PropertyName == nameof(AutoDrains.SmoothStrength) ||
                e.PropertyName == nameof(AutoDrains.SurfaceSmoothStrength) ||
                e.PropertyName == nameof(AutoDrains.MinDrainDistance) ||
                e.PropertyName == nameof(AutoDrains.MinDrainArea) ||
                e.PropertyName == nameof(AutoDrains.MinDrainVolumeM3))
            {
                IsDirty = true;
            }
        }

        public AutoDrains Core { get; private set; }

        public LayerVariables ResultLayer
        {
            get => _resultLayer;
            set => setValue(ref _resultLayer, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers
        {
            get => _overlayLayers;
            set => setValue(ref _overlayLayers, value);
        }

        [XmlIgnore]
        public bool IsDirty { get => _isDirty; set => setValue(ref _isDirty, value); }

        public bool SourceSurfaceDirty { get => _sourceSurfaceDirty; set => setValue(ref _sourceSurfaceDirty, value); }

        public bool EditCreatedLayer { get => _editCreatedLayer; set => setValue(ref _editCreatedLayer, value); }

        private bool _editCreatedLayer = true;

        [XmlIgnore]
        public bool HasPaths => Paths?.Any() ?? false;

        [XmlIgnore]
        public List<List<Point>> Paths { get => _paths; set => setValue(ref _paths, value, nameof(Paths), nameof(HasPaths)); }

        [XmlIgnore]
        public override string MapperId
        {
            // Built once and cached, so with an Id of 7 it becomes "AutodrainsData7"; an assigned
            // value replaces it.
            get => _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + this.Id);
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height) => null;

        ~AutodrainsData()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here and does nothing.
            if (_disposed)
                return;

            if (this.ElevationLayers != null)
            {
                this.ElevationLayers.CollectionChanged -= elevationLayers_CollectionChanged;
                unsubscribeToSurfaceChanges(_subscribedSurfaces.ToList());
            }

            if (this.Core != null)
                this.Core.PropertyChanged -= core_PropertyChanged;

            // Cleared after unsubscribing, since the collection handler is detached through
            // this collection.
            ElevationLayers = null;
            Paths = null;
            Core = null;
            _disposed = true;
        }
    }
}
