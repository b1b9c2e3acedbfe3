/*
 * Holds a named, numbered guideline polyline of XYZPoint vertices with a News text and a selection
 * flag, and reports property changes through the NotifyPropertyChanged base. Points creates its
 * collection on first read and keeps a collection-changed handler attached to whichever collection
 * is current. The copy constructor, CloneList and ReversePoints all build new collections and
 * assign them through that same setter.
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
    /// Gets a polyline used to define a guideline.
    /// </summary>
    [Serializable()]
    public class GuideLine : NotifyPropertyChanged
    {
        string _name;
        string _news;
        int _no;
        bool _isSelected;
        ObservableCollection<XYZPoint> _points;

        public GuideLine() { }

        /// <summary>
        /// Copies only Name and the points, so News, No and IsSelected keep their defaults. Each
        /// point is rebuilt from its 3D value with the same Tag, which gives the copy its own point
        /// objects.
        /// </summary>
        public GuideLine(GuideLine copyFrom):this()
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

        // Gets or sets the name of the guideline.
        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }

        public string News
        {
            get { return _news; }
            set { setValue(ref _news, value); }
        }

        public int No
        {
            get { return _no; }
            set { setValue(ref _no, value); }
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

                // Raises a Points change directly after the handler is moved, in addition to
                // whatever setValue raises.
                onPropertyChanged(nameof(Points));
            }
        }

        private void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Trap it as it is implemented in the main project BoundaryViewmodel
        }

        public static ObservableCollection<GuideLine> CloneList(IEnumerable<GuideLine> source)
        {
            // A null source yields null, not an empty collection. Each guideline is copied with
            // the copy constructor, so News and No are not carried over.
            return source?.Select(sourceGuideLine => new GuideLine(sourceGuideLine))
                .ToObservable();
        }

        /// <summary>
        /// Reverses the points.  Can be used for changing the direction along the line.
        /// </summary>
        public void ReversePoints()
        {
            if (Points == null)
            {
                return;
            }

            // Replaces the collection instead of reordering it in place, so the handler moves to
            // the new one and Points reports a change.
            Points = Points.Reverse().ToObservable();
        }

        public override string ToString() => Name;

        public void TriggerPropertyChanged(string propertyName)
        {
            onPropertyChanged(propertyName);
        }
    }
}
