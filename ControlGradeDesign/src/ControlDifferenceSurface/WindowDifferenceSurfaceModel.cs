/*
 * Holds the state behind a difference-surface window: two observable lists of elevation layers,
 * the surface-type filters used when adding to them, a difference range, a compaction ratio,
 * statistics text and a busy indicator. Layers enter only through AddToList1 and AddToList2, which
 * refuse duplicates and, while the matching restriction flag is set, layers of the wrong surface
 * type. The remove and clear methods edit the collections in place and then raise a property
 * notice. The outer bounds DiffMinimum and DiffMaximum pull DiffLowerValue and DiffHigherValue
 * inward when a new bound would leave them outside it.
 */
using ControlLayerManagement.Models;
using System.Collections.Generic;
using CommonLib.HelperCode;
using System.Collections.ObjectModel;
using System.Linq;

namespace ControlDifferenceSurface
{
    public class WindowDifferenceSurfaceModel : NotifyPropertyChanged
    {
        Mapper.MapControl _mapControl;
        LayerVariablesCollection _elevationLayers;
        string _statistics;
        BusyStatus _busyStatus;
        /// <summary>
        /// Both lists start empty rather than null, so the add, remove and clear methods can be
        /// called before any list is assigned.
        /// </summary>
        ObservableCollection<ElevationLayerVariables> _list1 = new ObservableCollection<ElevationLayerVariables>();
        ObservableCollection<ElevationLayerVariables> _list2 = new ObservableCollection<ElevationLayerVariables>();
        /// <summary>
        /// The restriction flags are checked only when a layer is added; turning one on leaves
        /// layers already in the list untouched.
        /// </summary>
        bool _restrictList1ToDesignSurfaces = true;
        bool _restrictList2ToOriginalSurfaces = true;
        /// <summary>
        /// The four range fields start at the extremes of double, so the range is open until bounds
        /// are set; only the bound setters keep lower at or above minimum and higher at or below
        /// maximum.
        /// </summary>
        double _diffMinimum = double.MinValue;
        double _diffLowerValue = double.MinValue;
        double _diffHigherValue = double.MaxValue;
        double _diffMaximum = double.MaxValue;
        double _compactionRatio = 1.0;

        public WindowDifferenceSurfaceModel()
        {
        }

        public ObservableCollection<ElevationLayerVariables> List1
        {
            get { return this._list1; }
            set
            {
                this._list1 = value;
                this.onPropertyChanged("List1");
            }
        }

        public ObservableCollection<ElevationLayerVariables> List2
        {
            get { return this._list2; }
            set
            {
                this._list2 = value;
                this.onPropertyChanged("List2");
            }
        }

        public bool RestrictList1ToDesignSurfaces 
        { 
            get { return this._restrictList1ToDesignSurfaces; }
            set { this.setValue(ref this._restrictList1ToDesignSurfaces, value); }
        }

        public bool RestrictList2ToOriginalSurfaces
        {
            get { return this._restrictList2ToOriginalSurfaces; }
            set { this.setValue(ref this._restrictList2ToOriginalSurfaces, value); }
        }

        public Mapper.MapControl MapControl
        {
            get { return this._mapControl; }

            set
            {
                this._mapControl = value;
                this.onPropertyChanged("MapControl");
            }
        }

        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set
            {
                setValue(ref _elevationLayers, value);
            }
        }

        public string Statistics
        {
            get { return this._statistics; }
            set
            {
                this._statistics = value;
                this.onPropertyChanged("Statistics");
                // HaveStatistics is computed from _statistics, so it is announced here alongside
                // Statistics; null, empty or whitespace-only text makes it false.
                this.onPropertyChanged("HaveStatistics");
            }
        }

        public bool HaveStatistics
        {
            get { return !string.IsNullOrWhiteSpace(this._statistics); }
        }

        public double DiffMinimum
        {
            get { return this._diffMinimum; }
            set
            {
                if (this._diffMinimum != value)
                {
                    // The field is updated before the comparison so the clamp uses the new bound;
                    // e.g. setting DiffMinimum to -2.0 while DiffLowerValue is double.MinValue
                    // raises DiffLowerValue to -2.0, whereas a lower value of -1.0 is left as it
                    // is.
                    this._diffMinimum = value;

                    if (this.DiffLowerValue < this._diffMinimum)
                    {
                        this.DiffLowerValue = this._diffMinimum;
                    }

                    this.onPropertyChanged("DiffMinimum");
                }
            }
        }

