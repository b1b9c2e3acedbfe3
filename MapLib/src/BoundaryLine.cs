/*
 * Holds a named, selectable boundary polyline of XYZPoint vertices and reports property changes
 * through the NotifyPropertyChanged base. Points creates its collection on first read and keeps a
 * collection-changed handler attached to whichever collection is current. The copy constructor,
 * CloneList and ReversePoints all build new collections and assign them through that same setter.
 */
using CommonLib.HelperCode;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using static CommonLib.HelperCode.IEnumerableExtensions;

namespace MapLib
{
    /// <summary>
    /// Gets a polyline used to define a set boundary.
    /// </summary>
    [Serializable()]
    public class BoundaryLine : NotifyPropertyChanged
    {
        bool _isSelected;
        ObservableCollection<XYZPoint> _points;
        string _name;

        public BoundaryLine() { }

        /// <summary>
        /// Copies only Name and the points, so IsSelected keeps its default of false. Each point is
        /// rebuilt from its 3D value with the same Tag, which gives the copy its own point objects.
        /// </summary>
        public BoundaryLine(BoundaryLine copyFrom):this()
        {
            if (copyFrom != null)
            {
                Name = copyFrom.Name;
                if (copyFrom.Points != null)
                {
                    Points = copyFrom.Points.Select(p =>
                    {
                        return new XYZPoint(p.ToPoint3D())
                        {
                            Tag = p.Tag,
                        };
                    }).ToObservable();
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { setValue(ref _isSelected, value); }
        }

        [JsonIgnore]
        public ObservableCollection<XYZPoint> Points
        {
            // Assigning through the setter on first read makes sure the handler is attached to the
            // new empty collection as well.
            get { return _points ?? (Points = new ObservableCollection<XYZPoint>()); }
            set
            {
                if (_points != null)
                {
                    // Detaching from the outgoing collection means a replaced collection no longer
                    // calls into this object.
                    _points.CollectionChanged -= pointsCollectionChanged;
                }

                setValue(ref _points, value);

                _points.CollectionChanged += pointsCollectionChanged;
            }
        }

        // Gets or sets the name of the boundary.
        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }

        private void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Trap it as it is implemented in the main project BoundaryViewmodel
        }

        public void ReversePoints()
        {
            if (Points == null)
            {
                return;
            }

            // Replaces the collection instead of reordering it in place, so the handler moves to
            // the new collection.
            Points = Points.Reverse().ToObservable();
        }

        public override string ToString() => Name;

        public static ObservableCollection<BoundaryLine> CloneList(IEnumerable<BoundaryLine> source)
        {
            // A null source yields null, not an empty collection.
            return source?.Select(sourceBoundaryLine => new BoundaryLine(sourceBoundaryLine))
                .ToObservable();
        }

        public void TriggerPropertyChanged(string propertyName)
        {
            onPropertyChanged(propertyName);
        }
    }
}
