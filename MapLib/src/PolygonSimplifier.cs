/*
 * Simplifies a set of polygons with holes while keeping every border shared by neighbouring rings
 * identical in each ring that uses it. EstablishTopology must run first: it keys each outer ring
 * and each hole, maps every vertex to the keys of all rings that contain it, and marks pin points
 * where that set of rings changes. SimplifyPolygons rebuilds working copies from the originals and
 * then removes colinear or Douglas–Peucker-redundant vertices. Each removed vertex is deleted from
 * every ring that shares it, and pinned vertices are skipped. RemakePolygons then reassembles the
 * working rings into polygons with holes.
 */
using Shapes2DHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
namespace MapLib
{
    public class PolygonSimplifier : CommonLib.HelperCode.NotifyPropertyChanged
    {
        public delegate void SimplificationUpdatedHandler(object sender, EventArgs e);
        public delegate void ProgressHandler(object sender, int progress);
        /// <summary>
        /// Raised at the end of each SimplifyPolygons run that is not skipped because of a zero
        /// Douglas–Peucker tolerance.
        /// </summary>
        public event SimplificationUpdatedHandler SimplificationUpdatedEvent;
        /// <summary>
        /// Reports whole-number percentages while findTopology builds the point topology, and only
        /// when the value has risen since the last report.
        /// </summary>
        public event ProgressHandler ProgressEvent;
        private int _originalNumberOfPoints = 0;
        private int _currentNumberOfPoints = 0;
        private CommonLib.HelperCode.SimplificationMethods _simplificationMethod = CommonLib.HelperCode.SimplificationMethods.None;
        private double _dpTolerance = 10;

        public PolygonSimplifier(List<Polygon> polygons, double dpTolerance = 10)
        {
            OriginalPolygons = polygons;
            // Assigns the field rather than DPTolerance, so the setter cannot start
            // SimplifyPolygons before EstablishTopology has built PointTopology and PinPoints.
            _dpTolerance = dpTolerance;
        }

        /// <summary>
        /// Keys outer ring i as "i" and its j-th hole as "i_j"; for example, the second hole of the
        /// first polygon is "0_1". SimplifyPolygons rebuilds the working components with the same
        /// scheme, so these keys also index PinPoints and both topology tables.
        /// </summary>
        public void EstablishTopology()
        {
            OriginalComponentPolygons = new Hashtable();
            for (int i = 0; i < OriginalPolygons.Count; i++)
            {
                OriginalComponentPolygons.Add(i.ToString(), OriginalPolygons[i]);
                for (int j = 0; j < OriginalPolygons[i].InnerRings.Count; j++)
                {
                    OriginalComponentPolygons.Add(i.ToString() + "_" + j.ToString(), OriginalPolygons[i].InnerRings[j]);
                }
            }
            // findPinPoints reads PointTopology for every vertex, so the topology has to be
            // complete before it runs.
            findTopology();
            findPinPoints();
        }

        public Hashtable OriginalComponentPolygons { get; set; }
        public Hashtable CurrentComponentPolygons { get; set; }
        /// <summary>
        /// Id of each outer polygon under its "i" key, set aside because RemakePolygons builds
        /// fresh Polygon objects that need it restored.
        /// </summary>
        public Hashtable CurrentComponentPolygonIds { get; set; }
        public Hashtable CurrentComponentPolygonValues { get; set; }
        /// <summary>
        /// Maps each component key to a List&lt;Point&gt; of that ring's pinned vertices, in ring
        /// order.
        /// </summary>
        public Hashtable PinPoints { get; set; }
        public List<Polygon> OriginalPolygons { get; set; }
        public List<Polygon> CurrentPolygons { get; set; }
        /// <summary>
        /// Maps each distinct vertex to the keys of all rings containing it; Point equality is
        /// exact, so a vertex counts as shared only when its coordinates match exactly.
        /// </summary>
        public Hashtable PointTopology { get; set; }
        /// <summary>
        /// Working copy of PointTopology whose key lists are duplicated, so removing points never
        /// alters the original table.
        /// </summary>
        public Hashtable CurrentPointTopology { get; set; }
        public int OriginalNumberOfPoints
        {
            get { return _originalNumberOfPoints; }
            set { setValue(ref _originalNumberOfPoints, value, nameof(OriginalNumberOfPoints)); }
        }