        public double DiffLowerValue
        {
            get { return this._diffLowerValue; }
            set
            {
                this.setValue(ref this._diffLowerValue, value, "DiffLowerValue");
            }
        }

        public double DiffHigherValue
        {
            get { return this._diffHigherValue; }
            set
            {
                this.setValue(ref this._diffHigherValue, value, "DiffHigherValue");
            }
        }

        public double DiffMaximum
        {
            get { return this._diffMaximum; }
            set
            {
                if (this._diffMaximum != value)
                {
                    this._diffMaximum = value;
                    // Mirror of DiffMinimum: e.g. a new maximum of 3.0 pulls a higher value of 5.0
                    // down to 3.0, and going through the DiffHigherValue property raises its own
                    // change notice too.
                    if (this.DiffHigherValue > this._diffMaximum)
                    {
                        this.DiffHigherValue = this._diffMaximum;
                    }
                    this.onPropertyChanged("DiffMaximum");
                }
            }
        }

        public double CompactionRatio
        {
            get { return this._compactionRatio; }
            set 
            { 
                setValue(ref this._compactionRatio, value); 
            }
        }

        public BusyStatus BusyStatus
        {
            // Created on first read, so the getter never returns null, even after null has been
            // assigned.
            get { return this._busyStatus ?? (this._busyStatus = new BusyStatus()); }
            set
            {
                this._busyStatus = value;
                this.onPropertyChanged("BusyStatus");
            }
        }

        /// <summary>
        /// Returns true only when the layer was added; false means it was already present as judged
        /// by Contains, or was rejected by the design-surface restriction.
        /// </summary>
        public bool AddToList1(ElevationLayerVariables layer)
        {
            // See if the layer already exists in the list, if so abandone
            if (this.List1.Contains(layer)) { return false;}

            // If list1 is restricted to design surfaces and the layer isn't one, abandon
            if (this._restrictList1ToDesignSurfaces && layer.SurfaceType != SurfaceType.DesignSurface)
                { return false; }

            // Add it to the list
            this.List1.Add(layer);
            // The collection raises its own change events on Add; this extra notice covers
            // bindings that watch the List1 property itself.
            this.onPropertyChanged("List1");

            // All done
            return true;
        }

        public bool AddToList2(ElevationLayerVariables layer)
        {
            // See if the layer already exists in the list, if so abandone
            if (this._list2.Contains(layer)) { return false; }

            // If list2 is restricted to original surfaces and the layer isn't one, abandon
            if (this._restrictList2ToOriginalSurfaces && layer.SurfaceType != SurfaceType.OriginalSurface)
            { return false; }

            // Add it to the list
            this._list2.Add(layer);
            this.onPropertyChanged("List2");

            // All done
            return true;
        }

        /// <summary>
        /// Layers not in List1 are skipped, as Remove just returns false for them; the argument
        /// must not be null or the loop throws.
        /// </summary>
        public void RemoveFromList1(List<ElevationLayerVariables> list)
        {
            foreach (ElevationLayerVariables layer in list)
            {
                this.List1.Remove(layer);
            }

            // Notify dependent properties
            this.onPropertyChanged("List1");

            return;
        }

        /// <summary>
        /// The List1 notice is raised even when the list was already empty.
        /// </summary>
        public void ClearList1()
        {
            // Just clear it
            if (this.List1.Count > 0)
            {
                this.List1.Clear();
            }

            // Notify dependent properties
            this.onPropertyChanged("List1");

            return;
        }

        public void RemoveFromList2(List<ElevationLayerVariables> list)
        {
            foreach (ElevationLayerVariables layer in list)
            {
                this.List2.Remove(layer);
            }

            // Notify dependent properties
            this.onPropertyChanged("List2");

            return;
        }

        public void ClearList2()
        {
            // Just clear it
            if (this._list2.Count > 0)
            {
                this._list2.Clear();
            }

            // Notify dependent properties
            this.onPropertyChanged("List2");

            return;
        }
    }
}
