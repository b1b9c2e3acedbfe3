/*
 * Holds a node's position and its left and right sweep curves, whose ParentLeft and ParentRight
 * are the neighbouring nodes. Handlers set up in the constructor convert both curves to
 * constrained Bezier curves when the link turns symmetric, reset the link to a corner when a
 * straight curve is assigned, and move the slope subscription to each newly assigned curve.
 * Through that subscription, curvePropertyChanged keeps the two inner handle slopes opposite.
 * Position setters refuse moves past or onto a neighbour.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MapLib.Design_Tools
{
	public class SweepNode : NotifyPropertyChangedRecursive, IEquatable<SweepNode>
	{
		private ISweepCurve _curveRight;
		private ISweepCurve _curveLeft;
		private double _x;
		private double _y;
		private CurveLink _curveLink = CurveLink.Corner;


		public SweepNode()
		{
			PropertyChanged += (s, e) =>
			{
				switch (e.PropertyName)
				{
					// use property to filter unecesarry updates
					case nameof(CurveLink):
						if (CurveLink == CurveLink.Symmetric)
						{
							// A curve that is not already a constrained Bezier is wrapped in one;
							// ReplaceWith's result becomes the stored curve, and a missing curve
							// is replaced by the new one directly.
							var left = CurveLeft as BezierCurveConstrained;
							var right = CurveRight as BezierCurveConstrained;
							if (left == null)
							{
								left = new BezierCurveConstrained(CurveLeft);
								CurveLeft = CurveLeft?.ReplaceWith(left) ?? left;
							}
							if (right == null)
							{
								right = new BezierCurveConstrained(CurveRight);
								CurveRight = CurveRight?.ReplaceWith(right) ?? right;
							}

							// Both inner handles get the mean of their lengths with opposite
							// signs, e.g. deltas 2 and -4 become 3 and -3.
							var avgHandle = 0.5 * (right.HandleDeltaLeft - left.HandleDeltaRight);
							right.HandleDeltaLeft = avgHandle;
							left.HandleDeltaRight = -avgHandle;
						}
						break;

					case nameof(CurveLeft) :
						if (CurveLeft is StraightCurve)
						{
							CurveLink = CurveLink.Corner;
						}
						break;
					case nameof(CurveRight):
						if (CurveRight is StraightCurve)
						{
							CurveLink = CurveLink.Corner;
						}
						break;
				}
			};

			PropertyChanging += (propName, oldVal, newVal) =>
			{
				// update event call forwarding when changing individual curves. Lists are automated
				if(propName == nameof(CurveLeft) || propName == nameof(CurveRight))
				{
					// Moves the curvePropertyChanged subscription from the outgoing curve to the
					// incoming one, so a replaced curve no longer drives this node.
					if(oldVal is NotifyPropertyChangedRecursive oldClass)
					{
						oldClass.PropertyChanged -= curvePropertyChanged;
					}
					if(newVal is NotifyPropertyChangedRecursive newClass)
					{
						newClass.PropertyChanged += curvePropertyChanged;
					}
				}
			};

			// Forward curve property changes to SweepNode property changes
			PropertyChanged += (s, e) =>
			{
				if(e.PropertyName == nameof(CurveLeft) || e.PropertyName == nameof(CurveRight))
				{
					// Replays both slope changes for the newly assigned curve so a symmetric link
					// is applied to it at once.
					var curve = e.PropertyName == nameof(CurveLeft) ? CurveLeft : CurveRight;
					curvePropertyChanged(curve, new PropertyChangedEventArgs(nameof(BezierCurveConstrained.HandleLeftSlope)));
					curvePropertyChanged(curve, new PropertyChangedEventArgs(nameof(BezierCurveConstrained.HandleRightSlope)));
				}
					
				
			};
		}

		private void curvePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// forward event calls to sweepnode property changes because of symmetric Bezier curves
			if (CurveLink == CurveLink.Symmetric)
			{
				if(e.PropertyName == nameof(BezierCurveConstrained.HandleLeftSlope) ||
					e.PropertyName == nameof(BezierCurveConstrained.HandleRightSlope))
				{
					var srcCurve = sender as BezierCurveConstrained;
					if(srcCurve != null)
					{
						if(!(CurveLeft is BezierCurveConstrained leftBez && CurveRight is BezierCurveConstrained rightBez))
						{

							throw new InvalidOperationException("Curves must both be Bezier curves to use the symmetric curve type");
						}
						// True when the change came from CurveRight; that curve's left slope is
						// then copied, negated, to the left curve, and otherwise the left curve's
						// right slope is copied to the right curve.
						bool isLeftCurve = srcCurve == CurveRight;

						// suppress propch to avoid cycles
						leftBez.IsPropertyChangesSuppressed = rightBez.IsPropertyChangesSuppressed = true;

						if (isLeftCurve)
						{
							leftBez.HandleRightSlope = -rightBez.HandleLeftSlope;
						}
						else
						{
							rightBez.HandleLeftSlope = -leftBez.HandleRightSlope;
						}
						leftBez.IsPropertyChangesSuppressed = rightBez.IsPropertyChangesSuppressed = false;
					}
				}
			}
		}


		/// <summary>
		/// The curve must be a non-null NotifyPropertyChanged; pair these calls with ActivateLeft
		/// to avoid duplicate subscriptions.
		/// </summary>
		public void DeactivateLeft()
		{
			((NotifyPropertyChanged)CurveLeft).PropertyChanged -= curvePropertyChanged;
		}
		public void ActivateLeft()
		{
			((NotifyPropertyChanged)CurveLeft).PropertyChanged += curvePropertyChanged;
		}
		public void DeactivateRight()
		{
			((NotifyPropertyChanged)CurveRight).PropertyChanged -= curvePropertyChanged;
		}
		public void ActivateRight()
		{
			((NotifyPropertyChanged)CurveRight).PropertyChanged += curvePropertyChanged;

		}

		public double X 
		{ 
			get => _x; 
			set 
			{
				// With the left neighbour at X 10 and the right at X 20, a value of 25 or 5 is
				// ignored and 15 is kept; missing neighbours impose no limit.
				if(CurveLeft?.ParentLeft?.X > value || CurveRight?.ParentRight?.X < value)
				{
					return; // cannot increase X over the previous node -> will cause negative angles
				}
				// A neighbour's exact point is also refused, which would give zero distances and a
				// zero X delta.
				if(CurveLeft?.ParentLeft?.Location == new Point(value, Y) ||
					CurveRight?.ParentRight?.Location == new Point(value, Y))
				{
					return;
				}
				setValue(ref _x, value, nameof(X), nameof(Location), nameof(SlopeRight), nameof(DistanceRight), nameof(SlopeLeft), nameof(DistanceLeft));
			}
		}
		public double Y 
		{ 
			get => _y; 
			set 
			{
				if (CurveLeft?.ParentLeft?.Location == new Point(X, value) ||
					CurveRight?.ParentRight?.Location == new Point(X, value))
				{
					return;
				}
				setValue(ref _y, value, nameof(Y), nameof(Location), nameof(SlopeRight), nameof(DistanceRight), nameof(SlopeLeft), nameof(DistanceLeft));
			} 
		}

		[JsonIgnore]
		public ISweepCurve CurveLeft
		{
			get => _curveLeft;
			set => setValue(ref _curveLeft, value, nameof(CurveLeft), nameof(CurveLinkEnabled));
		}
		public ISweepCurve CurveRight
		{
			get => _curveRight;
			set => setValue(ref _curveRight, value, nameof(CurveRight), nameof(CurveLinkEnabled));
		}

		[JsonConverter(typeof(StringEnumConverter))]
		public CurveLink CurveLink { get => _curveLink; 
			set => setValue(ref _curveLink, value, nameof(CurveLink));
		}
		/// <summary>
		/// True only with both curves present and at least one of them a constrained Bezier curve.
		/// </summary>
		public bool CurveLinkEnabled => CurveLeft != null && CurveRight != null && (CurveLeft is BezierCurveConstrained || CurveRight is BezierCurveConstrained);

		[JsonIgnore]
		public Point Location 
		{ 
			get => new Point(X, Y);
			// Each coordinate goes through its own setter guard, X with the old Y, so one can be
			// taken while the other is ignored.
			set
			{
				X = value.X;
				Y = value.Y;
			}
		}

		#region non serialized helper props

		[JsonIgnore]
		public double SlopeRight
		{
			// Percent grade toward the right neighbour: from (0,0) to (50,2) gives 4; a vertical
			// offset or no neighbour gives 0.
			get
			{
				if (CurveRight?.ParentRight == null)
				{
					return 0;
				}
				var delta = CurveRight.ParentRight.Location - Location;
				if(delta.X == 0)
				{
					return 0;
				}
				return (delta.Y / delta.X) * 100;
			}
			// Keeps DistanceRight and steps back from the right neighbour along (1, value/100):
			// distance 10 and value 75 give (1, 0.75) of length 1.25, scaled by 8 to (8, 6).
			set
			{
				if(CurveRight?.ParentRight == null)
					return;

				var distance = DistanceRight;
				Point p0 = CurveRight.ParentRight.Location;

				if(value == 0)
				{
					Location = p0 - new Vector(distance, 0);
					return;
				}

				Vector delta = new Vector(1, value / 100);
				delta *= distance / delta.Length;
				Location = p0 - delta;
			}
		}
		[JsonIgnore]
		public double SlopeLeft
		{
			get
			{
				if (CurveLeft?.ParentLeft == null)
				{
					return 0;
				}
				var delta = CurveLeft.ParentLeft.Location - Location;
				if(delta.X != 0)
				{
					// The grade toward the left neighbour is negated when this node's X is zero or
					// negative.
					return (X > 0 ? 1 : -1) * (delta.Y / delta.X) * 100;
				}

				return 0;
			}
			set
			{
				if (CurveLeft?.ParentLeft == null)
					return;

				var distance = DistanceLeft;
				Point p0 = CurveLeft.ParentLeft.Location;
				if (value == 0)
				{
					Location = p0 + new Vector(distance, 0);
					return;
				}

				// As in SlopeRight's setter, but the scaled step is added to the left neighbour's
				// point.
				Vector delta = new Vector(1, value / 100);
				delta *= distance / delta.Length;
				Location = p0 + delta;
			}
		}
		[JsonIgnore]
		public double DistanceRight
		{
			get
			{
				if (CurveRight?.ParentRight == null)
				{
					return 0;
				}
				return (Location - CurveRight.ParentRight.Location).Length;
			}
			// Rescales the offset from the right neighbour to the given length, keeping direction:
			// node (3,4), neighbour (0,0) and value 10 give (6,8); non-positive values are
			// ignored.
			set
			{
				if (CurveRight?.ParentRight == null || value <= 0)
				{
					return;
				}
				Vector dir = Location - CurveRight.ParentRight.Location;
				double scale = value / dir.Length;
				Location = CurveRight.ParentRight.Location + new Vector(dir.X * scale, dir.Y * scale);
			}
		}
		[JsonIgnore]
		public double DistanceLeft
		{
			get
			{
				if (CurveLeft?.ParentLeft == null)
				{
					return 0;
				}
				return (CurveLeft.ParentLeft.Location - Location).Length;
			}
			set
			{
				if (CurveLeft?.ParentLeft == null || value <= 0)
				{
					return;
				}

				Vector dir = CurveLeft.ParentLeft.Location - Location;
				double scale = value / dir.Length;
				Location = CurveLeft.ParentLeft.Location - new Vector( dir.X * scale, dir.Y * scale);
			}
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SweepNode);
		}

		public bool Equals(SweepNode other)
		{
			// A null curve only matches a null curve on the other node.
			return other != null &&
				   X == other.X &&
				   Y == other.Y &&
					EqualityComparer<ISweepCurve>.Default.Equals(CurveLeft, other.CurveLeft) &&
					EqualityComparer<ISweepCurve>.Default.Equals(CurveRight, other.CurveRight) &&
				   CurveLink == other.CurveLink;
		}

		/// <summary>
		/// Combines the same fields Equals compares, so moving the node or changing its curves or
		/// link changes its hash; such a node must not change while in a hashed collection.
		/// </summary>
		public override int GetHashCode()
		{
			int hashCode = 2119278850;
			hashCode = hashCode * -1521134295 + X.GetHashCode();
			hashCode = hashCode * -1521134295 + Y.GetHashCode();
			hashCode = hashCode * -1521134295 + EqualityComparer<ISweepCurve>.Default.GetHashCode(CurveLeft);
			hashCode = hashCode * -1521134295 + EqualityComparer<ISweepCurve>.Default.GetHashCode(CurveRight);
			hashCode = hashCode * -1521134295 + CurveLink.GetHashCode();
			return hashCode;
		}

		#endregion

		public override string ToString()
		{
			// Any curve that is not a constrained Bezier, including a missing one, is shown as
			// Straight.
			return $"X/Y: {X:0.##}/{Y:0.##} | Curve L/R: {(CurveLeft is BezierCurveConstrained ? "Bezier" : "Straight")}/{(CurveRight is BezierCurveConstrained ? "Bezier" : "Straight")}";
		}

		internal void Validate()
		{
			if (CurveLeft == null && CurveRight == null)
				throw new InvalidDataException("No curves ");
		}

		public static bool operator ==(SweepNode left, SweepNode right)
		{
			// The default comparer treats two nulls as equal and one null as unequal before
			// calling Equals.
			return EqualityComparer<SweepNode>.Default.Equals(left, right);
		}

		public static bool operator !=(SweepNode left, SweepNode right)
		{
			return !(left == right);
		}
	}
}