        public int CurrentNumberOfPoints
        {
            get { return _currentNumberOfPoints; }
            set
            {
                setValue(ref _currentNumberOfPoints, value, nameof(CurrentNumberOfPoints));
                // PercentPointReduction is derived from this count, so its change is announced
                // here as well.
                onPropertyChanged(nameof(PercentPointReduction));
            }
        }

        public int PercentPointReduction
        {
            // Integer arithmetic truncates; with 200 original and 150 current points this is 100 -
            // 15000 / 200 = 25. OriginalNumberOfPoints must be nonzero.
            get { return (100 - (100 * CurrentNumberOfPoints / OriginalNumberOfPoints)); }
        }

        public CommonLib.HelperCode.SimplificationMethods SimplificationMethod
        {
            get { return _simplificationMethod; }
            set
            {
                // Reruns the simplification only when setValue reports a changed value, so
                // assigning the current method again does nothing.
                if (setValue(ref _simplificationMethod, value, nameof(SimplificationMethod)))
                { SimplifyPolygons(); }
            }
        }

        public double DPTolerance
        {
            get { return _dpTolerance; }
            set
            {
                if (setValue(ref _dpTolerance, value, nameof(DPTolerance)))
                { SimplifyPolygons(); }
            }
        }

        /// <summary>
        /// Visits each component once and records the owners of every vertex not yet in
        /// PointTopology. The first ring to reach a shared vertex therefore records the owner list
        /// for all rings that contain it.
        /// </summary>
        private void findTopology()
        {
            PointTopology = new Hashtable();
            int numComponents = OriginalComponentPolygons.Count;
            int numCompleted = 0;
            int percentComplete = 0;
            int prevPercentComplete = 0;
            IDictionaryEnumerator comps = OriginalComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                Polygon poly = (Polygon)comps.Value;
                // Any ring containing a given vertex has a bounding box that contains it too, so
                // limiting the search to rings whose boxes intersect loses no owners. Boxes that
                // only touch give a zero-size rectangle, which is not Empty, so such neighbours
                // still count.
                List<Polygon> candidatePolygons = getPossiblyConnectedPolygons(poly);
                for (int i = 0; i < poly.PolyCoords.Count; i++)
                {
                    if (!PointTopology.ContainsKey(poly.PolyCoords[i]))
                    {
                        List<string> containedPolys = getListOfPolysContainingThisPoint(poly.PolyCoords[i], candidatePolygons);
                        // Candidates exclude this ring itself, so its own key is appended after
                        // the others.
                        containedPolys.Add((string)comps.Key);
                        PointTopology.Add(poly.PolyCoords[i], containedPolys);
                    }
                }
                numCompleted += 1;
                // With 3 components this reports 33, 66 and 100.
                percentComplete = Convert.ToInt32((100 * numCompleted / numComponents));
                if (percentComplete > prevPercentComplete && ProgressEvent != null)
                {
                    ProgressEvent(this, percentComplete);
                    prevPercentComplete = percentComplete;
                }
            }
        }

        /// <summary>
        /// Tests each candidate with List.Contains, so a candidate matches only if one of its
        /// vertices equals the point exactly.
        /// </summary>
        private List<string> getListOfPolysContainingThisPoint(Point point, List<Polygon> candidatePolys)
        {
            List<string> containedPolys = new List<string>();
            for (int i = 0; i < candidatePolys.Count; i++)
            {
                if (candidatePolys[i].PolyCoords.Contains(point))
                { containedPolys.Add(getKeyOfComponentPolygon(candidatePolys[i], OriginalComponentPolygons)); }
            }

            return containedPolys;
        }

