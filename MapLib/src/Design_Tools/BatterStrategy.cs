/*
 * Models the vertical profile of a sweep as curve segments between pairs of SweepNodes, plus the
 * cut and fill batter that extends beyond it. Each ISweepCurve links a left and a right node and
 * answers GetElevation for an x between their X values. It can also Split itself by inserting a
 * new node and pointing both parents at two new curves of the same kind. StraightCurve
 * interpolates between its nodes, while BezierCurveConstrained shapes its segment with two handles
 * stored as offsets from their parent nodes. SweepBatter holds cut and fill angles and length
 * limits, and turns a distance from the line into cut and fill elevations.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Converters;
using System;
using JsonSubTypes;
using System.ComponentModel.DataAnnotations;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Deserialization picks BezierCurveConstrained when the JSON object has a HandleLeft property
    /// and falls back to StraightCurve otherwise.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes))]
    [JsonSubtypes.KnownSubTypeWithProperty(typeof(BezierCurveConstrained), "HandleLeft")]
    [JsonSubtypes.FallBackSubType(typeof(StraightCurve))]
    public abstract class ISweepCurve : NotifyPropertyChangedRecursive, System.IEquatable<ISweepCurve>
    {
        /// <summary>
        /// Parent links are excluded from JSON, so a deserialized curve has null parents until they
        /// are assigned again; IsValid, ToProportional, GetHashCode and ReplaceWith all dereference
        /// them.
        /// </summary>
        [JsonIgnore]
        public SweepNode ParentLeft
        {
            get => _parentLeft;
            set => setValue(ref _parentLeft, value);
        }
        SweepNode _parentLeft;
        [JsonIgnore]
        public SweepNode ParentRight
        {
            get => _parentRight;
            set => setValue(ref _parentRight, value);
        }
        SweepNode _parentRight;

        public abstract double GetElevation(double x);

        /// <summary>
        /// Moves this curve's parents onto curve and links both nodes to it. The left node is
        /// deactivated on its right side around the swap, and its CurveRight assignment runs with
        /// property-change events suppressed, while the right node's CurveLeft assignment does not.
        /// Both parents must be non-null. Returns the argument.
        /// </summary>
        public T ReplaceWith<T>(T curve) where T : ISweepCurve
        {
            curve.ParentLeft = ParentLeft;
            curve.ParentRight = ParentRight;
            curve.ParentLeft.DeactivateRight();
            using (curve.ParentLeft.SuppressPropertyChangeEvents())
            {
                curve.ParentLeft.CurveRight = curve;
            }
            curve.ParentRight.CurveLeft = curve;
            curve.ParentLeft.ActivateRight();
            return curve;
        }

        public abstract SweepNode Split(double x);

        /// <summary>
        /// Inclusive at both ends, so an x equal to either parent's X is accepted.
        /// </summary>
        protected bool IsValid(double x)
        {
            return ParentLeft.X <= x && ParentRight.X >= x;
        }

        /// <summary>
        /// Maps x to a 0..1 position along the segment. Example: parents at X 10 and 30 with x 15
        /// give (15 - 10) / 20 = 0.25; an x at the left X returns 0 without dividing.
        /// </summary>
        protected double ToProportional(double x)
        {
            return ParentLeft.Location.X == x ? 0 : (x - ParentLeft.X) / (ParentRight.Location - ParentLeft.Location).X;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ISweepCurve);
        }

        /// <summary>
        /// Two curves are equal when they have the same runtime type and parents at the same
        /// locations, whatever their shape; null parents compare as null locations.
        /// </summary>
        public bool Equals(ISweepCurve other)
        {
            return other != null &&
                   GetType().Equals(other?.GetType()) &&
                   ParentLeft?.Location == other.ParentLeft?.Location &&
                   ParentRight?.Location == other.ParentRight?.Location;
        }

        /// <summary>
        /// Mixes the type with both parent locations to match Equals, but unlike Equals it needs
        /// both parents set.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1080728699;
            hashCode = hashCode * -1521134295 + EqualityComparer<Type>.Default.GetHashCode(GetType());
            hashCode = hashCode * -1521134295 + EqualityComparer<Point>.Default.GetHashCode(ParentLeft.Location);
            hashCode = hashCode * -1521134295 + EqualityComparer<Point>.Default.GetHashCode(ParentRight.Location);
            return hashCode;
        }

        /// <summary>
        /// EqualityComparer.Default handles null operands itself, so comparing against null never
        /// calls Equals on a null reference.
        /// </summary>
        public static bool operator ==(ISweepCurve left, ISweepCurve right)
        {
            return EqualityComparer<ISweepCurve>.Default.Equals(left, right);
        }

        public static bool operator !=(ISweepCurve left, ISweepCurve right)
        {
            return !(left == right);
        }
    }

    public class StraightCurve : ISweepCurve
    {
        public StraightCurve()
        {
        }

        /// <summary>
        /// Always reads null and discards writes; a straight curve has no handles.
        /// </summary>
        [JsonIgnore]
        public double? HandleLeftSlope 
        { 
            get
            {
                return null; 
            }
            set
            {
            }
        }
        [JsonIgnore]
        public double? HandleRightSlope 
        { 
            get
            {
                return null; 
            }
            set
            {
            }
        }

        /// <summary>
        /// Links itself into whichever parent nodes are given: as the right curve of the left node
        /// and as the left curve of the right node.
        /// </summary>
        public StraightCurve(SweepNode parentLeft, SweepNode parentRight) : this()
        {
            ParentLeft = parentLeft;
            ParentRight = parentRight;
            if (null != ParentLeft)
            {
                ParentLeft.CurveRight = this;
            }

            if (null != ParentRight)
            {
                ParentRight.CurveLeft = this;
            }
        }

        public override double GetElevation(double x)
        {
            if (!IsValid(x))
            {
                throw new System.ArgumentException("x", $"X ({x}) must be between {ParentLeft.X} and {ParentRight.X}");
            }
            // When both parents share an X the segment is vertical; IsValid has then pinned x to
            // that X, and the higher of the two Ys is returned.
            return ParentLeft.X == ParentRight.X ? System.Math.Max(ParentLeft.Y, ParentRight.Y) : PolyLineUtils.Interpolate(ParentLeft.Location, ParentRight.Location, ToProportional(x)).Y;
        }

        /// <summary>
        /// Places a node on the straight line at x and replaces this curve with two new
        /// StraightCurves. The new node's curve links are set before the parents are pointed at
        /// them, and afterwards neither parent refers to this curve.
        /// </summary>
        public override SweepNode Split(double x)
        {
            if (!IsValid(x))
            {
                throw new System.ArgumentException("x", $"X must be between {ParentLeft.X} and {ParentRight.X}");
            }
            SweepNode splitNode = new SweepNode()
            {
                Location = PolyLineUtils.Interpolate(ParentLeft.Location, ParentRight.Location, ToProportional(x))
            };

            splitNode.CurveLeft = new StraightCurve() { ParentLeft = ParentLeft, ParentRight = splitNode };
            splitNode.CurveRight = new StraightCurve() { ParentLeft = splitNode, ParentRight = ParentRight };
            ParentLeft.CurveRight = splitNode.CurveLeft;
            ParentRight.CurveLeft = splitNode.CurveRight;
            return splitNode;
        }
    }

    public class BezierCurveConstrained : ISweepCurve, System.IEquatable<BezierCurveConstrained>
    {
        /// <summary>
        /// Offsets of the handles from their parent nodes' locations, or absolute positions while
        /// that parent is null.
        /// </summary>
        private Vector _handleRight;
        private Vector _handleLeft;

        public BezierCurveConstrained() { }
        public BezierCurveConstrained(SweepNode parentLeft, SweepNode parentRight) : this()
        {
            ParentLeft = parentLeft;
            ParentRight = parentRight;
            if (ParentLeft != null && ParentRight != null)
            {
                // The handles start on the straight chord between the nodes, at one third and two
                // thirds of the way along.
                HandleLeft = PolyLineUtils.Interpolate(parentLeft.Location, parentRight.Location, 1 / 3.0);
                HandleRight = PolyLineUtils.Interpolate(parentLeft.Location, parentRight.Location, 2 / 3.0);
            }
        }

        /// <summary>
        /// Takes only the parent nodes of the replaced curve and does not link them back to the new
        /// curve; ReplaceWith does that.
        /// </summary>
        public BezierCurveConstrained(ISweepCurve replacing) : this(replacing?.ParentLeft, replacing?.ParentRight) { }

        /// <summary>
        /// Get/Set the relative location from the link before - If none, it is the absolute 
        /// location instead
        /// </summary>
        public Point HandleLeft
        {
            get
            {
                // The absolute position is rebuilt from the stored offset on every read, so moving
                // ParentLeft moves the handle with it.
                return ParentLeft == null ? _handleLeft.ToPoint() : ParentLeft.Location + _handleLeft;
            }
            set
            {
                // Converts the absolute point into an offset from ParentLeft. A value stored while
                // ParentLeft was null is kept as absolute and is read as an offset once a parent
                // is assigned.
                setValue(ref _handleLeft, ParentLeft == null ? value.ToVector() : value - ParentLeft.Location, nameof(HandleLeft), nameof(HandleLeftSlope), nameof(HandleDeltaLeft)); ;
            }
        }

        /// <summary>
        /// Get/Set the relative location from the link after - If none, it is the absolute 
        /// location instead
        /// </summary>
        public Point HandleRight
        {
            get
            {
                return ParentRight == null ? _handleRight.ToPoint() : ParentRight.Location + _handleRight;
            }
            set
            {
                setValue(ref _handleRight, ParentRight == null ? value.ToVector() : value - ParentRight.Location, nameof(HandleRight), nameof(HandleRightSlope), nameof(HandleDeltaRight));
            }
        }

        /// <summary>
        /// Raw offset in the same backing field as HandleLeft; setting it signals HandleLeft but
        /// not HandleLeftSlope.
        /// </summary>
        public Vector HandleDeltaLeft
        {
            get
            {
                return _handleLeft;
            }
            set
            {
                setValue(ref _handleLeft, value, nameof(HandleDeltaLeft), nameof(HandleLeft));
            }
        }

        public Vector HandleDeltaRight
        {
            get
            {
                return _handleRight;
            }
            set
            {
                setValue(ref _handleRight, value, nameof(HandleDeltaRight), nameof(HandleRight));
            }
        }

        /// <summary>
        /// The getter negates the grade of the vector from the handle to its node. The setter keeps
        /// the handle's distance from the node and only changes its direction, passing true as the
        /// third GradeToVector argument, which the right side omits. Without ParentLeft the setter
        /// does nothing.
        /// </summary>
        [JsonIgnore]
        public double HandleLeftSlope { get { return -UnitConversions.VectorToGrade(_leftVector); } 
            set 
            { 
                if(ParentLeft != null)
                {
                    HandleLeft = ParentLeft.Location + UnitConversions.GradeToVector(value, _leftVector.Length, true);
                }
            } 
        }

        /// <summary>
        /// The actual vector (center of handle to parent center)
        /// </summary>
        Vector _leftVector { get => ParentLeft != null ? ParentLeft.Location - HandleLeft : new Vector(1, 0); }

        [JsonIgnore]
        public double HandleRightSlope
        {
            // Mirrors HandleLeftSlope for the right handle, measured from the handle to
            // ParentRight.
            get { return -UnitConversions.VectorToGrade(_rightVector); }
            set
            {
                if (ParentRight != null)
                {
                    HandleRight = ParentRight.Location + UnitConversions.GradeToVector(value, _rightVector.Length);
                }
            }
        }
            
        /// <summary>
        /// The actual vector (center of handle to parent center)
        /// </summary>
        Vector _rightVector { get => ParentRight != null ? ParentRight.Location - HandleRight : new Vector(-1, 0); }

        public override double GetElevation(double x)
        {
            if (!IsValid(x))
            {
                throw new System.ArgumentException("x", $"X must be between {ParentLeft.X} and {ParentRight.X}");
            }
            // Vertical segments return the higher node Y as in StraightCurve. Otherwise the
            // constrained Bezier is evaluated at the proportional position, using both handles as
            // absolute points.
            return ParentLeft.X == ParentRight.X ? System.Math.Max(ParentLeft.Y, ParentRight.Y) : Bezier.FindOnConstrained(ParentLeft.Location, HandleLeft, HandleRight, ParentRight.Location, ToProportional(x)).Y;
        }

        public override SweepNode Split(double x)
        {
            if (!IsValid(x))
            {
                throw new System.ArgumentException("x", $"X must be between {ParentLeft.X} and {ParentRight.X}");
            }
            (Point mid, Point midHandleBefore, Point midHandleAfter) = Bezier.SplitBezierConstrainedHandles(ParentLeft.Location, HandleLeft, HandleRight, ParentRight.Location, x, (1 / 3.0) * (ParentLeft.Location - ParentRight.Location).Length);
            // The split call above receives x itself and a handle length of one third of the
            // distance between the parents; its results give the new node and the inner handles of
            // the two halves.
            SweepNode splitNode = new SweepNode()
            {
                Location = mid
            };
            // Object initializers assign the parents before the handles, which matters because the
            // handle setters convert absolute points into offsets from whichever parent is set at
            // that moment. The outer handles keep this curve's absolute positions.
            splitNode.CurveLeft = new BezierCurveConstrained() { ParentLeft = ParentLeft, ParentRight = splitNode, HandleLeft = HandleLeft, HandleRight = midHandleBefore };
            splitNode.CurveRight = new BezierCurveConstrained() { ParentLeft = splitNode, ParentRight = ParentRight, HandleLeft = midHandleAfter, HandleRight = HandleRight };
            ParentLeft.CurveRight = splitNode.CurveLeft;
            ParentRight.CurveLeft = splitNode.CurveRight;
            return splitNode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BezierCurveConstrained);
        }

        /// <summary>
        /// Compares only the absolute handle positions.
        /// </summary>
        public bool Equals(BezierCurveConstrained other)
        {
            return other != null &&
                   HandleLeft.Equals(other.HandleLeft) &&
                   HandleRight.Equals(other.HandleRight);
        }

        /// <summary>
        /// Hash built from the same two handle positions that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -338585423;
            hashCode = hashCode * -1521134295 + HandleLeft.GetHashCode();
            hashCode = hashCode * -1521134295 + HandleRight.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(BezierCurveConstrained left, BezierCurveConstrained right)
        {
            return EqualityComparer<BezierCurveConstrained>.Default.Equals(left, right);
        }

        public static bool operator !=(BezierCurveConstrained left, BezierCurveConstrained right)
        {
            return !(left == right);
        }
    }

    public class SweepBatter : NotifyPropertyChangedRecursive
    {
        private double _minLength;

        /// <summary>
        /// Cut is an angle in degrees, from 0 to 90, that rises away from the anchor; setting it
        /// also signals CutGradePercentage and MinLengthCut.
        /// </summary>
        [Range(0, 90)]
        public double Cut { 
            get { return _cut; }
            set {setValue(ref _cut, value, nameof(Cut), nameof(CutGradePercentage), nameof(MinLengthCut)); }
        }

        [JsonIgnore]
        public double CutGradePercentage
        { 
            // Percentage grade derived from Cut with its sign flipped. Example: Cut 45 gives 100 *
            // tan(-45°) = -100, and setting -100 gives Cut = -atan(-1) = 45.
            get { return 100 * System.Math.Tan(UnitConversions.Deg2Rad(-Cut)); } 
            set { setValue(ref _cutGradePercentage, value, nameof(CutGradePercentage)); Cut = -UnitConversions.Rad2Deg(System.Math.Atan(.01 * value)); } 
        }

        [Range(-90, 0)]
        public double Fill { 
            // Fill is a degree angle from -90 to 0 that falls away from the anchor; Fill -45 reads
            // as a FillGradePercentage of 100.
            get { return _fill; } 
            set { setValue(ref _fill, value, nameof(Fill), nameof(FillGradePercentage), nameof(MinLengthFill)); } 
        }

        [JsonIgnore]
        public double FillGradePercentage
        { 
            get { return 100 * System.Math.Tan(UnitConversions.Deg2Rad(-Fill)); } 
            set { setValue(ref _fillGradePercentage, value, nameof(FillGradePercentage)); Fill = -UnitConversions.Rad2Deg(System.Math.Atan(.01 * value)); } 
        }

        [Range(0, double.MaxValue)]
        public double MinLength { get => _minLength; 
            // Clamped into 0..MaxLength. Example: with MaxLength 10, setting 15 stores 10.
            set => setValue(ref _minLength, System.Math.Max(0, System.Math.Min(value, MaxLength)), nameof(MinLength), nameof(MinLengthCut), nameof(MinLengthFill)); }

        [JsonIgnore]
        public double MinLengthCut => !(Cut >= 80) ? MinLength : 0;            
        
        [JsonIgnore]
        public double MinLengthFill => !(Fill <= -80) ? MinLength : 0;

        [Range(0, double.MaxValue)]
        public double MaxLength { 
            get => _maxLength;
            // Never below MinLength or zero. Example: with MinLength 5, setting 3 stores 5.
            // double.MaxValue acts as no limit.
            set => setValue(ref _maxLength, System.Math.Max(0, System.Math.Max(value, MinLength)), nameof(MaxLength)); }

        bool _useMaxLength;
        public bool UseMaxLength
        {
            get => _useMaxLength;
            set
            {
                // Acts only when the flag actually changes. Turning it off makes MaxLength
                // unbounded; turning it on while MaxLength is unbounded starts it at MinLength.
                if(setValue(ref _useMaxLength, value)) 
                {
                    if(!value)
                    {
                        MaxLength = double.MaxValue;
                    } 
                    else
                    {
                        if(MaxLength == double.MaxValue)
                        {
                            MaxLength = MinLength;
                        }
                    }
                }
            }
        }


        public SweepBatter()
        {
        }

        /// <summary>
        /// MinLength is set while MaxLength still holds its unbounded default, so the later maximum
        /// cannot clip it; MaxLength is then raised to at least MinLength. Example: minLength 5
        /// with maxLength 3 ends with both at 5. A finite maxLength also switches UseMaxLength on.
        /// </summary>
        public SweepBatter(double cut = 0, double fill = 0, double minLength = 0, double maxLength = double.MaxValue) : this()
        {
            Cut = cut;
            Fill = fill;
            MinLength = minLength;
            MaxLength = maxLength;
            UseMaxLength = maxLength != double.MaxValue;
        }

        /// <summary>
        /// Reach is MaxLength when the limit is in use, otherwise the larger of 40 and 1.5 times
        /// MinLength. Example: MinLength 30 gives 45, and MinLength 10 gives 40.
        /// </summary>
        public double GetEstimatedReach()
        {
            if(UseMaxLength)
            {
                return MaxLength;
            }
            return System.Math.Max(40, 1.5*MinLength);
        }

        /// <summary>
        /// Rejects NaN or infinite values first, so the unbounded double.MaxValue still passes. It
        /// then rewrites Fill as a non-positive and Cut as a non-negative normalized angle, and
        /// throws ValidationException for anything still outside the ranges or for MaxLength below
        /// MinLength. Fill and Cut may therefore change even when validation succeeds.
        /// </summary>
        public void Validate()
        {
            if(double.IsNaN(Fill) || double.IsInfinity(Fill))
            {
                throw new ValidationException($"The fill batter is an invalid value ({Fill})");
            }
            if (double.IsNaN(Cut) || double.IsInfinity(Cut))
            {
                throw new ValidationException($"The cut batter is an invalid value ({Cut})");
            }
            if (double.IsNaN(MinLength) || double.IsInfinity(MinLength))
            {
                throw new ValidationException($"The min cut length is an invalid value ({MinLength})");
            }
            if (double.IsNaN(MaxLength) || double.IsInfinity(MaxLength))
            {
                throw new ValidationException($"The max cut length batter is an invalid value ({MaxLength})");
            }
            Fill = -System.Math.Abs(AngleCalcs.NormalizeAngleMinus180To180(Fill));
            Cut = System.Math.Abs(AngleCalcs.NormalizeAngleMinus180To180(Cut));
            if (Cut < 0 || Cut > 90)
            {
                throw new ValidationException($"The cut batter is an invalid value");
            }
            if (Fill < -90 || Fill > 0)
            {
                throw new ValidationException($"The fill batter is an invalid value");
            }
            if (MinLength < 0)
            {
                throw new ValidationException($"The min length can't be negative (was {MinLength})");
            }
            if (MaxLength < 0)
            {
                throw new ValidationException($"The max length can't be negative (was {MaxLength})");
            }
            if (MaxLength < MinLength)
            {
                throw new ValidationException($"The max length must be larger than the min length");
            }
        }

        /// <summary>
        /// Always null; a batter has no neighbouring curves.
        /// </summary>
        [JsonIgnore]
        public ISweepCurve CurveLeft { get => null; }
        [JsonIgnore]
        public ISweepCurve CurveRight { get => null; }
        private double _cut = 45, 
            _cutGradePercentage = 100, 
            _fill = -45, 
            _fillGradePercentage = 100, 
            _maxLength = double.MaxValue;

        /// <summary>
        /// Passes MaxLength directly; with UseMaxLength off it is double.MaxValue, so the reach is
        /// unbounded.
        /// </summary>
        public (double? cut, double? fill) GetElevation(double anchorPointElevation, double distanceFromCenterOfLine, Point lastNodeLocation)
        {
            return GetElevation(Cut, Fill, MaxLength, anchorPointElevation, distanceFromCenterOfLine, lastNodeLocation);
        }

        public static (double? cut, double? fill) GetElevation(double cut, double fill, double maxLength, double anchorPointElevation, double distanceFromCenterOfLine, Point lastNodeLocation)
        {
            #region clamp off to one node when at 90 degree profile

            // A vertical cut together with a vertical fill leaves no batter, so both results are
            // null.
            if (cut == 90 && fill == -90)
            {
                return (null, null);
            }
            #endregion

            // Horizontal distance is measured from the last node's X, and that node's Y is an
            // offset added to the anchor elevation. Example: cut 45, fill -45, anchor 100, node at
            // (2, -1) and distance 5 give dist 3, z 99, cutZ 102 and fillZ 96.
            double dist = System.Math.Abs(distanceFromCenterOfLine - lastNodeLocation.X);
            double z = lastNodeLocation.Y + anchorPointElevation;
            double? cutZ = null, fillZ = null;
            // Beyond maxLength both results stay null; a vertical side yields null for that side
            // alone, and other values are rounded to the nearest 0.001.
            if (dist <= maxLength)
            {
                cutZ = cut == 90 ? null : DoubleExtensions.RoundToNearest(z + System.Math.Tan(GeoCalcs.Deg2Rad(cut)) * dist, .001);
                fillZ = fill == -90 ? null : DoubleExtensions.RoundToNearest(z + System.Math.Tan(GeoCalcs.Deg2Rad(fill)) * dist, .001);
            }
            return (cutZ, fillZ);
        }
    }
}
