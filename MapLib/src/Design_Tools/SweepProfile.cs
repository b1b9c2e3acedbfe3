/*
 * Models a cross-section profile: an ordered list of nodes joined by shared curve objects, with a
 * batter beyond each end, X-offset guidelines and a prevailing cross slope. GetElevation answers
 * height queries, using the curve between nodes inside the node span and the batter outside it.
 * EstimateCutFillRatio and GetLinearRepresentation both build on those queries.
 * RecalculateHydraulicsAnnotations samples the profile and has calculateWaterFlowSections fill
 * each low point in turn through fillAndRecordShape until the Manning flow is held. It then
 * publishes elevations, capacity, velocity, annotation and water shapes, and clears the stale flag
 * that the constructor's change handler sets. Validate guards the node chain, OnDeserializedMethod
 * relinks it after JSON loading, and the static helpers size trapezoidal channels.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib.Design_Tools.SweepModels;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// A view-available structure that allows components to determine
    /// the distance from the parent to the left and right in turn.
    /// Not intended to be the master data structure for this class.
    /// </summary>
    public class SweepProfile : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// Offset of this section along its line; Name shows it unless UserEnteredContourDistance
        /// holds a value.
        /// </summary>
        private double _distance;
        private double? _userEnteredContourDistance;
        /// <summary>
        /// Validate requires at least two nodes with non-decreasing X, and each neighbouring pair
        /// must share one curve object, the left node's CurveRight being the right node's
        /// CurveLeft.
        /// </summary>
        private ObservableCollection<SweepNode> _nodes = new ObservableCollection<SweepNode>();
        /// <summary>
        /// Batters are only consulted beyond the node span: the right one past the last node, the
        /// left one before the first.
        /// </summary>
        private SweepBatter _batterRight = new SweepBatter();
        private SweepBatter _batterLeft = new SweepBatter();
        private object _tag;
        /// <summary>
        /// Guidelines are X offsets across the section, so FlipGuidelinesHorizontal only has to
        /// negate each value.
        /// </summary>
        private ObservableCollection<double> _guidelines = new ObservableCollection<double>();
        private bool _isZoomUpdate;
        /// <summary>
        /// Percentage cross fall. Callers turn it into a ground line y = -0.01 * PrevailingSlope *
        /// x through the origin, so 2 gives y = -0.02x, which is -0.2 at x = 10.
        /// </summary>
        private double _prevailingSlope;

        /// <summary>
        /// These are the slope-aligned shapes representing where the section of water will be.
        /// </summary>
        private List<List<Point>> _waterShape;
        /// <summary>
        /// Water bodies that spill over their rim before the flow is held, in the order
        /// calculateWaterFlowSections meets them.
        /// </summary>
        private List<List<Point>> _breachShapes;

        private string _waterAnnotation = string.Empty;

        /// <summary>
        /// These hydraulic results are written by RecalculateHydraulicsAnnotations, and some are
        /// reset by ClearHydraulicsAnnotations; their properties all carry JsonIgnore, so clones
        /// and saved files omit them.
        /// </summary>
        private bool _erodesSection;
        private double _capacityM3PerHour;
        private double _areaCapacityM2PerHour;
        private double _areaIncomingM2;
        private double _flowIncomingM3PerHour;
        private double _flowVelocityMetersPerSecond;
        private double _elevationMin;
        private double _elevationMid;
        private double _elevationMax;
        /// <summary>
        /// Starts at 0 rather than null, so water elevations are offset by zero until a reference
        /// is assigned.
        /// </summary>
        private double? _referenceElevation = 0;
        private double _effectiveWaterSlopeFraction;
        /// <summary>
        /// Prefix for Name, which appends "@" and the formatted distance.
        /// </summary>
        public static readonly string DEFAULT_PROFILE_NAME = "Section";

        /// <summary>
        /// Staleness associates the SweepProfile with a state of being out of date.
        /// This flag is being considered a candidate for removal
        /// </summary>
        [JsonIgnore]
        public bool staleWaterSolution = true;

        /// <summary>
        /// Every constructor chains here, so each profile watches its own nested changes from the
        /// start.
        /// </summary>
        public SweepProfile()
        {
            // The event argument is a property path string matched by text: names ending in Nodes,
            // HandleDeltaLeft, HandleDeltaRight or PrevailingSlope, or containing SweepNode or
            // SweepBatter, change the geometry. Those re-raise the cut/fill display and mark the
            // water solution stale. Changes to Distance, Tag or the hydraulic result properties
            // match none of them and leave the flag alone.
            PropertyChangedRecursive += (s, e) =>
            {
                if (e.EndsWith("Nodes") ||
                    e.Contains("SweepNode") ||
                    e.Contains("SweepBatter") ||
                    e.EndsWith("HandleDeltaLeft") ||
                    e.EndsWith("HandleDeltaRight") ||
                    e.EndsWith("PrevailingSlope"))
                {
                    onPropertyChanged("CutFillRatioDisplay");
                    staleWaterSolution = true;
                }
            };
        }

        /// <summary>
        /// Builds the node chain from the points in order; an empty sequence throws from First
        /// inside ReplaceNodesWith.
        /// </summary>
        public SweepProfile(IEnumerable<Point> points)
             : this()
        {
            ReplaceNodesWith(points);
        }

        public SweepProfile(params Point[] points)
            : this(points.AsEnumerable())
        {
        }




        /// <summary>
        /// Creates a flat bottom centred on zero, e.g. a bottom width of 2 gives nodes at (-1, 0)
        /// and (1, 0). All four batter grades then take the drain line's single batter percentage.
        /// </summary>
        public SweepProfile(DrainLine drainLine)
            : this(new Point(-drainLine.DrainBottomWidth / 2, 0), new Point(drainLine.DrainBottomWidth / 2, 0))
        {
            BatterLeft.CutGradePercentage = drainLine.BatterAnglePercentage;
            BatterLeft.FillGradePercentage = drainLine.BatterAnglePercentage;
            BatterRight.CutGradePercentage = drainLine.BatterAnglePercentage;
            BatterRight.FillGradePercentage = drainLine.BatterAnglePercentage;
        }

        public string Name => (UserEnteredContourDistance == null) ? $"{DEFAULT_PROFILE_NAME}@{Units.FormatAsChosenLengthUnits(Distance, "0.##")}" : DEFAULT_PROFILE_NAME + "@" + Units.FormatAsChosenLengthUnits(UserEnteredContourDistance.Value, "0.##");

        public double Distance
        {
            get { return _distance; }
            // Name depends on Distance, so its change is raised along with it.
            set { setValue(ref _distance, value, nameof(Distance), nameof(Name)); }
        }

        public double? UserEnteredContourDistance
        {
            get { return _userEnteredContourDistance; }
            set { setValue(ref _userEnteredContourDistance, value, nameof(UserEnteredContourDistance)); }
        }

        /// <summary>
        /// FlipHorizontal and moveNodesBy assign a whole new collection here, which raises a Nodes
        /// change and so marks the water solution stale through the constructor's handler.
        /// </summary>
        public ObservableCollection<SweepNode> Nodes
        {
            get { return _nodes; }
            set { setValue(ref _nodes, value, nameof(Nodes)); }
        }

        public ObservableCollection<double> Guidelines
        {
            get => _guidelines;
            set => setValue(ref _guidelines, value, nameof(Guidelines));
        }

        public SweepBatter BatterRight
        {
            get { return _batterRight; }
            set { setValue(ref _batterRight, value, nameof(BatterRight)); }
        }

        public SweepBatter BatterLeft
        {
            get { return _batterLeft; }
            set { setValue(ref _batterLeft, value, nameof(BatterLeft)); }
        }

        [JsonIgnore]
        public object Tag
        {
            get { return _tag; }
            set { setValue(ref _tag, value, nameof(Tag)); }
        }

        [JsonIgnore]
        public bool IsZoomUpdate
        {
            get { return _isZoomUpdate; }
            set { setValue(ref _isZoomUpdate, value, nameof(IsZoomUpdate)); }
        }

        /// <summary>
        /// A simple helper method to replace nodes with the specified points, converting the points to SweepNodes.
        /// Internally, this will construct simple StraightCurves that join all the provided nodes in the order provided.
        /// </summary>
        /// <param name="points">The points from which nodes should be created.</param>
        public void ReplaceNodesWith(IEnumerable<Point> points)
        {
            // The nodes are cleared before First is read, so an empty sequence throws and leaves
            // the profile with no nodes. The sequence is enumerated twice, once by First and once
            // by Skip.
            Nodes.Clear();
            var sweepNode = new SweepNode() { Location = points.First() };
            Nodes.Add(sweepNode);

            // Each later point gets a new node and a straight curve from the previous node to it.
            // The node that AddR returns for the curve's right parent becomes the left end of the
            // next curve.
            foreach (var point in points.Skip(1))
            {
                var curve = new StraightCurve(sweepNode, new SweepNode() { Location = point });
                sweepNode = Nodes.AddR(curve.ParentRight);
            }
        }

        /// <summary>
        /// Removes a node from the profile.
        /// </summary>
        /// <param name="nodeIndex"></param>
        public void RemoveNode(int nodeIndex)
        {
            // The profile never drops below two nodes and keeps its end nodes. After removal the
            // neighbours on either side are rejoined by a new straight curve.
            if (Nodes.Count > 2 && nodeIndex > 0 && nodeIndex < Nodes.Count - 1)
            {
                // Removal shifts later nodes down one place, so indexes nodeIndex - 1 and
                // nodeIndex now hold the removed node's former neighbours. For A, B, C, D with
                // index 1, B goes, and A's right curve becomes a new straight curve from A to C.
                Nodes.Remove(Nodes[nodeIndex]);
                var lastNode = Nodes[nodeIndex - 1];
                var node = Nodes[nodeIndex];
                lastNode.CurveRight = new StraightCurve(lastNode, node);
            }
        }

        /// <summary>
        /// With returnBool false, the first failure throws; with true, it returns false instead.
        /// Geometry problems (too few nodes, crossing X, infinity, NaN) raise ValidationException,
        /// while broken node-to-curve links raise InvalidDataException.
        /// </summary>
        public bool Validate(bool returnBool = false)
        {
            // A null collection or one with fewer than two nodes fails here, before any node is
            // touched.
            if (Nodes?.CountIsGreaterOrEqualTo(2) != true)
                return throwValidationException(returnBool, "There aren't enough points to create a profile");

            var nodeIndex = 0;
            SweepNode prevNode = Nodes.FirstOrDefault();
            // Walks neighbouring pairs; nodeIndex is the index of prevNode, so messages about node
            // refer to nodeIndex + 1. Equal X values are accepted, which allows a vertical step.
            foreach (var node in Nodes.Skip(1))
            {
                // Allow profile nodes to have the same X value but not decline
                if (prevNode.X > node.X)
                {
                    return throwValidationException(returnBool, "Some data crosses over and so is invalid");
                }

                // make sure the nodes are still set up correctly.
                prevNode.Validate();

                // make sure the curves of each node are really the same object
                if (prevNode.CurveRight != node.CurveLeft)
                    return throwInvalidDataException(returnBool, $"Node {nodeIndex}: A curve doesn't match on both ends");
                // make sure the nodes aren't null
                if (prevNode.CurveRight == null)
                    return throwInvalidDataException(returnBool, $"Node {nodeIndex}: Right curve was null");
                // The identity test above passes when both curves are null, so these null checks
                // are what catch a missing link.
                if (node.CurveLeft == null)
                    return throwInvalidDataException(returnBool, $"Node {nodeIndex + 1}: Left curve was null");

                // Make sure the parent curve is really the parent of the curve
                if (prevNode.CurveRight.ParentLeft == null)
                    return throwInvalidDataException(returnBool, $"Node {nodeIndex}: Right curve parent was null");
                if (node.CurveLeft.ParentRight == null)
                    return throwInvalidDataException(returnBool, $"Node {nodeIndex + 1}: Left curve parent was null");

                ++nodeIndex;
                prevNode = node;
            }

            // A second pass covers every node for infinity and NaN. A NaN X compares false in the
            // crossing test above, so this pass is what rejects it.
            foreach (var node in Nodes)
            {
                // make sure the nodes aren't taking us off into infinity
                if (double.IsInfinity(node.X))
                    return throwValidationException(returnBool, "A data point goes off into infinity. unable to proceed");
                if (double.IsInfinity(node.Y))
                    return throwValidationException(returnBool, "A data point goes off into infinity. unable to proceed");

                // make sure the nodes aren't NaN
                if (double.IsNaN(node.X))
                    return throwValidationException(returnBool, "A data point failed to process. unable to proceed");
                if (double.IsNaN(node.Y))
                    return throwValidationException(returnBool, "A data point failed to process. Unable to proceed");
            }

            // A missing batter is skipped rather than failed.
            BatterLeft?.Validate();
            BatterRight?.Validate();

            return true;
        }

        #region Exception Stuff

        /// <summary>
        /// Returning false lets callers write "return throw...(...)" as one statement whichever
        /// mode they are in.
        /// </summary>
        private bool throwInvalidDataException(bool returnBool, string message)
        {
            if (returnBool == false)
                throw new InvalidDataException(message);
            return false;
        }

        private bool throwValidationException(bool returnBool, string message)
        {
            if (returnBool == false)
                throw new ValidationException(message);
            return false;
        }
        #endregion



        /// <summary>
        /// Updates the values within this profile object to be horizontally reversed (mirroring around the Y axis).
        /// </summary>
        public void FlipHorizontal()
        {
            // New nodes are built from the old locations in reverse order with X negated; nodes at
            // x = -1, 0, 3 become nodes at -3, 0, 1.
            var newNodes = new List<SweepNode>();

            foreach (var p in Nodes.Reverse().Select(n => n.Location).ToList())
            {
                newNodes.Add(new SweepNode() { Location = new Point(p.X * -1, p.Y) });
            }

            // Old node i maps to new index Count - 1 - i, and its left curve (from i - 1 to i)
            // becomes the new curve between that index and the next. Old node 0 maps to the last
            // new index and is skipped, having no left curve. Curves of types other than
            // StraightCurve and BezierCurveConstrained are not rebuilt.
            for (int i = Nodes.Count - 1; i >= 0; --i)
            {
                var newIndex = (Nodes.Count - 1 - i);
                if (newIndex < newNodes.Count - 1)
                {
                    if (Nodes[i].CurveLeft is StraightCurve)
                    {
                        var newCurve = new StraightCurve() { ParentLeft = newNodes[newIndex], ParentRight = newNodes[newIndex + 1] };
                        newNodes[newIndex].CurveRight = newCurve;
                        if (newIndex + 1 != newNodes.Count)
                            newNodes[newIndex + 1].CurveLeft = newCurve;
                    }
                    else if (Nodes[i].CurveLeft is BezierCurveConstrained oldBezierCurve)
                    {
                        // Mirroring reverses the curve's direction, so the old right handle
                        // becomes the new left handle and vice versa, each with X negated.
                        var newCurve = new BezierCurveConstrained()
                        {
                            ParentLeft = newNodes[newIndex],
                            ParentRight = newNodes[newIndex + 1],
                            // these get flipped
                            HandleLeft = new Point(oldBezierCurve.HandleRight.X * -1, oldBezierCurve.HandleRight.Y),
                            HandleRight = new Point(oldBezierCurve.HandleLeft.X * -1, oldBezierCurve.HandleLeft.Y),
                        };
                        newNodes[newIndex].CurveRight = newCurve;
                        if (newIndex + 1 != newNodes.Count)
                            newNodes[newIndex + 1].CurveLeft = newCurve;
                    }
                }
            }
            // Assigning a new collection raises a Nodes change, which the constructor's handler
            // treats as a geometry change.
            Nodes = newNodes.ToObservable();

            // now swap the orientation of the batter members
            var tmp = new SweepBatter(BatterLeft.Cut, BatterLeft.Fill, BatterLeft.MinLength, BatterLeft.MaxLength);
            BatterLeft = new SweepBatter(BatterRight.Cut, BatterRight.Fill, BatterRight.MinLength, BatterRight.MaxLength);
            BatterRight = tmp;

            FlipGuidelinesHorizontal();
        }

        /// <summary>
        /// Swaps each compass direction for its opposite; any other value comes back unchanged.
        /// </summary>
        private static Direction reverseDirection(Direction dir)
        {
            switch (dir)
            {
                case Direction.North:
                    return Direction.South;
                case Direction.East:
                    return Direction.West;
                case Direction.South:
                    return Direction.North;
                case Direction.West:
                    return Direction.East;
                default:
                    return dir;
            }
        }

        /// <summary>
        /// Move each profile node a set distance in a particular direction (from its original location).
        /// </summary>
        /// <param name="distance">How far to move the nodes. A negative distance moves them the opposite way.</param>
        /// <param name="direction">The direction in which to move the nodes.</param>
        public void moveNodesBy(double distance, Direction direction)
        {
            // A negative distance is turned into a positive move the opposite way, and West or
            // South then become a negative offset. For example, -2 East becomes 2 West, which
            // applies -2 to X.
            if (distance < 0)
            {
                distance = -distance;
                direction = reverseDirection(direction);
            }

            if (direction == Direction.West
                || direction == Direction.South)
            {
                distance = -1 * distance;
            }

            var newNodes = new List<SweepNode>();
            bool isHorizontal = (direction == Direction.East || direction == Direction.West);

            // the idea here is to space nodes away from each other first, so we don't "overwrite" nodes as they move.
            bool needReverse = distance > 0 && isHorizontal;
            IEnumerable<SweepNode> sequence = (needReverse)
                ? Nodes.Reverse().ToList()
                : Nodes.ToList();
            foreach (var p in sequence)
            {
                if (isHorizontal)
                    p.X += distance;
                else
                    p.Y += distance;

                newNodes.Add(p);
            }
            if (needReverse)
                newNodes.Reverse();
            Nodes = newNodes.ToObservable();
            // Validate throws if the move produced NaN or infinite coordinates. By then the nodes
            // have already been moved.
            Validate();
        }

        /// <summary>
        /// Negates in place, so calling it twice restores the original values; a null collection is
        /// ignored.
        /// </summary>
        public void FlipGuidelinesHorizontal()
        {
            if (Guidelines != null)
            {
                for (int i = 0; i < Guidelines.Count; i++)
                {
                    Guidelines[i] = -Guidelines[i];
                }
            }
        }

        /// <summary>
        /// weight blends linearly: with percentWeighting 0.25, values 10 and 20 give 12.5. Nodes
        /// are paired by position, and both profiles must validate first.
        /// </summary>
        [Obsolete("This won't handle profiles with differing numbers of nodes")]
        public SweepProfile InterpolateWith(SweepProfile other, double percentWeighting)
        {
            // helper method
            double weight(double currentValue, double otherValue) => (currentValue * (1 - percentWeighting)) + (otherValue * percentWeighting);

            if (other == null)
                throw new ArgumentNullException(nameof(other));

            Validate();
            other.Validate();

            if (percentWeighting < 0 || percentWeighting > 1)
                throw new ArgumentOutOfRangeException(nameof(percentWeighting), $"must be between 0 and 1 (was {percentWeighting})");

            var otherPointEnumerator = other.Nodes.GetEnumerator();
            // A missing batter on either side is treated as a default SweepBatter, so its fields
            // still take part in the blend.
            var leftBatter = BatterLeft ?? new SweepBatter();
            var rightBatter = BatterRight ?? new SweepBatter();
            var otherLeftBatter = other.BatterLeft ?? new SweepBatter();
            var otherRightBatter = other.BatterRight ?? new SweepBatter();
            var newProfile = new SweepProfile() { BatterLeft = new SweepBatter() { Cut = weight(leftBatter.Cut, otherLeftBatter.Cut), Fill = weight(leftBatter.Fill, otherLeftBatter.Fill), MinLength = weight(leftBatter.MinLength, otherLeftBatter.MinLength), MaxLength = weight(leftBatter.MaxLength, otherLeftBatter.MaxLength) }, BatterRight = new SweepBatter() { Cut = weight(rightBatter.Cut, otherRightBatter.Cut), MaxLength = weight(rightBatter.MaxLength, otherRightBatter.MaxLength), Fill = weight(rightBatter.Fill, otherRightBatter.Fill), MinLength = weight(rightBatter.MinLength, otherRightBatter.MinLength) } };
            newProfile.Nodes.Clear();

            SweepNode prevNode = null;
            foreach (var point in Nodes)
            {
                otherPointEnumerator.MoveNext();
                // Each paired node must have the same curve type on both sides, since only
                // matching straight or Bezier curves can be blended.
                if (point.CurveRight?.GetType() != otherPointEnumerator.Current.CurveRight?.GetType())
                    throw new InvalidDataException("The interpolated segments had different curve types. What should we do?");

                if (point.CurveLeft?.GetType() != otherPointEnumerator.Current.CurveLeft?.GetType())
                    throw new InvalidDataException("The interpolated segments had different curve types. What should we do?");

                var newPoint = new SweepNode()
                {
                    X = weight(point.X, otherPointEnumerator.Current.X),
                    Y = weight(point.Y, otherPointEnumerator.Current.Y)
                };

                // The new node takes the previous new node's open right curve as its left curve
                // and closes it by becoming its right parent, so each pair shares one curve
                // object.
                newPoint.CurveLeft = prevNode?.CurveRight;
                if (null != newPoint.CurveLeft)
                    newPoint.CurveLeft.ParentRight = newPoint;

                // For a Bezier, the right handle comes from blending the right handles of both
                // source nodes' left curves; the left handle was set when the curve was opened.
                if (newPoint.CurveLeft is BezierCurveConstrained newCurve)
                {
                    var pointsLeft = (point.CurveLeft as BezierCurveConstrained).HandleRight;
                    var pointsRight = (otherPointEnumerator.Current.CurveLeft as BezierCurveConstrained).HandleRight;

                    newCurve.HandleRight = new Point(weight(pointsLeft.X, pointsRight.X), weight(pointsLeft.Y, pointsRight.Y));
                }

                // A right curve is opened with only its left parent set, and the next node
                // completes it. A node whose right curve is null, such as the last one, gets none.
                switch (point.CurveRight)
                {
                    case StraightCurve straightCurve:
                        newPoint.CurveRight = new StraightCurve() { ParentLeft = newPoint };
                        break;
                    case BezierCurveConstrained bezierCurve:

                        var pointsLeft = (point.CurveRight as BezierCurveConstrained).HandleLeft;
                        var pointsRight = (otherPointEnumerator.Current.CurveRight as BezierCurveConstrained).HandleLeft;

                        newPoint.CurveRight = new BezierCurveConstrained() { ParentLeft = newPoint, HandleLeft = new Point(weight(pointsLeft.X, pointsRight.X), weight(pointsLeft.Y, pointsRight.Y)) };
                        break;
                }

                newProfile.Nodes.Add(newPoint);
                prevNode = newPoint;
            }

            // The blended profile must pass Validate as well, or an exception is thrown.
            newProfile.Validate();
            return newProfile;
        }

        /// <summary>
        /// The first tuple item is the curve elevation plus the anchor and is set only inside the
        /// node span. Outside the span the batter supplies the other two items, which are returned
        /// without the anchor being added here.
        /// </summary>
        public (double? totalElevation, double? slopeElevation, double? batterElevation) GetElevation(double anchorPointElevation, double distanceFromCenterOfLine)
        {
            if (double.IsNaN(distanceFromCenterOfLine))
                throw new ArgumentOutOfRangeException(nameof(distanceFromCenterOfLine), "can't be NaN");
            if (double.IsInfinity(distanceFromCenterOfLine))
                throw new ArgumentOutOfRangeException(nameof(distanceFromCenterOfLine), "can't be infinity");

            var lastPoint = Nodes.Last();
            // Determine if distance is beyond it's location
            if (Nodes.First().X <= distanceFromCenterOfLine && distanceFromCenterOfLine <= lastPoint.X)
            {
                // This is for inside the curve
                double? elevation = null;
                // When the query X equals a node's X, every segment touching that X is visited and
                // the highest curve elevation wins. With nodes at x = 0, 2, 2, 5, a query at 2
                // collects the elevations from segments 0-2, 2-2 and 2-5 and returns the largest.
                // Only a segment whose far end lies beyond the query, or the last node, ends the
                // search.
                var prevPoint = Nodes.FirstOrDefault();
                foreach (var currentPoint in Nodes.Skip(1))
                {
                    if (prevPoint.X == distanceFromCenterOfLine || currentPoint.X == distanceFromCenterOfLine)
                    {
                        elevation = Math.Max((prevPoint.CurveRight ?? prevPoint.CurveLeft).GetElevation(distanceFromCenterOfLine), elevation ?? double.MinValue);
                        if (currentPoint.X == distanceFromCenterOfLine && currentPoint != lastPoint)
                        {
                            prevPoint = currentPoint;
                            continue;
                        }
                        else
                        {
                            return (elevation + anchorPointElevation, null, null);
                        }
                    }
                    else if (prevPoint.X < distanceFromCenterOfLine && currentPoint.X >= distanceFromCenterOfLine)
                    {
                        // Here the query lies strictly inside this segment, so the left node's
                        // right curve gives the height.
                        var elevationlocal = prevPoint.CurveRight.GetElevation(distanceFromCenterOfLine);
                        return (elevationlocal + anchorPointElevation, null, null);
                    }

                    prevPoint = currentPoint;
                }
                // This line should never be executed, but we need a return statement for it
                throw new InvalidOperationException("Shouldn't get here");
            }


            // This is for outside the curve
            var isRight = Math.Sign(distanceFromCenterOfLine) == 1;

            // eitehr far left node or far right node
            var batter = isRight ? BatterRight : BatterLeft;
            var curveVertex = isRight ? lastPoint : Nodes.First();

            // The batter is measured from the outermost node's location, and its two values are
            // passed through unchanged.
            var (elevation_slope, elevation_batter) = batter.GetElevation(anchorPointElevation, distanceFromCenterOfLine, curveVertex.Location);
            return (null, elevation_slope, elevation_batter);
        }
        /// <summary>
        /// Very roughly estimates the cut/fill of a profile based on the
        /// profile slope, profile points, and/or batters.
        /// Returns null if you don't at least have profile points.
        /// Since dividing by zero can happen, we don't want to assume NaN is an error and throw an exception. :(
        /// This is a subjective estimation based on the profile breaks. It may be inaccurate if you have very sparse profile breaks across long distances.
        /// </summary>
        public double? EstimateCutFillRatio()
        {
            // Validate is called in its non-throwing mode, so an invalid profile yields null
            // rather than an exception.
            if (Validate(returnBool: true))
            {
                // Flatten out some batters
                double cutSum = 0, fillSum = 0;
                // Same ground line as getWhereLeftBatterMeetsPrevailing: y = -0.01 *
                // PrevailingSlope * x.
                double prevailSlope = -0.01 * PrevailingSlope;

                // Areas are rounded to five decimals so numeric noise does not count as either
                // side. A negative area (profile below the ground line) adds to cut, and anything
                // else, including zero, goes to fill.
                void sumArea(double area)
                {
                    area = Math.Round(area, 5);
                    if (area < 0)
                        cutSum -= area;
                    else
                        fillSum += area;
                }
                double prevailElevation(double ny) => prevailSlope * ny;

                if (Nodes != null && Nodes.CountIsGreaterOrEqualTo(1))
                {
                    if (Nodes.CountIsGreaterOrEqualTo(2))
                    {
                        #region Integral to find area under curve
                        SweepNode prevNode = Nodes.First();
                        foreach (SweepNode currentNode in Nodes.Skip(1))
                        {
                            // Go from previous point to current node
                            double xSpan = currentNode.X - prevNode.X, current_X;
                            if (xSpan > 0)
                            {
                                // Steps are at most one unit wide, e.g. a span of 2.5 gives 3
                                // steps of about 0.833. Vertical segments with zero span are
                                // skipped.
                                int numSteps = (int)Math.Ceiling(xSpan / 1);
                                double deltaX = xSpan / numSteps, prev_X;
                                prev_X = prevNode.X;
                                var (prevLiteral, _, _) = GetElevation(0, prev_X);
                                double prevPrevail = prevailElevation(prev_X);
                                for (int stepNum = 1; stepNum <= numSteps; stepNum++)
                                {
                                    current_X = prevNode.X + (stepNum * deltaX);
                                    var (currentLiteral, slope, batter) = GetElevation(0, current_X);
                                    // If the sample falls outside the node span, no profile height
                                    // comes back, and the mean of the batter's two values stands
                                    // in when both exist.
                                    if (!currentLiteral.HasValue && slope.HasValue && batter.HasValue)
                                    {
                                        currentLiteral = 0.5 * (slope.Value + batter.Value);
                                    }

                                    double currentPrevail = prevailElevation(current_X);
                                    // The XOR is true when the profile crosses the ground line
                                    // within this step, so the step is split into two triangles
                                    // with opposite signs. For example, going from x = 0 to 1 with
                                    // ground 0 and profile -1 to 1, actual_slope is 2, betweenX is
                                    // 0.5, and the two areas are -0.25 cut and 0.25 fill.
                                    if (prevLiteral.HasValue && currentLiteral.HasValue &&
                                        ((prevPrevail < prevLiteral) ^ (currentPrevail < currentLiteral)))
                                    {
                                        var actual_slope = (currentLiteral.Value - prevLiteral.Value) / (current_X - prev_X);
                                        var prevail_slope = (currentPrevail - prevPrevail) / (current_X - prev_X);
                                        var betweenX = (prevPrevail - prevLiteral.Value) / (actual_slope - prevail_slope);
                                        sumArea(0.5 * (prevLiteral.Value - prevPrevail) * betweenX);
                                        sumArea(0.5 * (currentLiteral.Value - currentPrevail) * (deltaX - betweenX));
                                    }
                                    else if (prevLiteral.HasValue && currentLiteral.HasValue)
                                    {
                                        // With no crossing, the area is a trapezoid of the two
                                        // height differences: differences 1 and 3 over a 0.5 step
                                        // give 0.5 * 0.5 * 4 = 1 of fill.
                                        sumArea(0.5 * (current_X - prev_X) * ((prevLiteral.Value - prevPrevail) + (currentLiteral.Value - currentPrevail)));
                                    }

                                    prev_X = current_X;
                                    prevLiteral = currentLiteral;
                                    prevPrevail = currentPrevail;
                                }
                            }
                            prevNode = currentNode;
                        }
                        #endregion
                    }
                    // Beyond each end, the wedge between the end node, the ground line and the
                    // batter line up to where they meet is added as a triangle.
                    SweepNode firstNode = Nodes.First(), lastNode = Nodes.Last();

                    #region Left + Right Batter Math
                    if (BatterLeft != null)
                    {
                        double leftPrevail = prevailElevation(firstNode.X);
                        // Left cut: the end is below the ground line and the cut angle is under
                        // 90°. The batter must climb leftward faster than the ground to meet it.
                        // For ground 0, node (0, -1) and cut 45°, the slope is -1, xIntersect is
                        // -1, and the area is -0.5, which counts as 0.5 of cut.
                        if (firstNode.Y < leftPrevail && BatterLeft.Cut < 90)
                        {
                            //cutting into left batter
                            double leftLateralSlope = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Cut));
                            if (leftLateralSlope < prevailSlope)
                            {
                                double xIntersect = (firstNode.Y - leftLateralSlope * firstNode.X) / (prevailSlope - leftLateralSlope);
                                sumArea(0.5 * (firstNode.X - xIntersect) * (firstNode.Y - leftPrevail));
                            }
                        }
                        else if (firstNode.Y > leftPrevail && BatterLeft.Fill > -90)
                        {
                            // filling into left batter
                            double leftLateralSlope = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Fill));
                            if (leftLateralSlope > prevailSlope)
                            {
                                double xIntersect = (firstNode.Y - leftLateralSlope * firstNode.X) / (prevailSlope - leftLateralSlope);
                                sumArea(0.5 * (firstNode.X - xIntersect) * (firstNode.Y - leftPrevail));
                            }
                        }
                    }
                    // The right side mirrors the left with the tangent's sign flipped and the
                    // width measured as xIntersect minus the last node's X.
                    if (BatterRight != null)
                    {
                        var rightPrevail = prevailElevation(lastNode.X);
                        if (lastNode.Y < rightPrevail && BatterRight.Cut < 90)
                        {
                            double rightLateralSlope = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Cut));
                            if (rightLateralSlope > prevailSlope)
                            {
                                double xIntersect = (lastNode.Y - rightLateralSlope * lastNode.X) / (prevailSlope - rightLateralSlope);
                                sumArea(0.5 * (xIntersect - lastNode.X) * (lastNode.Y - rightPrevail));
                            }
                        }
                        else if (lastNode.Y > rightPrevail && BatterRight.Fill > -90)
                        {
                            double rightLateralSlope = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Fill));
                            if (rightLateralSlope < prevailSlope)
                            {
                                double xIntersect = (lastNode.Y - rightLateralSlope * lastNode.X) / (prevailSlope - rightLateralSlope);
                                sumArea(0.5 * (xIntersect - lastNode.X) * (lastNode.Y - rightPrevail));
                            }
                        }
                    }
                    #endregion
                }
                // A fill sum of zero gives infinity (cut only), or NaN when both sums are zero;
                // CutFillRatioDisplay turns these into text. A cut of 2 and a fill of 4 gives 0.5.
                return cutSum / fillSum;
            }
            return null;
        }

        #region Recreate relationships

        /// <summary>
        /// Newtonsoft calls this after loading. It walks neighbouring nodes and makes each next
        /// node's CurveLeft the previous node's CurveRight object, restoring both parent links, so
        /// each pair shares one curve as Validate requires.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // An empty node list skips relinking, but the Validate call at the end still throws
            // because fewer than two nodes remain.
            if (Nodes.Any())
            {
                var node = Nodes.First();
                if (node.CurveRight != null)
                    node.CurveRight.ParentLeft = node;
                foreach (var skipped in Nodes.Skip(1))
                {
                    // A node that lacks a right curve gets a straight curve after a warning is
                    // logged, so loading can continue.
                    if (node.CurveRight == null)
                    {
                        // report the broken file, then patch it so the user can continue
                        Telemetry.Warn("Somehow the deserialized file was broken. Please report to Example Support. We will patch it so the user can continue", null);

                        node.CurveRight = new StraightCurve() { ParentLeft = node };
                    }
                    skipped.CurveLeft = node.CurveRight;
                    skipped.CurveLeft.ParentRight = skipped;
                    if (skipped.CurveRight != null)
                        skipped.CurveRight.ParentLeft = skipped;
                    node = skipped;
                }
            }
            // Throws if the relinked chain still breaks the rules, so a bad file fails during
            // deserialization.
            Validate();
        }

        #endregion Recreate relationships

        /// <summary>
        /// A JSON round trip, so members marked JsonIgnore (Tag, PrevailingSlope, the hydraulic
        /// results and the stale flag) are not copied. The clone starts stale, and
        /// OnDeserializedMethod relinks and validates its nodes.
        /// </summary>
        public SweepProfile Clone()
        {
            return JsonConvert.DeserializeObject<SweepProfile>(JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Same round trip, but the JSON is read back as T.
        /// </summary>
        public T Clone<T>()
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this));
        }

        public void ClearHydraulicsAnnotations(bool butWithOffPathNote, double overshoot = 0)
        {
            // The past-end note appears only when asked for and when the overshoot is positive.
            // The overshoot is converted from meters into the chosen length units and rounded up
            // to hundredths, so 1.234 shows as 1.24.
            WaterAnnotation = (butWithOffPathNote && overshoot > 0) ? $"Past end\nby {Math.Ceiling(100.0 * Units.Meters2ChosenLengthUnits(overshoot)) / 100:N2}"
                        + Units.CurrentLengthUnitAbbreviation() : string.Empty;
            // Only the annotation, shapes and erosion flag are reset; the capacities, elevations
            // and stale flag keep their values.
            WaterShapes = null;
            BreachShapes = null;
            ErodesSection = false;
        }

        /// <summary>
        /// This method traverses the length of the sweep profile to trace a path
        /// representing an open-channel flow top width, taking cues from its bottom
        /// width via a simplified Manning's equation to ascertain height.
        /// </summary>
        private (ManningGeometry geometry, double? validFlowHeight) calculateWaterFlowSections(double flowConstantB, out List<List<Point>> heldWaterShapes, out List<List<Point>> breachedWaterShapes, double maxStepMeters = 0.05)
        {
            // Samples the profile as a polyline and reverses it when the prevailing slope is
            // negative, so the fraction passed on is always positive. Each low point is filled in
            // turn, and validFlowHeight stays null if no pool ever holds.
            double? valid_flow_height = null;
            heldWaterShapes = new List<List<Point>>();
            breachedWaterShapes = new List<List<Point>>();
            List<Point> sampledProfile = GetLinearRepresentation(maxStepMeters);

            bool isFlippedAroundY = PrevailingSlope < 0;
            if (isFlippedAroundY)
                sampledProfile.Reverse();

            double prevailingSlopeFraction = 0.01 * (isFlippedAroundY ? -PrevailingSlope : PrevailingSlope);

            int i0 = 0;
            ManningGeometry previousGeometry = null, newGeometry = null;
            // A pool that breaches adds its shape to the breach list, and the search resumes from
            // its spill index carrying that pool's geometry. The first pool that holds ends the
            // loop. If no low point is found at all, the geometry returned is null.
            while (hasLowPoint(sampledProfile, i0, out int iLow))
            {
                var breachIndex = fillAndRecordShape(sampledProfile, iLow, flowConstantB, isFlippedAroundY, prevailingSlopeFraction, out var waterShape2, out double validFlowHeight, out newGeometry, previousGeometry);
                if (breachIndex == null)
                {
                    valid_flow_height = validFlowHeight;
                    heldWaterShapes.Add(waterShape2);
                    break;
                }

                i0 = breachIndex.Value;
                breachedWaterShapes.Add(waterShape2);
                previousGeometry = newGeometry;
            }

            return (newGeometry, valid_flow_height);
        }

        /// <summary>
        /// Raises the water level from the low point at `at` one sample height at a time, widening
        /// left and right and accumulating area and wetted perimeter. It stops when Manning's test
        /// A^2.5/P ≥ flowConstantB is met (held, returns null) or the right bank falls below the
        /// level or ends (breach, returns that index). The shape is the left edge reversed followed
        /// by the right edge.
        /// </summary>
        private static int? fillAndRecordShape(List<Point> sampledProfile, int at, double flowConstantB,
            bool leftRightSwapped, double prevailingSlopeFraction, out List<Point> shape, out double validFlowHeight,
            out ManningGeometry newGeometry, ManningGeometry previousGeometry = null)
        {
            double interpolateXBasedOnY(double targetElevation, Point pt1, Point pt2)
            {
                var deltaY_fraction = (pt2.Y == pt1.Y) ? 0.0 : (targetElevation - pt1.Y) / (pt2.Y - pt1.Y);
                return (1.0 - deltaY_fraction) * pt1.X + deltaY_fraction * pt2.X;
            }

            // The fraction divides the height when the water reaches the left end of the samples;
            // a floor of 1e-4 keeps that finite, putting a level of 0.01 at x = -100.
            if (prevailingSlopeFraction < 1e-4)
                prevailingSlopeFraction = 1e-4;    // whole number inaccuracy can otherwise occur

            validFlowHeight = 0;

            List<Point> leftSide = new List<Point>();
            // rightSide starts at the low point, while leftSide collects edge points outward and
            // is reversed before the two are joined.
            List<Point> rightSide = new List<Point>() { sampledProfile[at] };

            var prevFlowHeight = sampledProfile[at].Y;

            double gotArea, gotPerimeter;
            // When continuing from a breached pool and starting above its bottom, that pool's area
            // and perimeter at this height are treated as already counted and its geometry is
            // extended. Otherwise a new geometry starts at this height with zero area and
            // perimeter.
            if (previousGeometry != null && prevFlowHeight > previousGeometry.MinH)
            {
                (gotArea, gotPerimeter) = previousGeometry.GetGeometryAt(prevFlowHeight);
                newGeometry = previousGeometry.StartCombinedFrom(prevFlowHeight);
            }
            else
            {
                newGeometry = new ManningGeometry();
                newGeometry.Add(prevFlowHeight, 0, 0);
                gotArea = 0;
                gotPerimeter = 0;
            }

            double area = 0, perimeter = 0;
            int iLeft = at, iRight = at;
            Point prevLeft = sampledProfile[at];
            Point latestLeft = prevLeft;
            Point prevRight = sampledProfile[at];
            Point latestRight = prevRight;
            double flowHeight = prevFlowHeight;

            // maxFlowIndex is set only on a breach. manningError stays negative until the flow is
            // carried, and edge points are collected only while it is negative.
            int? maxFlowIndex = null;
            double manningError = -1;

            // If the next right sample is missing or below the level, the water spills there.
            // Otherwise the left edge skips past submerged samples, or moves onto the ground line
            // once index 0 is reached. The lower of the two next samples sets the new level, and
            // the other side's edge is interpolated: with a left sample at 0.3 and a right one at
            // 0.5, the level becomes 0.3 and the right edge is placed at y = 0.3 between its
            // samples.
            int? moveToNextHighest()
            {
                int? breachIndex = null;
                if (iRight >= sampledProfile.Count - 1
                    || sampledProfile[iRight + 1].Y < flowHeight)
                {
                    breachIndex = iRight;
                }
                else
                {
                    var heightDeltaRightOriginal = sampledProfile[iRight];
                    var heightDeltaRight = sampledProfile[iRight + 1];
                    if (iLeft > 0
                        && sampledProfile[iLeft - 1].Y < flowHeight)
                    {
                        while (iLeft > 0 && sampledProfile[iLeft - 1].Y < flowHeight)
                        {
                            if (previousGeometry == null
                                || sampledProfile[iLeft - 1].Y == flowHeight)
                                perimeter += (sampledProfile[iLeft - 1] - sampledProfile[iLeft]).Length;
                            --iLeft;
                        }

                        latestLeft = sampledProfile[iLeft];
                        if (iLeft == 0)
                            leftSide.Add(new Point(-flowHeight / prevailingSlopeFraction, flowHeight));
                        else
                        {
                            var heightDelta2 = sampledProfile[iLeft - 1];
                            leftSide.Add(new Point(interpolateXBasedOnY(flowHeight, latestLeft, heightDelta2), flowHeight));
                        }
                    }

                    if (iLeft <= 0)
                    {
                        prevRight = latestRight;
                        ++iRight;
                        latestRight = heightDeltaRight;
                        if (manningError < 0)
                            rightSide.Add(heightDeltaRight);
                        flowHeight = latestRight.Y;
                        prevLeft = latestLeft;
                        latestLeft.X = -flowHeight / prevailingSlopeFraction;
                        latestLeft.Y = flowHeight;
                    }
                    else
                    {
                        var heightDeltaLeft = sampledProfile[iLeft - 1];
                        var heightDeltaLeftOriginal = sampledProfile[iLeft];
                        if (heightDeltaLeft.Y < heightDeltaRight.Y)
                        {
                            flowHeight = heightDeltaLeft.Y;
                            prevLeft = latestLeft;
                            --iLeft;
                            latestLeft = heightDeltaLeft;
                            if (manningError < 0)
                                leftSide.Add(heightDeltaLeft);

                            prevRight = latestRight;
                            latestRight.X = interpolateXBasedOnY(flowHeight, heightDeltaRightOriginal, heightDeltaRight);
                            latestRight.Y = flowHeight;
                        }
                        else
                        {
                            flowHeight = heightDeltaRight.Y;
                            prevRight = latestRight;
                            ++iRight;
                            latestRight = heightDeltaRight;
                            if (manningError < 0)
                                rightSide.Add(heightDeltaRight);

                            prevLeft = latestLeft;
                            latestLeft.X = interpolateXBasedOnY(flowHeight, heightDeltaLeftOriginal, heightDeltaLeft);
                            latestLeft.Y = flowHeight;
                        }
                    }
                }
                return breachIndex;
            }

            // Appends the current waterline ends unless they are already the last points, so no
            // duplicate points are stored.
            void closeWaterShape()
            {
                if (leftSide.Count == 0 || leftSide[leftSide.Count - 1].X != latestLeft.X || leftSide[leftSide.Count - 1].Y != latestLeft.Y)
                    leftSide.Add(latestLeft);
                if (rightSide.Count == 0 || rightSide[rightSide.Count - 1].X != latestRight.X || rightSide[rightSide.Count - 1].Y != latestRight.Y)
                    rightSide.Add(latestRight);
            }

            // Bisects between a failing and a passing level, estimating area and perimeter by
            // averaging the bracket ends. It runs at most 15 times and stops once the bracket is
            // 0.005 or less. A 0.1 bracket needs five halvings (0.1 / 32 ≈ 0.003), and h2 is
            // returned, the upper end.
            double seekForBestDepth(double h1, double a1, double p1, double h2, double a2, double p2)
            {
                for (int attempts = 0; attempts < 15 && h2 - h1 > 0.005; attempts++)
                {
                    var hc = 0.5 * (h1 + h2);
                    var ac = 0.5 * (a1 + a2);
                    var pc = 0.5 * (p1 + p2);
                    if ((ac * ac * Math.Sqrt(ac) / pc - flowConstantB) < 0)
                    {
                        // valid configuration
                        h1 = hc; a1 = ac; p1 = pc;
                    }
                    else
                    {
                        // failed. try something narrower
                        h2 = hc; a2 = ac; p2 = pc;
                    }
                }
                return h2;
            }

            // loop for each depth in turn
            int step = 0;
            // The 10000-step cap bounds the loop on very long or fine profiles, and a trace is
            // logged below when it is reached.
            while (maxFlowIndex == null && step < 10000)
            {
                maxFlowIndex = moveToNextHighest();
                if (maxFlowIndex != null)
                {
                    if (manningError < 0)
                        closeWaterShape();
                    break;
                }

                double priorArea, priorPerimeter;
                // Over a previous pool, the growth of that pool's area and perimeter between the
                // last height and this one is added, so the combined section keeps counting the
                // water below.
                if (previousGeometry != null)
                {
                    var (elevationArea, elevationPerimeter) = previousGeometry.GetGeometryAt(flowHeight);

                    area += elevationArea - gotArea;
                    perimeter += elevationPerimeter - gotPerimeter;
                    gotArea = elevationArea;
                    gotPerimeter = elevationPerimeter;
                }
                priorArea = area;
                priorPerimeter = perimeter;
                // area via left & right - [abb trapezoid (ttm_lr) + c triangle (tt_lr)]
                area += 0.5 * (flowHeight - prevFlowHeight) * (prevRight.X - prevLeft.X + latestRight.X - latestLeft.X);
                perimeter += (prevLeft - latestLeft).Length;
                perimeter += (prevRight - latestRight).Length;

                newGeometry.Add(flowHeight, perimeter, area);
                if (manningError < 0 || double.IsNaN(manningError))
                {
                    // Manning's Q = A R^(2/3) √S / n, with R = A / P, rearranges to A^2.5 / P = (Q
                    // n / √S)^1.5, which is what flowConstantB holds. A non-negative error
                    // therefore means this level carries the flow.
                    manningError = area * area * Math.Sqrt(area) / perimeter - flowConstantB;

                    if (manningError >= 0)
                    {
                        validFlowHeight = seekForBestDepth(prevFlowHeight, priorArea, priorPerimeter,
                            flowHeight, area, perimeter);

                        // can now update the XY coordinates of the line segments
                        int leftShapeSize = leftSide.Count - 1;
                        latestLeft.X = interpolateXBasedOnY(validFlowHeight, prevLeft, latestLeft);
                        latestLeft.Y = validFlowHeight;
                        if (leftSide.Count > 0 && leftSide[leftShapeSize].Y > validFlowHeight)
                            leftSide[leftShapeSize] = new Point(latestLeft.X, validFlowHeight);

                        int rightShapeSize = rightSide.Count - 1;
                        latestRight.X = interpolateXBasedOnY(validFlowHeight, prevRight, latestRight);
                        latestRight.Y = validFlowHeight;
                        if (rightSide.Count > 0 && rightSide[rightShapeSize].Y > validFlowHeight)
                            rightSide[rightShapeSize] = new Point(latestRight.X, validFlowHeight);

                        closeWaterShape();
                    }
                }
                ++step;
                prevFlowHeight = flowHeight;
            }
            if (step == 10000)
            {
                Telemetry.TrackTrace("Manning equation solution reached maximum iterations",
                    SeverityLevel.Warning,
                    new[] { "Iterations", step.ToString(), "BreachIndex", maxFlowIndex?.ToString() ?? "NULL", "ManningError", manningError.ToString(), "SampleCount", sampledProfile?.Count.ToString() ?? "0" });
            }


            // now know the shape of the flow...

            // i. remove first & last vertical line segment - as it'll over
            //    extend beyond the model at the ends to match the latestest flow height
            leftSide.Reverse();
            // Leading and trailing points at equal height are the flat ends that would overhang
            // the model, so they are dropped before the sides are joined.
            while (leftSide.Count >= 2 && leftSide[0].Y == leftSide[1].Y)
                leftSide.RemoveAt(0);
            int rs = rightSide.Count - 1;
            while (rightSide.Count >= 2 && rightSide[rs].Y == rightSide[rs - 1].Y)
                --rs;
            // ii. join the two sides together

            for (int ri = 0; ri <= rs; ++ri)
                leftSide.Add(rightSide[ri]);
            shape = leftSide;

            // return the index at the break (if there's a break)
            return (manningError >= 0) ? null : maxFlowIndex;
        }

        /// <summary>
        /// Setting this raises CutFillRatio and CutFillRatioDisplay too, since both are computed
        /// from it. It is not serialized, so clones start at 0.
        /// </summary>
        [JsonIgnore]
        public double PrevailingSlope
        {
            get => _prevailingSlope;
            set => setValue(ref _prevailingSlope, value, nameof(PrevailingSlope), nameof(CutFillRatio), nameof(CutFillRatioDisplay));
        }
        [JsonIgnore]
        public double? CutFillRatio => EstimateCutFillRatio();

        [JsonIgnore]
        public string CutFillRatioDisplay
        {
            get
            {
                var ratio = CutFillRatio;
                // Null gives an empty string. NaN (0/0) reads as no change, infinity as cut only,
                // and 1e-8 or less as fill only; any other value is shown with a tilde and two
                // decimals, so 0.456 shows ~0.46.
                return (ratio != null) ? $"{Translation._("This section cut/fill")}: {(double.IsNaN(ratio.Value) ? Translation._("No change") : (double.IsInfinity(ratio.Value) ? Translation._("Cut only") : (ratio.Value <= 0.00000001 ? Translation._("Fill only") : "~" + ratio.Value.ToString("F2"))))}" : string.Empty;
            }
        }

        /// <summary>
        /// Cached value for drawing.
        /// </summary>
        [JsonIgnore]
        public string WaterAnnotation
        {
            get => _waterAnnotation;
            set => setValue(ref _waterAnnotation, value, nameof(WaterAnnotation));
        }

        /// <summary>
        /// Cached value for drawing. Slope-aligned locations mapping the complete calculated levels and contours of the right side of the section. 
        /// </summary>
        [JsonIgnore]
        public List<List<Point>> WaterShapes
        {
            get { return _waterShape; }
            set { setValue(ref _waterShape, value, nameof(WaterShapes)); }
        }

        /// <summary>
        /// Cached value for drawing. Slope-aligned locations mapping the complete calculated levels and contours of the right side of the section. 
        /// </summary>
        [JsonIgnore]
        public List<List<Point>> BreachShapes
        {
            get { return _breachShapes; }
            set { setValue(ref _breachShapes, value, nameof(BreachShapes)); }
        }

        [JsonIgnore]
        public bool ErodesSection
        {
            get { return _erodesSection; }
            set { setValue(ref _erodesSection, value, nameof(ErodesSection)); }
        }

        [JsonIgnore]
        public double CapacityM3PerHour
        {
            get { return _capacityM3PerHour; }
            set { setValue(ref _capacityM3PerHour, value, nameof(CapacityM3PerHour)); }
        }

        [JsonIgnore]
        public double AreaCapacityM2PerHour
        {
            get { return _areaCapacityM2PerHour; }
            set { setValue(ref _areaCapacityM2PerHour, value, nameof(AreaCapacityM2PerHour)); }
        }
        [JsonIgnore]
        public double AreaIncomingM2
        {
            get { return _areaIncomingM2; }
            set { setValue(ref _areaIncomingM2, value, nameof(AreaIncomingM2)); }
        }
        [JsonIgnore]
        public double FlowIncomingM3PerHour
        {
            get { return _flowIncomingM3PerHour; }
            set { setValue(ref _flowIncomingM3PerHour, value, nameof(FlowIncomingM3PerHour)); }
        }
        [JsonIgnore]
        public double FlowVelocityMetersPerSecond
        {
            get { return _flowVelocityMetersPerSecond; }
            set { setValue(ref _flowVelocityMetersPerSecond, value, nameof(FlowVelocityMetersPerSecond)); }
        }

        /// <summary>
        /// This gets the Z value at the bottom of the water.
        /// </summary>
        [JsonIgnore]
        public double ElevationMin
        {
            get { return _elevationMin; }
            set { setValue(ref _elevationMin, value, nameof(ElevationMin)); }
        }
        /// <summary>
        /// This gets the Z value of the hydraulically calculated water quantity depth.
        /// </summary>
        [JsonIgnore]
        public double ElevationMid
        {
            get { return _elevationMid; }
            set { setValue(ref _elevationMid, value, nameof(ElevationMid)); }
        }
        /// <summary>
        /// This gets the Z value at the highest depth of the water.  (This doesn't cap out like min & mid.)
        /// </summary>
        [JsonIgnore]
        public double ElevationMax
        {
            get { return _elevationMax; }
            set { setValue(ref _elevationMax, value, nameof(ElevationMax)); }
        }
        [JsonIgnore]
        public double? ReferenceElevation
        {
            get { return _referenceElevation; }
            set { setValue(ref _referenceElevation, value, nameof(ReferenceElevation)); }
        }

        [JsonIgnore]
        public double EffectiveWaterSlopeFraction
        {
            get { return _effectiveWaterSlopeFraction; }
            set { setValue(ref _effectiveWaterSlopeFraction, value, nameof(EffectiveWaterSlopeFraction)); }
        }

        /// <summary>
        /// The first item returned is flowRate / velocity, and the second is (√slope / (n ·
        /// velocity))^1.5 times that area. For a flow of 2, a velocity of 1, a slope of 0.01 and n
        /// = 0.02, they are 2 and about 22.36.
        /// </summary>
        public static (double width, double designArea) SizeForFlowAndVelocity(double flowRate, double velocity, double slope, double nMannings)
        {
            var designArea = flowRate / velocity;

            var flowAreaConstantB = Math.Sqrt(Math.Sqrt(slope) / (nMannings * velocity));
            flowAreaConstantB *= flowAreaConstantB * flowAreaConstantB * designArea; // raise to the 3rd

            return (designArea, flowAreaConstantB);
        }

        /// <summary>
        /// For a trapezoid with base w, depth h and side slopes a and b given as rise over run, A =
        /// w·h + c·h² and P = w + d·h. Substituting w = P − d·h gives (c − d)h² + P·h − A = 0. A
        /// negative discriminant returns false with NaN outputs. With a = b = 1, A = 3 and P ≈
        /// 4.828, the result is depth 1 and width 2.
        /// </summary>
        public static bool SizeForHydraulics(double crossSectionArea, double wettedPerimeter, double leftSlope, double rightSlope, out double designWidth, out double designDepth)
        {
            designWidth = double.NaN;
            designDepth = double.NaN;

            var f_A = crossSectionArea;
            var g_P = wettedPerimeter;
            var a = leftSlope;
            var b = rightSlope;
            var c = 0.5 * (1 / a + 1 / b);
            var d = Math.Sqrt(1 + 1 / (a * a)) + Math.Sqrt(1 + 1 / (b * b));

            var x = g_P * g_P + 4 * (c - d) * f_A;
            var valid = x >= 0;
            if (valid)
            {
                designDepth = 0.5 * (-g_P + Math.Sqrt(x)) / (c - d);
                designWidth = g_P - d * designDepth;
            }
            return valid;
        }

        /// <summary>
        /// Solves c·h² + w·h − A = 0 for the positive root; with slopes of 1, a width of 2 and an
        /// area of 3, c is 1 and the depth is 1.
        /// </summary>
        public static double RecalculateDepth(double crossSectionArea, double leftSlope, double rightSlope, double designWidth)
        {
            var f_A = crossSectionArea;
            var a = leftSlope;
            var b = rightSlope;
            var c = 0.5 * (1 / a + 1 / b);

            return 0.5 * (-designWidth + Math.Sqrt(designWidth * designWidth + 4 * c * f_A)) / c;
        }
        /// <summary>
        /// Reuses the depth from RecalculateDepth, then takes A / P, the hydraulic radius, which is
        /// held in the variable named velocity. Manning's equation rearranged gives slope = (n ·
        /// maxVelocity / R^(2/3))². With A = 3, P ≈ 4.828, n = 0.02 and a max velocity of 1.5, this
        /// is about 0.0017.
        /// </summary>
        public static (double height, double slope) RecalculateDepthAndSlope(double crossSectionArea, double designWidth, double flowRate, double maxVelocity, double nMannings, double leftSlope, double rightSlope)
        {
            var height = RecalculateDepth(crossSectionArea, leftSlope, rightSlope, designWidth);

            var a = leftSlope;
            var b = rightSlope;
            var d = Math.Sqrt(1 + 1 / (a * a)) + Math.Sqrt(1 + 1 / (b * b));

            var g_P = designWidth + d * height;

            var velocity = crossSectionArea / g_P;

            var slope = nMannings * maxVelocity * Math.Pow(velocity, -2.0 / 3.0);
            slope *= slope;

            return (height, slope);
        }

        public void RecalculateHydraulicsAnnotations(double rainfallMetersPerHour, double manningsRoughness, double maxFlowVelocityMetersPerSecond, double accumulatedArea, double maxStepMeters = 0.05)
        {
            AreaIncomingM2 = accumulatedArea;
            // Rainfall in meters per hour times area in square meters gives cubic meters per hour:
            // 0.05 × 200 = 10 m³/h, or about 0.00278 m³/s.
            FlowIncomingM3PerHour = rainfallMetersPerHour * accumulatedArea;
            var m3PerSecond = FlowIncomingM3PerHour / 3600;
            // Velocity = flowrate / crossSectionArea = flowrate / f(flowRate)

            if (Math.Abs(EffectiveWaterSlopeFraction) < 0.000001)
            {
                // A near-zero slope would divide by almost nothing below. Only the annotation and
                // held shapes are reset here; breach shapes and the stale flag are left as they
                // were.
                WaterAnnotation = "NO FLOW\nTOO FLAT";
                WaterShapes = null;
                return;
            }

            var effectiveWaterSlopeSqrt = Math.Sqrt(Math.Abs(EffectiveWaterSlopeFraction));
            // Cubing the square root gives (Q · n / √S)^1.5, the constant used in
            // fillAndRecordShape's Manning test.
            var flowConstantB = Math.Sqrt(m3PerSecond * manningsRoughness / effectiveWaterSlopeSqrt);
            flowConstantB *= flowConstantB * flowConstantB;

            var result = calculateWaterFlowSections(flowConstantB, out var heldWater, out var breachedWater, maxStepMeters);
            var geometry = result.geometry;
            // Despite its name, this holds the height at which the water held, or null if every
            // pool breached.
            var breachIndex = result.validFlowHeight;
            if (geometry != null)
            {
                // Capacity uses the whole geometry at its top height, and dividing by the rainfall
                // gives the catchment area that capacity could serve.
                var (A, P) = geometry.GetGeometryAt(geometry.MaxH);
                var R = A / P;

                var s = ReferenceElevation ?? 0;
                ElevationMin = s + geometry.MinH;
                // The mid elevation is the held height when there is one, otherwise the top; all
                // three are offset by the reference elevation, or by 0 when it is null.
                ElevationMid = s + (breachIndex ?? geometry.MaxH);
                ElevationMax = s + geometry.MaxH;

                var flowRate = A * Math.Pow(R, 2.0 / 3.0) * effectiveWaterSlopeSqrt / manningsRoughness;
                CapacityM3PerHour = flowRate * 3600;
                AreaCapacityM2PerHour = CapacityM3PerHour / rainfallMetersPerHour;

                string annotation;
                // For held water, the velocity comes from the section at the held height. The
                // percentage shows where that height sits between bottom and top: bottom 0, top
                // 0.5 and held 0.2 give 40%.
                if (breachIndex != null && heldWater.Count > 0 && geometry is ManningGeometry geo)
                {
                    var (a, p) = geo.GetGeometryAt(breachIndex.Value);
                    var r = a / p;
                    var velocity = Math.Pow(r, 2.0 / 3.0) * effectiveWaterSlopeSqrt / manningsRoughness;
                    FlowVelocityMetersPerSecond = velocity;
                    annotation = "Holds";
                    if (geo.MaxH > geo.MinH)
                    {
                        annotation += $" ({(100 * (breachIndex.Value - geo.MinH) / (geo.MaxH - geo.MinH)):F0}%)";
                        if (velocity > maxFlowVelocityMetersPerSecond)
                            annotation += "\n may erode";
                    }
                    else if (velocity > maxFlowVelocityMetersPerSecond)
                        annotation += " may\n   erode";
                }
                else
                {
                    // For a breach, the velocity is capacity over area, and the percentage is
                    // incoming over capacity: 10 m³/h into a 5 m³/h section shows 200%.
                    FlowVelocityMetersPerSecond = flowRate / A;
                    annotation = "Breach";
                    if (flowRate > 0)
                        annotation += $" ({(100 * FlowIncomingM3PerHour / (flowRate * 3600)):F0}%)";
                }
                WaterAnnotation = annotation;
                // The erosion flag uses ≥, while the annotation text above adds its note only when
                // the velocity is strictly greater.
                ErodesSection = FlowVelocityMetersPerSecond >= maxFlowVelocityMetersPerSecond;
            }
            else
            {
                // reset the calculated hydraulic values
                WaterAnnotation = string.Empty;
                ErodesSection = false;
            }

            // this is being performed last so the bindings aren't updated until all other values are set.
            WaterShapes = heldWater;
            BreachShapes = breachedWater;
            // Cleared only after a full calculation; the too-flat early return leaves the flag as
            // it was.
            staleWaterSolution = false;
        }

        /// <summary>
        /// Finds the first index from fromOrAfter whose next sample is higher, where water would
        /// start pooling. For heights 3, 2, 1, 1, 2 this is index 3, the last sample of the flat
        /// bottom. If there is none, lowIndex is the sample count and the result is false.
        /// </summary>
        private static bool hasLowPoint(List<Point> sampledProfile, int fromOrAfter, out int lowIndex)
        {
            bool hasLowPoint = false;
            lowIndex = sampledProfile.Count;
            for (int i = fromOrAfter; i < sampledProfile.Count - 1; ++i)
            {
                var y = sampledProfile[i].Y;
                var nextY = sampledProfile[i + 1].Y;
                if (y < nextY)
                {
                    hasLowPoint = true;
                    lowIndex = i;
                    break;
                }
                y = nextY;
            }
            return hasLowPoint;
        }

        /// <remarks><see cref="Validate"/> must be called beforehand.</remarks>
        public List<Point> GetLinearRepresentation(double maxStepMeters = 0.05, bool keepItSimple = false)
        {
            // Builds a polyline from the left batter's ground meeting point, through every node
            // with intermediate samples, to the right meeting point. Consecutive duplicate points
            // are dropped, and with keepItSimple only segments with non-straight right curves are
            // subdivided.
            List<Point> subPoints = new List<Point>();
            void addAfterIntermediatePoints(Point firstPt, Point nextPt, bool splitCurve)
            {
                // Segments are split only when the gap exceeds maxStepMeters in X or Y. A vertical
                // step is split evenly in Y: a rise of 0.12 with a 0.05 step gives 3 divisions.
                // Other segments get at least 3 divisions in X, with heights read back through
                // GetElevation, and samples that yield no height are skipped.
                if (splitCurve && (System.Math.Abs(firstPt.Y - nextPt.Y) > maxStepMeters || System.Math.Abs(firstPt.X - nextPt.X) > maxStepMeters))
                {
                    if (System.Math.Abs(firstPt.X - nextPt.X) < 1e-7)
                    {
                        int divisions = (int)System.Math.Ceiling(System.Math.Abs(nextPt.Y - firstPt.Y) / maxStepMeters);
                        var dy = (nextPt.Y - firstPt.Y) / divisions;
                        var dx = (nextPt.X - firstPt.X) / divisions;
                        for (int j = 1; j < divisions; ++j)
                            addSubPointNoDuplicates(new Point(firstPt.X + j * dx, firstPt.Y + j * dy));
                    }
                    else
                    {
                        int divisions = System.Math.Max(3, (int)System.Math.Ceiling(System.Math.Abs(nextPt.X - firstPt.X) / maxStepMeters));
                        var dx = (nextPt.X - firstPt.X) / divisions;
                        for (int j = 1; j < divisions; ++j)
                        {
                            var x = firstPt.X + j * dx;
                            var (literal, slope, batter) = GetElevation(0, x);
                            if (literal.HasValue || slope.HasValue)
                                addSubPointNoDuplicates(new Point(x, (literal ?? slope).Value));
                        }
                    }
                }
                addSubPointNoDuplicates(nextPt);
            }
            void addSubPointNoDuplicates(Point pt)
            {
                // Compares against the last point, which always exists because the left meeting
                // point is added before any call.
                if (subPoints.Last().X != pt.X
                    || subPoints.Last().Y != pt.Y)
                    subPoints.Add(pt);
            }

            // With no nodes, this is the default point and the left batter is not used.
            var batterLeft = getWhereLeftBatterMeetsPrevailing();
            subPoints.Add(batterLeft);
            if (Nodes.CountIsGreaterOrEqualTo(1))
            {
                SweepNode prevNode = Nodes[0];
                addAfterIntermediatePoints(batterLeft, prevNode.Location, false);
                for (int i = 1; i < Nodes.Count; ++i)
                {
                    var currentNode = Nodes[i];
                    bool splitCurve = keepItSimple ? !(prevNode.CurveRight is StraightCurve): true;
                    addAfterIntermediatePoints(prevNode.Location, currentNode.Location, splitCurve);

                    prevNode = currentNode;
                }
            }
            // The last hop to the right meeting point is never subdivided. That lookup throws when
            // there are no nodes.
            addAfterIntermediatePoints(subPoints.Last(), getWhereRightBatterMeetsPrevailing(), false);

            return subPoints;
        }

        /// <summary>
        /// Determines the elevation of the lowest low point of the channel.
        /// </summary>
        public double? GetLowestChannelOffset(double maxStepMeters = 0.05)
        {
            // Samples with every segment split and reverses when the prevailing slope is negative,
            // matching the order the flow calculation uses.
            var sampledProfile = GetLinearRepresentation(maxStepMeters, keepItSimple: false);
            if (PrevailingSlope < 0)
                sampledProfile.Reverse();

            int lowNode_index = -1;
            double lowValue = double.MaxValue;
            if (sampledProfile.Count > 0)
            {
                int i0 = 0;
                // Visits each low point by restarting one past the last; the strict comparison
                // keeps the first of equally low points. The result is null when the samples never
                // rise again.
                while (hasLowPoint(sampledProfile, i0, out int i_low))
                {
                    var value = sampledProfile[i_low].Y;
                    if (value < lowValue)
                    {
                        lowNode_index = i_low;
                        lowValue = value;
                    }
                    i0 = i_low + 1;
                }
            }

            return (lowNode_index < 0 ? null : (double?)sampledProfile[lowNode_index].Y);
        }

        /// <summary>
        /// The default meeting point sits on the ground line directly at the first node's X. It
        /// stays there when the batter is missing, its angle is ±90° or beyond, or its line never
        /// reaches the ground going left. With no nodes, the default point is returned.
        /// </summary>
        internal Point getWhereLeftBatterMeetsPrevailing()
        {
            Point leftPrevail;
            if (Nodes != null && Nodes.Count > 0)
            {
                Point baseLoc = Nodes.First().Location;
                double prevailSlope = -0.01 * PrevailingSlope;
                double prevailElevation = prevailSlope * baseLoc.X;
                leftPrevail = new Point(baseLoc.X, prevailElevation);

                // Note: Profile curves are generally facing southeast (or southwest if you're thinking of them in map space) towards profile node zero
                if (BatterLeft != null)
                {
                    // A node at or above the ground line tries fill first. With ground 0, node
                    // (-2, 1) and fill -45°, the slope is 1 and the meeting point is (-3, 0). A
                    // node exactly on the ground line whose fill angle is ±90° or beyond falls
                    // through to the cut branch.
                    if (baseLoc.Y >= prevailElevation && BatterLeft.Fill > -90)
                    {
                        // filling towards left batter
                        var lateralSlope = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Fill));
                        if (lateralSlope > prevailSlope)
                        {
                            // Using the linear solution:
                            //  y = lateral_slope * (x - baseX) + batterY
                            //  y = prevail_slope * x;
                            // Solve for x:
                            // lateral_slope * (x - baseX) + batterY = prevail_slope * x;
                            // (x - baseX) = (prevail_slope * x - batterY)/lateral_slope;
                            // x = (prevail_slope * x - batterY)/lateral_slope + baseX;
                            // x - (prevail_slope * x)/lateral_slope = -batterY/lateral_slope + baseX;
                            // x( 1 - prevail_slope/lateral_slope ) = (-batterY + baseX * lateral_slope)/lateral_slope;
                            // x = (-batterY + baseX * lateral_slope)/(lateral_slope - prevail_slope);
                            // x = (batterY - baseX * lateral_slope)/(prevail_slope - lateral_slope);
                            leftPrevail.X = (baseLoc.Y - lateralSlope * baseLoc.X) / (prevailSlope - lateralSlope);
                            leftPrevail.Y = prevailSlope * leftPrevail.X;
                        }
                    }
                    else if (baseLoc.Y <= prevailElevation && BatterLeft.Cut < 90)
                    {
                        //cutting into left batter
                        var lateralSlope = -Math.Tan(GeoCalcs.Deg2Rad(BatterLeft.Cut));
                        // Cut needs the batter to climb leftward faster than the ground. With
                        // ground 0, node (-2, -1) and cut 45°, the slope is -1 and the meeting
                        // point is (-3, 0).
                        if (lateralSlope < prevailSlope)
                        {
                            leftPrevail.X = (baseLoc.Y - lateralSlope * baseLoc.X) / (prevailSlope - lateralSlope);
                            leftPrevail.Y = prevailSlope * leftPrevail.X;
                        }
                    }
                }
            }
            else
                leftPrevail = default;
            return leftPrevail;
        }

        /// <summary>
        /// This mirrors the left search with the tangent's sign flipped. With ground 0, node (2,
        /// -1) and cut 45°, the meeting point is (3, 0). Unlike the left search, it throws when
        /// there are no nodes.
        /// </summary>
        internal Point getWhereRightBatterMeetsPrevailing()
        {
            Point rightPrevail;
            if (Nodes != null && Nodes.Count > 0)
            {
                var rightmost = Nodes.Last().Location;
                double prevailSlope = -0.01 * PrevailingSlope;
                double prevailElevation = prevailSlope * rightmost.X;
                rightPrevail = new Point(rightmost.X, prevailElevation);
                if (BatterRight != null)
                {
                    if (rightmost.Y >= prevailElevation && BatterRight.Fill > -90)
                    {
                        // filling towards right batter
                        var lateralSlope = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Fill));
                        if (lateralSlope < prevailSlope)
                        {
                            rightPrevail.X = (rightmost.Y - lateralSlope * rightmost.X) / (prevailSlope - lateralSlope);
                            rightPrevail.Y = prevailSlope * rightPrevail.X;
                        }
                    }
                    else if (rightmost.Y <= prevailElevation && BatterRight.Cut < 90)
                    {
                        //cutting into right batter
                        var lateralSlope = Math.Tan(GeoCalcs.Deg2Rad(BatterRight.Cut));
                        if (lateralSlope > prevailSlope)
                        {
                            rightPrevail.X = (rightmost.Y - lateralSlope * rightmost.X) / (prevailSlope - lateralSlope);
                            rightPrevail.Y = prevailSlope * rightPrevail.X;
                        }
                    }

                }

            }
            else
                throw new NullReferenceException("Cannot determine meeting location of batter without a node.");
            return rightPrevail;
        }
    }
}