        /// <summary>
        /// Matches by reference rather than by coordinates. Candidates are values taken from
        /// OriginalComponentPolygons, so a key is found for them.
        /// </summary>
        private string getKeyOfComponentPolygon(Polygon poly, Hashtable componentPolygons)
        {
            IDictionaryEnumerator dicEnum = componentPolygons.GetEnumerator();
            while (dicEnum.MoveNext())
            {
                if (ReferenceEquals((Polygon)dicEnum.Value, poly))
                { return dicEnum.Key.ToString(); }
            }
            return "something screwed up in GetKeyOfComponentPolygon()";
        }

        private List<Polygon> getPossiblyConnectedPolygons(Polygon poly)
        {
            // brute force: find which polygons overlap this one
            List<Polygon> candidatePolygons = new List<Polygon>();
            IDictionaryEnumerator comps = OriginalComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                Polygon compPolygon = (Polygon)comps.Value;
                if (!ReferenceEquals(compPolygon, poly))
                {
                    if (!System.Windows.Rect.Intersect(compPolygon.BoundingBox, poly.BoundingBox).IsEmpty)
                    { candidatePolygons.Add(compPolygon); }
                }
            }
            return candidatePolygons;
        }

        /// <summary>
        /// Walks each ring comparing each vertex's owner list with that of the vertex before it. A
        /// change marks where a shared border starts or ends. Pins go into one global set, so a pin
        /// found on one ring applies to every ring containing that vertex.
        /// </summary>
        private void findPinPoints()
        {
            HashSet<Point> pinPoints = new HashSet<Point>();
            PinPoints = new Hashtable();
            List<string> pointPolys;
            List<string> prevPointPolys;
            IDictionaryEnumerator comps = OriginalComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                Polygon poly = (Polygon)comps.Value;
                // Starting from the last vertex makes the comparison wrap around, so a change
                // between the last and the first vertex is also caught.
                prevPointPolys = (List<string>)PointTopology[poly.PolyCoords[poly.PolyCoords.Count - 1]];
                for (int j = 0; j < poly.PolyCoords.Count; j++)
                {
                    pointPolys = (List<string>)PointTopology[poly.PolyCoords[j]];
                    // Example: owners {A}, {A}, {A,B}, {A,B}, {A} pin vertex 2, where the sharing
                    // starts, and vertex 3, the last shared vertex.
                    if (!areSame(pointPolys, prevPointPolys))
                    {
                        // More owners than before: the shared run starts here, so this vertex is
                        // pinned.
                        if (pointPolys.Count > prevPointPolys.Count)
                        {
                            if (!pinPoints.Contains(poly.PolyCoords[j]))
                            { pinPoints.Add(poly.PolyCoords[j]); }
                        }
                        else if (pointPolys.Count < prevPointPolys.Count)
                        {
                            // Fewer owners: the shared run ended at the previous vertex, which
                            // wraps to the last vertex when j is 0.
                            if (j == 0)
                            {
                                if (!pinPoints.Contains(poly.PolyCoords[poly.PolyCoords.Count - 1]))
                                { pinPoints.Add(poly.PolyCoords[poly.PolyCoords.Count - 1]); }
                            }
                            else
                            {
                                if (!pinPoints.Contains(poly.PolyCoords[j - 1]))
                                { pinPoints.Add(poly.PolyCoords[j - 1]); }
                            }
                        }
                        else
                        {
                            // Same count but a different set, for example {A,B} to {A,C}: both
                            // vertices bound a border, so both are pinned.
                            if (!pinPoints.Contains(poly.PolyCoords[j]))
                            { pinPoints.Add(poly.PolyCoords[j]); }
                            if (j == 0)
                            {
                                if (!pinPoints.Contains(poly.PolyCoords[poly.PolyCoords.Count - 1]))
                                { pinPoints.Add(poly.PolyCoords[poly.PolyCoords.Count - 1]); }
                            }
                            else
                            {
                                if (!pinPoints.Contains(poly.PolyCoords[j - 1]))
                                { pinPoints.Add(poly.PolyCoords[j - 1]); }
                            }
                        }
                    }
                    prevPointPolys = pointPolys;
                }
            }
            // now need to populate pinpoints hashtable so each polygon has its pinpoints
            comps = OriginalComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                // Second pass: each ring gets every vertex that is in the global pin set. A shared
                // vertex therefore has the same pin status in every ring that holds it.
                List<Point> polyPinPoints = new List<Point>();
                Polygon poly = (Polygon)comps.Value;
                for (int j = 0; j < poly.PolyCoords.Count; j++)
                {
                    if (pinPoints.Contains(poly.PolyCoords[j]))
                    { polyPinPoints.Add(poly.PolyCoords[j]); }
                }
                PinPoints.Add((string)comps.Key, polyPinPoints);
            }
        }

        /// <summary>
        /// Treats the lists as sets: with equal counts, each element is checked for presence in the
        /// other list. ["0","1"] and ["1","0"] are the same.
        /// </summary>
        private bool areSame(List<string> List1, List<string> List2)
        {
            if (List1.Count != List2.Count)
            { return false; }
            else
            {
                for (int i = 0; i < List1.Count; i++)
                {
                    if (!(List2.Contains(List1[i]) & List1.Contains(List2[i])))
                    { return false; }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies a 1/4, 1/2, 1/4 weighted average of each vertex and its neighbours,
        /// smoothStrength times, leaving pinned vertices fixed. Each pass updates points in place,
        /// so a vertex averages with its already-smoothed predecessor.
        /// </summary>
        private void smoothRings(int smoothStrength = 5)
        {
            List<Point> pinPoints;
            Polygon poly;
            String componentName;
            IDictionaryEnumerator comps = CurrentComponentPolygons.GetEnumerator();
            Hashtable newCurrentPolygons = new Hashtable();
            while (comps.MoveNext())
            {
                poly = (Polygon)comps.Value;
                componentName = (string)comps.Key;
                pinPoints = (List<Point>)PinPoints[componentName];
                Point[] points = poly.PolyCoords.ToArray();
                for (int j = 0; j < smoothStrength; j++)
                {
                    for (int i = 1; i < points.Length - 1; i++) // Leave first and last points as they should always be the same
                    {
                        // Example: neighbours (0,0) and (4,0) around (2,4) give (0 + 1 + 1, 0 + 2
                        // + 0) = (2,2).
                        if (!pinPoints.Contains(points[i]))
                        { points[i] = new Point((points[i - 1].X * 0.25 + points[i].X * 0.5 + points[i + 1].X * 0.25), (points[i - 1].Y * 0.25 + points[i].Y * 0.5 + points[i + 1].Y * 0.25)); }
                    }
                }
                // now need to remove all the previous points in CurrentPointTopology and 
                // replace with the new ones
                for (int j = 0; j < poly.PolyCoords.Count; j++)
                {
                    // points stays index-aligned with PolyCoords, so each old vertex's owner list
                    // is moved to its smoothed replacement.
                    List<string> containedPolys = (List<string>)CurrentPointTopology[poly.PolyCoords[j]];
                    CurrentPointTopology.Remove(poly.PolyCoords[j]);
                    CurrentPointTopology.Add(points[j], containedPolys);
                }

                poly.PolyCoords = points.ToList<Point>();
                newCurrentPolygons.Add(componentName, poly);
            }
            CurrentComponentPolygons = newCurrentPolygons;
        }

        /// <summary>
        /// Asks LineSimplifier for colinear vertices in each working ring and removes the unpinned
        /// ones from every ring that shares them. Because pin status is consistent across rings,
        /// shared borders stay identical.
        /// </summary>
        private void removeXYColinearPoints()
        {
            List<Point> pinPoints;
            Polygon poly;
            String componentName;
            List<Point> colinearPoints;
            IDictionaryEnumerator comps = CurrentComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                poly = (Polygon)comps.Value;
                componentName = (string)comps.Key;
                pinPoints = (List<Point>)PinPoints[componentName];
                colinearPoints = Shapes2DHelper.LineSimplifier.FindXYColinearPointsInRing(poly.PolyCoords);
                for (int i = 0; i < colinearPoints.Count; i++)
                {
                    if (!pinPoints.Contains(colinearPoints[i]))
                    {
                        removePointFromAll(colinearPoints[i]);
                    }
                }
            }
        }

        /// <summary>
        /// For each working ring, removes the unpinned vertices that the Douglas–Peucker pass over
        /// its pin-to-pin runs leaves out. Removal goes through removePointFromAll, so neighbours
        /// lose the same vertices.
        /// </summary>
        private void douglasPeuckerReduce()
        {
            List<Point> pinPoints;
            Polygon poly;
            String componentName;
            List<Point> nonReqPoints;
            IDictionaryEnumerator comps = CurrentComponentPolygons.GetEnumerator();
            while (comps.MoveNext())
            {
                poly = (Polygon)comps.Value;
                componentName = (string)comps.Key;
                pinPoints = (List<Point>)PinPoints[componentName];
                // nonRequiredPoints may add pins to this list, which is the one stored in
                // PinPoints, so those extra pins stay there for later runs.
                nonReqPoints = nonRequiredPoints(poly.PolyCoords, pinPoints);
                for (int i = 0; i < nonReqPoints.Count; i++)
                {
                    if (!pinPoints.Contains(nonReqPoints[i]))
                    {
                        removePointFromAll(nonReqPoints[i]);
                    }
                }
            }
        }

        /// <summary>
        /// A ring with fewer than two pins gets extra ones so it can be split into runs that begin
        /// and end at pins. With no pins, the first vertex and the vertex at index Count/2 are
        /// used.
        /// </summary>
        private List<Point> nonRequiredPoints(List<Point> polyPoints, List<Point> pinPoints)
        {
            // if a polygon has no pinpoints, then need to add two
            // if it's just one, add one half way around
            if (pinPoints.Count == 0)
            {
                pinPoints.Add(polyPoints[0]);
                pinPoints.Add(polyPoints[polyPoints.Count / 2]);
            }
            else if (pinPoints.Count == 1)
            {
                // Picks the vertex half way round from the single pin, wrapping: with 10 vertices
                // and the pin at index 7, j = 12 - 10 = 2.
                int j = polyPoints.IndexOf(pinPoints[0]) + polyPoints.Count / 2;
                if (j > polyPoints.Count - 1)
                { j = j - polyPoints.Count; }
                pinPoints.Add(polyPoints[j]);
            }
            List<List<Point>> pinPointDelimetedLines = new List<List<Point>>();
            // Walks from the first pin and closes a run on reaching each pin, then starts the next
            // run with that same pin. With 8 vertices and pins at 0 and 4, the runs are 0..4 and
            // 4..7,0.
            int prevPoint = polyPoints.IndexOf(pinPoints[0]);
            int current = prevPoint;
            int next = prevPoint;
            List<Point> thisLine = new List<Point>();
            bool within = true;
            while (within)
            {
                thisLine.Add(polyPoints[current]);
                next = current + 1;
                if (next > polyPoints.Count - 1)
                { next = 0; }
                if (pinPoints.Contains(polyPoints[next]))
                {
                    thisLine.Add(polyPoints[next]);
                    pinPointDelimetedLines.Add(thisLine);
                    thisLine = new List<Point>();
                }
                // The walk stops once the next index returns to the starting pin, so the whole
                // ring is covered once.
                if (next == prevPoint)
                { within = false; }
                current = next;
            }

            List<Point> totalRemoveList = new List<Point>();
            for (int i = 0; i < pinPointDelimetedLines.Count; i++)
            {
                // Each run is reduced separately with DPTolerance, so the run's pinned endpoints
                // are passed in as its ends.
                List<Point> dpReduceList = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(pinPointDelimetedLines[i], DPTolerance);
                // compare each point in original pinpoint strip to what we want. anything not in "right" is non-required so add to totalRemoveList
                foreach (Point p in pinPointDelimetedLines[i])
                {
                    // A vertex is collected when the reduced run dropped it, and is collected only
                    // once even if it appears in more than one run.
                    if (!dpReduceList.Contains(p) & !totalRemoveList.Contains(p))
                    { totalRemoveList.Add(p); }
                }
            }

            return totalRemoveList;
        }

        /// <summary>
        /// Deletes every occurrence of the vertex from each ring listed as its owner and then drops
        /// its topology entry. The point must still be present in CurrentPointTopology.
        /// </summary>
        private void removePointFromAll(Point point)
        {
            List<string> polys = (List<string>)CurrentPointTopology[point];
            for (int i = 0; i < polys.Count; i++)
            {
                ((Polygon)CurrentComponentPolygons[polys[i]]).PolyCoords.RemoveAll(x => x == point);
            }
            CurrentPointTopology.Remove(point);
        }

        /// <summary>
        /// Duplicates each List&lt;string&gt; value so that edits to the copy leave the source
        /// lists untouched; values of other types are copied by reference.
        /// </summary>
        private void copyHash(Hashtable src, out Hashtable dst)
        {
            dst = new Hashtable();
            IDictionaryEnumerator entries = src.GetEnumerator();
            while (entries.MoveNext())
            {
                List<string> polys = entries.Value as List<string>;
                dst.Add(entries.Key, polys != null ? new List<string>(polys) : entries.Value);
            }
        }

        /// <summary>
        /// Runs a Douglas–Peucker simplification at the given tolerance and returns the rebuilt
        /// polygons.
        /// </summary>
        public List<Polygon> SimplifyPolygonsImmediate(double tolerance)
        {
            // Writes the field directly, so no property notification is raised and the setter's
            // SimplifyPolygons call is not triggered twice.
            _simplificationMethod = CommonLib.HelperCode.SimplificationMethods.DouglasPeucker;
            if (DPTolerance != tolerance)
            {
                // The setter reruns SimplifyPolygons when the value changes; the else branch
                // covers an unchanged tolerance.
                DPTolerance = tolerance;
            }
            else
            {
                SimplifyPolygons();
            }
            return RemakePolygons();
        }

        /// <summary>
        /// A Douglas–Peucker run with tolerance 0 returns at once, leaving the working state from
        /// the last run. Otherwise every run restarts from fresh copies of the originals, so
        /// removals never build up across runs. EstablishTopology must already have been called.
        /// </summary>
        public void SimplifyPolygons()
        {
            // first reset all polygons and points
            // to do this, recreate Current from Original
            if (DPTolerance == 0 && SimplificationMethod == CommonLib.HelperCode.SimplificationMethods.DouglasPeucker)
            { return; }
            else
            {
                CurrentPolygons = copyPolygonList(OriginalPolygons);
                Hashtable newCurrentPointTopology = new Hashtable();
                CurrentComponentPolygonIds = new Hashtable();
                CurrentComponentPolygonValues = new Hashtable();
                // The working topology needs its own lists, because removals change them and the
                // next run must start from the originals.
                copyHash(PointTopology, out newCurrentPointTopology);
                CurrentPointTopology = newCurrentPointTopology;
                CurrentComponentPolygons = new Hashtable();
                for (int i = 0; i < CurrentPolygons.Count; i++)
                {
                    CurrentComponentPolygons.Add(i.ToString(), CurrentPolygons[i]);
                    // Id and Value are recorded only for outer rings, since RemakePolygons
                    // restores them only on outer polygons.
                    CurrentComponentPolygonIds.Add(i.ToString(), CurrentPolygons[i].Id);
                    CurrentComponentPolygonValues.Add(i.ToString(), CurrentPolygons[i].Value);

                    for (int j = 0; j < CurrentPolygons[i].InnerRings.Count; j++)
                    {
                        CurrentComponentPolygons.Add(i.ToString() + "_" + j.ToString(), CurrentPolygons[i].InnerRings[j]);
                    }
                }
                // Unknown methods fall through to default and, like None, leave the copied rings
                // unsimplified.
                switch (SimplificationMethod)
                {
                    case CommonLib.HelperCode.SimplificationMethods.None:
                        // With no reduction the components are left as copied from the originals.
                        break;
                    case CommonLib.HelperCode.SimplificationMethods.Colinear:
                        removeXYColinearPoints();
                        break;
                    case CommonLib.HelperCode.SimplificationMethods.DouglasPeucker:
                        // Colinear vertices are removed first, and the Douglas–Peucker pass then
                        // runs on the rings that remain.
                        removeXYColinearPoints();
                        douglasPeuckerReduce();
                        break;
                    default:
                        break;
                }
                if (SimplificationUpdatedEvent != null)
                { SimplificationUpdatedEvent(this, new EventArgs()); }
            }
        }

        /// <summary>
        /// Builds fresh polygons from the working rings and restores each outer polygon's Id and
        /// Value from the saved tables.
        /// </summary>
        public List<Polygon> RemakePolygons()
        {
            List<Polygon> simplifiedPolygons = new List<Polygon>();
            // This relies on each "i_j" inner-ring key sorting after its outer key "i", so each
            // hole is attached to its own outer polygon, and is left out when that one is.
            SortedList<string, Polygon> sortedPolys = new SortedList<string, Polygon>();
            IDictionaryEnumerator dicEnum = CurrentComponentPolygons.GetEnumerator();
            while (dicEnum.MoveNext())
            { sortedPolys.Add((string)dicEnum.Key, (Polygon)dicEnum.Value); }
            int currentComp = -1;
            for (int i = 0; i < sortedPolys.Count; i++)
            {
                if (sortedPolys.Keys[i].Contains("_")) // it's an inner ring
                {
                    // A hole is kept only when its GrossArea is positive and its outer polygon was
                    // kept, which currentComp >= 0 shows.
                    if (sortedPolys[sortedPolys.Keys[i]].GrossArea > 0 && currentComp >= 0)
                    { simplifiedPolygons[currentComp].AddInnerRing(sortedPolys[sortedPolys.Keys[i]]); }
                }
                else
                {
                    // Outer rings whose GrossArea is not positive are dropped, and currentComp is
                    // cleared so that their holes are dropped too.
                    if (sortedPolys.Values[i].GrossArea > 0)
                    {
                        simplifiedPolygons.Add(new Polygon(sortedPolys.Values[i].PolyCoords));
                        simplifiedPolygons[simplifiedPolygons.Count - 1].Id = (int)CurrentComponentPolygonIds[sortedPolys.Keys[i]];
                        simplifiedPolygons[simplifiedPolygons.Count - 1].Value = (double)CurrentComponentPolygonValues[sortedPolys.Keys[i]];
                        currentComp = simplifiedPolygons.Count - 1;
                    }
                    else
                    { currentComp = -1; }
                }
            }
            // The reassembled list replaces CurrentPolygons, whose rings are no longer the ones in
            // CurrentComponentPolygons.
            CurrentPolygons = simplifiedPolygons;
            return simplifiedPolygons;
        }

        /// <summary>
        /// Builds new Polygon objects, each from a new list of the source points, with Id and Value
        /// copied for outer rings, so edits to the working rings leave the originals untouched.
        /// </summary>
        private List<Polygon> copyPolygonList(List<Polygon> polys)
        {
            List<Polygon> polys_copy = new List<Polygon>();
            for (int i = 0; i < polys.Count; i++)
            {
                Polygon polyCopy = new Polygon(new List<Point>(polys[i].PolyCoords)) { Id = polys[i].Id, Value = polys[i].Value };
                for (int j = 0; j < polys[i].InnerRings.Count; j++)
                {
                    Polygon innerRing = new Polygon(new List<Point>(polys[i].InnerRings[j].PolyCoords));
                    polyCopy.AddInnerRing(innerRing);
                }
                polys_copy.Add(polyCopy);
            }
            return polys_copy;
        }
    }
}
