/*
 * PointDetail is a change-notifying record of one point: an id, a name, a WPF Point location, a
 * selection flag and a list of name/value string pairs used as attributes. PointDetailHelpers
 * works on lists of these. It collects attribute names, counts non-empty values, looks up a value,
 * removes attributes by name or by empty value, and adds a new attribute from XYZPoint values
 * matched by exact X and Y. The modifying helpers change the lists inside the passed PointDetail
 * objects in place and return the same list object they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    public class PointDetail : NotifyPropertyChanged
    {
        public int Id
        {
            get { return _id; }
            set { setValue(ref _id, value); }
        }
        private int _id = -1;
        public string Name
        {
            get { return _name; }
            set { setValue( ref _name, value); }
        }
        private string _name = String.Empty;

        public Point Location
        {
            get { return _location; }
            set { setValue(ref _location, value); }
        }
        private Point _location;

        /// <summary>
        /// Duplicate names are not prevented here. The helpers keep list order, and
        /// GetAttributeValue returns the first pair with a matching name.
        /// </summary>
        public List<Tuple<string,string>> Attributes
        {
            get { return _attributes; }
            set { setValue(ref _attributes, value); }
        }
        private List<Tuple<string,string>> _attributes = new List<Tuple<string, string>>();

        public bool IsSelected
        {
            get { return _isSelected; }
            set { setValue(ref _isSelected, value); }
        }
        private bool _isSelected = false;
    }

    public class PointDetailHelpers
    {
        /// <summary>
        /// get the unique attribute names on a list of PointDetail objects
        /// </summary>
        /// <param name="pointDetailList"></param>
        /// <returns>List<string></returns>
        public static List<string> GetAttributeNamesFromPointDetailList(List<PointDetail> pointDetailList)
        {
            List<string> attributeNames = new List<string>();
            foreach (PointDetail pd in pointDetailList)
            {
                foreach (Tuple<string,string> vals in pd.Attributes)
                {
                    // List.Contains keeps names unique in order of first appearance, at the cost
                    // of a linear search for each attribute.
                    if (!attributeNames.Contains(vals.Item1))
                    {
                        attributeNames.Add(vals.Item1);
                    }
                }
            }

            return attributeNames;
        }

        public static List<PointDetail> RemoveAttributeFromPointCollection(List<PointDetail> collection, string attributeName)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // ToList takes a snapshot of the matches first, because removing from Attributes
                // while still enumerating the Where query would throw an
                // InvalidOperationException. The snapshot is never null, so only its count
                // matters.
                var toRemove = collection[i].Attributes.Where(x=>x.Item1 ==  attributeName).ToList();
                if (toRemove != null && toRemove.Count > 0)
                {
                    foreach(var attrib in toRemove)
                    {
                        collection[i].Attributes.Remove(attrib);
                    }
                }
            }

            return collection;
        }

        public static List<PointDetail> RemoveIndividualEmptyAttributesFromPointCollection(List<PointDetail> collection)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // Pairs whose value is null or empty are removed; values made only of whitespace
                // are kept.
                var toRemove = collection[i].Attributes.Where(x => string.IsNullOrEmpty(x.Item2)).ToList();
                if (toRemove != null && toRemove.Count > 0)
                {
                    foreach (var attrib in toRemove)
                    {
                        collection[i].Attributes.Remove(attrib);
                    }
                }
            }

            return collection;
        }

        public static List<PointDetail> AddAttributeToPointDetailsCollectionWithNameCheck(List<PointDetail> pointDetails, string attributeName, List<XYZPoint> listOfPointValues)
        {
            // With no values to add, the list is returned untouched and no name is generated.
            if (listOfPointValues.Count > 0)
            {
                // If the attribute name isn't unique, we add an incremented interger to the end of the original name
                var origNames = PointDetailHelpers.GetAttributeNamesFromPointDetailList(pointDetails);
                string baseName = attributeName;
                string newAttributeName = baseName;

                if (origNames.Count > 0)
                {
                    int count = 1;
                    // A numeric suffix is appended until the name is free. With Elev and Elev1
                    // already present, Elev becomes Elev1, then Elev2, which is used.
                    while (origNames.Contains(newAttributeName))
                    {
                        newAttributeName = baseName + count;
                        count++;
                    }
                }

                pointDetails = PointDetailHelpers.AddAttributeToPointDetailsCollectionWithoutNameCheck(pointDetails, newAttributeName, listOfPointValues);
            }
            return pointDetails;
        }

        public static List<PointDetail> AddAttributeToPointDetailsCollectionWithoutNameCheck(List<PointDetail> collection, string attributeName, List<XYZPoint> listOfPointValues)
        {
            foreach (XYZPoint pt in listOfPointValues)
            {
                for (int i = 0; i < collection.Count; i++)
                {
                    // Locations must match X and Y exactly as doubles. Because of the break, only
                    // the first matching PointDetail gets the value, and an XYZPoint with no match
                    // adds nothing. Z is stored as text via ToString, which formats with the
                    // current culture.
                    if (collection[i].Location.X == pt.X && collection[i].Location.Y == pt.Y)
                    {
                        collection[i].Attributes.Add(Tuple.Create(attributeName, pt.Z.ToString()));
                        break;
                    }
                }
            }
            return collection;
        }


        public static List<string> GetAttributeNamesFromPointDetailListWhereAtLeastOneValueIsNumeric(List<PointDetail> pointDetailList)
        {
            List<string> attributeNames = new List<string>();
            foreach (PointDetail pd in pointDetailList)
            {
                foreach (Tuple<string, string> vals in pd.Attributes)
                {
                    double val;
                    // A name is added as soon as any one of its values parses with double.TryParse
                    // in the current culture, so earlier non-numeric values for that name do not
                    // exclude it.
                    if (!attributeNames.Contains(vals.Item1) && double.TryParse(vals.Item2, out val))
                    {
                        attributeNames.Add(vals.Item1);
                    }
                }
            }

            return attributeNames;
        }

        /// <summary>
        /// will return a count of all the attributes put on each point
        /// This will count null values gracefully
        /// </summary>
        /// <param name="listOfPoints"></param>
        /// <returns></returns>
        public static Dictionary<string, int> GetAttributeCount(List<PointDetail> listOfPoints)
        {
            Dictionary<string, int> ret = new Dictionary<string, int>();
            foreach(PointDetail pd in  listOfPoints)
            {
                foreach (var att in pd.Attributes)
                {
                    // Each name gets an entry the first time it is seen, even if that value is
                    // empty. A name found on three points with one empty value therefore counts 2.
                    if (!ret.ContainsKey(att.Item1))
                    {
                        ret.Add(att.Item1, 0);
                    }
                    if (!string.IsNullOrEmpty(att.Item2))
                    {
                        ret[att.Item1]++;
                    }
                }
            }
            return ret;
        }

        public static string GetAttributeValue(PointDetail pointDetail, string attributeName)
        {
            foreach (var att in pointDetail.Attributes)
            {
                if (att.Item1 == attributeName)
                {
                    return att.Item2;
                }
            }

            // A missing name and an empty stored value both come back as an empty string.
            return string.Empty;
        }

    }
}
