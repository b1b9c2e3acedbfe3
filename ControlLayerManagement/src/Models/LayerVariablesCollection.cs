/*
 * Holds the observable list of layer models and works on the list as a whole. It offers bulk
 * changes to selection and activation that report whether anything changed, filtered lists and
 * index arrays by selected or active state, lookup by id, hit-testing of regions, and elevation
 * queries across active real surfaces. The collection registers itself with IdHandler when it is
 * built, and whenever its contents change it gives a new id to any layer whose id is duplicated or
 * unregistered. Changes to Id and Name are passed to IdHandler and announced through Notifier as
 * LayerListChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;
using ControlLayerManagement.HelperCode;
using CommonLib.HelperCode;
using MapLib;
using Messaging;
using ScriptableActions;

namespace ControlLayerManagement.Models
{
    [Serializable]
    [XmlRoot(ElementName = "Layers")]
    [DataContract(Name = "Layers")]
    public class LayerVariablesCollection : ObservableCollection<LayerVariables>, IIdHandler
    {
        private int _id;
        private string _name;

        public LayerVariablesCollection()
        {
            // IdHandler registers the collection and supplies the collection's own starting id.
            _id = IdHandler.AddObject(this);
            CollectionChanged += delegate
            {
                // Each change rescans the list in index order, so when two layers share an id the
                // lower-indexed one is handled first, and later entries are checked against the
                // ids already updated; each check counts over the whole list.
                for (var i = 0; i < Count; i++)
                {
                    if (this.Where(l => l.Id == this[i].Id).Count() > 1 || !this[i].IdExists())
                        this[i].updateNewIdWithoutUpdateObject();
                }
            };
        }

        [XmlElement(ElementName = "Id")]
        [DataMember(Order = 1, Name = "Id")]
        public int Id
        {
            get => _id;
            set
            {
                // Assigning the current id does nothing; otherwise IdHandler is given the old id
                // before the field changes, so the registration can move from the old id to the
                // new one.
                if (_id != value)
                {
                    IdHandler.UpdateObject(this, _id, value);
                    _id = value;
                    Notifier.System(MessageSubtype.LayerListChanged, this);
                }
            }
        }

        [XmlElement(ElementName = "Name")]
        [DataMember(Order = 2, Name = "Name")]
        public string Name
        {
            get => _name;
            set
            {
                // Unlike Id, this runs on every assignment, even with an unchanged value, so each
                // set updates IdHandler and sends a notification.
                IdHandler.UpdateObject(this, _name, value);
                _name = value;
                Notifier.System(MessageSubtype.LayerListChanged, this);
            }
        }

        /// <summary>
        /// Falls back to the numeric id when the name is null or empty; for example, id 7 with no
        /// name gives "7".
        /// </summary>
        [XmlIgnore] public string NameOrId => string.IsNullOrEmpty(_name) ? _id.ToString() : _name;

        /// <summary>
        /// Like the other bulk methods below, this returns true only if at least one layer's flag
        /// actually changed, so false means every layer was left as it was.
        /// </summary>
        public bool ClearSelection()
        {
            var changed = false;
            foreach (var layer in this)
                if (layer.IsSelected)
                {
                    layer.IsSelected = false;
                    changed = true;
                }

            return changed;
        }

        /// <summary>
        /// The given layer keeps whatever selection it had; passing null clears every non-null
        /// layer.
        /// </summary>
        public bool ClearSelectionExcept(LayerVariables skipLayer)
        {
            var changed = false;
            foreach (var layer in this)
                if (layer != skipLayer && layer.IsSelected)
                {
                    layer.IsSelected = false;
                    changed = true;
                }

            return changed;
        }

        public bool SelectAll()
        {
            var changed = false;
            foreach (var layer in this)
                if (!layer.IsSelected)
                {
                    layer.IsSelected = true;
                    changed = true;
                }

            return changed;
        }

        /// <summary>
        /// Every flag flips, so this returns true for any non-empty collection and false only when
        /// the collection is empty.
        /// </summary>
        public bool InvertSelection()
        {
            if (Count == 0) return false;
            foreach (var layer in this)
                layer.IsSelected = !layer.IsSelected;
            return true;
        }

        public bool ActivateAll()
        {
            var changed = false;
            foreach (var layer in this)
                if (!layer.IsActive)
                {
                    layer.IsActive = true;
                    changed = true;
                }

            return changed;
        }

        public bool DeactivateAll()
        {
            var changed = false;
            foreach (var layer in this)
                if (layer.IsActive)
                {
                    layer.IsActive = false;
                    changed = true;
                }

            return changed;
        }

        /// <summary>
        /// The skipped layer keeps its current state and is not activated if it was inactive.
        /// </summary>
        public bool DeactivateAllExcept(LayerVariables skipLayer)
        {
            var changed = false;
            foreach (var layer in this)
                if (layer != skipLayer && layer.IsActive)
                {
                    layer.IsActive = false;
                    changed = true;
                }

            return changed;
        }

        /// <summary>
        /// Filters by selection before OfType, so selected layers that are not of type T are
        /// dropped; list order is kept.
        /// </summary>
        public List<T> GetSelected<T>()
        {
            return this.Where(l => l.IsSelected).OfType<T>().ToList();
        }

        public List<LayerVariables> GetSelected()
        {
            return this.Where(l => l.IsSelected).ToList();
        }

        public List<LayerVariables> GetUnselected()
        {
            return this.Where(l => !l.IsSelected).ToList();
        }

        /// <summary>
        /// The indices are positions at the time of the call and no longer match once layers are
        /// inserted, removed or moved.
        /// </summary>
        public int[] GetSelectedIndices()
        {
            var vals = new List<int>();
            for (var i = 0; i < Count; i++)
                if (this[i].IsSelected)
                    vals.Add(i);
            return vals.ToArray();
        }

        public int[] GetUnselectedIndices()
        {
            var vals = new List<int>();
            for (var i = 0; i < Count; i++)
                if (!this[i].IsSelected)
                    vals.Add(i);
            return vals.ToArray();
        }

        public List<LayerVariables> GetActive()
        {
            // A null entry counts as inactive and is left out rather than dereferenced.
            return this.Where(l => l?.IsActive ?? false).ToList();
        }

        public List<LayerVariables> GetInactive()
        {
            return this.Where(l => !l.IsActive).ToList();
        }

        public int[] GetActiveIndices()
        {
            var vals = new List<int>();
            for (var i = 0; i < Count; i++)
                if (this[i].IsActive)
                    vals.Add(i);
            return vals.ToArray();
        }

        public int[] GetInactiveIndices()
        {
            var vals = new List<int>();
            for (var i = 0; i < Count; i++)
                if (!this[i].IsActive)
                    vals.Add(i);
            return vals.ToArray();
        }

        /// <summary>
        /// Returns the first layer in list order with a matching id, or null when there is none.
        /// </summary>
        public LayerVariables FindById(int id)
        {
            foreach (var layer in this)
                if (layer.Id == id)
                    return layer;
            return null;
        }

        /// <summary>
        /// Region layers are tried in list order and inactive ones are skipped. The first polygon
        /// that contains the point's X and Y decides the result and is returned through part, so
        /// when regions overlap the earlier layer wins; with no hit, both the result and part are
        /// null.
        /// </summary>
        public RegionLayerVariables FindRegion(Point location, out RegionPolygon part)
        {
            part = null;
            foreach (var regionLayerVariables in this.OfType<RegionLayerVariables>())
            {
                if (!regionLayerVariables.IsActive)
                    continue;

                foreach (var region in regionLayerVariables.Polygons)
                    if (regionLayerVariables.IsPointInPolygon(location.X, location.Y, region))
                    {
                        part = region;
                        return regionLayerVariables;
                    }
            }

        return null;
        }

        /// <summary>
        /// When baseOnly is true, design surfaces are left out; when it is false, every active real
        /// surface is returned.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces(bool baseOnly)
        {
            var layers = new List<ElevationLayerVariables>();
            foreach (var l in this)
                if (l is ElevationLayerVariables el && el.IsActiveRealSurface && (!el.IsDesignSurface || !baseOnly))
                    layers.Add(el);

            return layers;
        }

        /// <summary>
        /// After the exclude layers are applied with RemoveAll, a single remaining surface is
        /// converted directly to a raster store, two or more are merged by CombineToRaster, and
        /// none gives null.
        /// </summary>
        public RasterStoreFast GetVisibleElevations(bool baseOnly, params ElevationLayerVariables[] exclude)
        {
            var surfaces = GetActiveRealSurfaces(baseOnly);
            surfaces.RemoveAll(exclude);
            if (surfaces.Count == 1)
                return surfaces.First().GridLayer.ToRasterStore("Serialized Grid");
            if (surfaces.Count > 1)
                return ElevationLayerVariables.CombineToRaster(surfaces);
            return null;
        }

        /// <summary>
        /// Surfaces are asked in list order, minus the excluded ones, and the first non-null
        /// elevation is returned. An earlier layer therefore shadows later ones where both cover
        /// the point, and the result is null when none do.
        /// </summary>
        public double? GetElevation(Point utmPoint, bool baseOnly = false, params ElevationLayerVariables[] exclude)
        {
            foreach(var sl in GetActiveRealSurfaces(baseOnly).Except(exclude))
            {
                var ele = sl.GetElevation(utmPoint, true);
                if (ele != null)
                    return ele;
            }

            return null;
        }
    }
}
