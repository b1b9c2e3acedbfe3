using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace CommonLib.HelperCode
{
    public static class IEnumerableExtensions
    {
        [ThreadStatic]
        private static Random _random;

        /// <summary>
        /// The items from index start up to, not including, index end (or to the end of the list).
        /// </summary>
        public static IEnumerable<T> Slice<T>(this IList<T> source, int start, int end = int.MaxValue)
        {
            for (int i = start; i < Math.Min(end, source.Count); i++)
                yield return source[i];
        }

        public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }

        /// <summary>
        /// A null sequence is read as empty.
        /// </summary>
        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// True when the sequence has exactly count items; stops reading after count + 1.
        /// </summary>
        public static bool CountIs<T>(this IEnumerable<T> source, int count)
        {
            return count >= 0 && source.Take(count + 1).Count() == count;
        }

        /// <summary>
        /// True when the sequence has at least count items; stops reading after count.
        /// </summary>
        public static bool CountIsGreaterOrEqualTo<T>(this IEnumerable<T> source, int count)
        {
            return source.Take(count).Count() == count || count <= 0;
        }

        /// <summary>
        /// True when the sequence has fewer than count items; stops reading after count.
        /// </summary>
        public static bool CountIsLesserThan<T>(this IEnumerable<T> source, int count)
        {
            return !source.CountIsGreaterOrEqualTo(count);
        }

        /// <summary>
        /// Puts the items in random order, in place (Fisher-Yates).
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            var random = _random ?? (_random = new Random(Guid.NewGuid().GetHashCode()));
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T item = list[i];
                list[i] = list[j];
                list[j] = item;
            }
        }

        /// <summary>
        /// Writes the points as "x,y,z" triples separated by ';', in the invariant culture. The
        /// inverse is StringToXYZPoints.
        /// </summary>
        public static string XYZPointsToString(this IEnumerable<XYZPoint> points)
        {
            if (points == null)
            {
                return string.Empty;
            }
            return string.Join(";", points.Select(p => string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", p.X, p.Y, p.Z)));
        }

        public static IEnumerable<XYZPoint> StringToXYZPoints(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }
            foreach (var triple in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var values = triple.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                yield return values.Length >= 3 ? new XYZPoint(values[0], values[1], values[2]) : new XYZPoint(values[0], values[1]);
            }
        }

        /// <summary>
        /// Sets Tag on every point of newPoints that is not one of the original point objects.
        /// </summary>
        public static void MarkAllNewPointsWithBooleanTag(this IEnumerable<XYZPoint> originalPoints, IEnumerable<XYZPoint> newPoints, bool tag)
        {
            var originals = new HashSet<XYZPoint>(originalPoints ?? Enumerable.Empty<XYZPoint>(), ReferenceEqualityComparer.Instance);
            foreach (var point in newPoints)
            {
                if (!originals.Contains(point))
                {
                    point.Tag = tag;
                }
            }
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<XYZPoint>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(XYZPoint x, XYZPoint y) => ReferenceEquals(x, y);

            public int GetHashCode(XYZPoint obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
