using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JdEicHelpers
{
    /// <summary>
    /// Represents an AB Curve object.
    /// </summary>
    public class ABCurveSet : IAbLine, IGuidancePath, IEicObject
    {
        /// <summary>
        /// Gets or sets the client dealer code.
        /// </summary>
        public string Client
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the grower farm code.
        /// </summary>
        public string Farm
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the grower field name.
        /// </summary>
        public string Field
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the APoint of the AB Line. 
        /// NOTE!!! APoint should be the same as CenterCurve[0]. This is taking into account the EastShift and NorthShift.  
        ///  XYZPoint.X = Longitude in decimal degrees, XYZPoint.Y = Latitude in descimal degrees and XYZPoint.Z = Altitude in meters above mean sea level
        /// </summary>
        public XYZPoint APoint
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the BPoint of the AB Line. 
        /// NOTE!!! BPoint should be the same as CenterCurve[CenterCurve.Count - 1]. This is taking into account the EastShift and NorthShift.  
        ///  XYZPoint.X = Longitude in decimal degrees, XYZPoint.Y = Latitude in descimal degrees and XYZPoint.Z = Altitude in meters above mean sea level
        /// </summary>
        public XYZPoint BPoint
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the heading of the AB Line between the starting point and the ending point
        /// </summary>
        public double Heading
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the east shift of the AB Curve in decimal degrees.
        /// NOTE!!! APoint, BPoint, CenterCurve, LeftCurves and RightCurves take the east shift into account.
        /// </summary>
        public double EastShiftComponent
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the north shift of the AB Curve in decimal degrees.
        /// NOTE!!! APoint, BPoint, CenterCurve, LeftCurves and RightCurves take the north shift into account.
        /// </summary>
        public double NorthShiftComponent
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the tram line attribute.
        /// </summary>
        public TramLineAttribute TramLineAttribute
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the file that contains the geometry definition referred to by this guidance path.
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of line segments in the path definition.
        /// </summary>
        public long NumberOfSegments
        {
            // CreateABCurveSet sets this to CenterCurve.Count - 1, the number of segments between
            // consecutive points. A five-point curve gives 4.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the number of shapes in this guidance path. 
        /// </summary>
        public long ShapeCount
        {
            // The factories in this code always create a curve set with exactly one shape.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets a list that contains each longitude, latitude, and altitude value for the center AB Curve definition. 
        /// </summary>
        public List<XYZPoint> CenterCurve
        {
            // CreateABCurveSet stores the caller's list here by reference, not a copy, so later
            // edits to that list show up in this object.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the list that contains all the paths to the left of the center AB Line. 
        /// This list contains the same number of entries as the RightCurves list. The left most curves are at the bottom of the list and the right most curves are at the end of the list. 
        /// The LeftCurves and RightCurves lists are combined with the CenterCurve list to produce the complete definition for the AB Curve.
        /// </summary>
        public List<List<XYZPoint>> LeftCurves
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the list that contains all the paths to the right of the center AB Line. 
        /// This list contains the same number of entries as the LeftCurves list. The left most curves are at the bottom of the list and the right most curves are at the end of the list. 
        /// The LeftCurves and RightCurves lists are combined with the CenterCurve list to produce the complete definition for the AB Curve.
        /// </summary>
        public List<List<XYZPoint>> RightCurves
        {
            get;
            set;
        }

        #region EIC Object properties
        /// <summary>
        /// Gets the type of  EIC Object
        /// </summary>
        public string EicObjectType
        {
            // Fixed label that separates AB curves from AB lines. The factories and this class
            // share the IAbLine and IGuidancePath contracts.
            get { return "AB Curve"; }
        }
        /// <summary>
        /// Gets or sets the date and time when the AB Curve was last modified.
        /// </summary>
        public DateTime LastModified
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of geometry. 
        /// Type values defined by RallaRia.EIC.Models.RCD.Enums.GeometryType
        /// </summary>
        public string GeometryType
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the signal type of the coordinates. 
        /// Type values defined by RallaRia.EIC.Models.RCD.Enums.DtiSignalType
        /// </summary>
        public string SignalType
        {
            get;
            set;
        }
        #endregion EIC Object properties
    }


    /// <summary>
    /// A named set of labelled flag points for a client, farm and field. Unlike the guidance paths,
    /// it has no shift, heading or geometry type.
    /// </summary>
    public class FlagCurveSet : IEicObject
    {
        /// <summary>
        /// Gets or sets the client dealer code.
        /// </summary>
        public string Client { get; set; }
        /// <summary>
        /// Gets or sets the grower farm code.
        /// </summary>
        public string Farm { get; set; }
        /// <summary>
        /// Gets or sets the grower field name.
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the date and time when the flag curve was last modified.
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Gets or sets the EIC point objects representing the sprayer guidance.
        /// </summary>
        public List<(string label, Point coordinate)> Flags { get; set; } = new List<(string label, Point coordinate)>();

        /// <summary>
        /// Gets the type of the EIC Object.
        /// </summary>
        public string EicObjectType => "Flag Curve";

        /// <summary>
        /// Stores the four names exactly as given. It applies none of the "Unnamed ..." defaults
        /// the path factories use.
        /// </summary>
        public FlagCurveSet(string client, string farm, string field, string name)
        {
            Client = client;
            Farm = farm;
            Field = field;
            Name = name;
        }
    }

    /// <summary>
    /// Represents an Adaptive Curve object.
    /// </summary>
    public class AdaptiveCurveSet : IGuidancePath, IEicObject
    {
        /// <summary>
        /// Gets or sets the client dealer code.
        /// </summary>
        public string Client
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the grower farm code.
        /// </summary>
        public string Farm
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the grower field name.
        /// </summary>
        public string Field
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the reference point for an Adpative curve.
        /// NOTE!!! RefPoint appears to be the same as Curve[0]
        /// </summary>
        public XYZPoint RefPoint
        {
            // CreateAdaptiveCurveSet builds this from the X and Y of the first point only, so
            // altitude falls back to XYZPoint's default.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the east shift of the Adaptive Curve in degrees.
        /// </summary>
        public double EastShiftComponent
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the north shift of the Adaptive Curve in degrees.
        /// </summary>
        public double NorthShiftComponent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the file that contains the definition referred to by this guidance path.
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of shapes in this guidance path. 
        /// </summary>
        public long ShapeCount
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets list that contains all the points that define an Adaptive Curve.
        /// NOTE!!! This Curve should include ONLY ONE pass. It is different from the ABCurves definition.
        /// XYZPoint.X = Longitude in decimal degrees, XYZPoint.Y = Latitude in descimal degrees and XYZPoint.Z = Altitude in meters above mean sea level
        /// NOTE!!! This curve takes the east shift, north shift, and NumberOfPasses to produce the complete definition for the Adaptive curve.
        /// </summary>
        public List<XYZPoint> Curve
        {
            // CreateAdaptiveCurveSet stores the caller's list here by reference, so changing that
            // list also changes this curve.
            get;
            set;
        }

        #region EIC Object Properties
        /// <summary>
        /// Gets the type of the EIC object.
        /// </summary>
        public string EicObjectType
        {
            get { return "Adaptive Curve"; }
        }

        /// <summary>
        /// Gets or sets the LastModified date for the Adaptive curve.
        /// </summary>
        public DateTime LastModified
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the Name of the guidance path.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the geometry type of the guidance path.
        /// </summary>
        public string GeometryType
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the signal type of the guidance path.
        /// </summary>
        public string SignalType
        {
            get;
            set;
        }
        #endregion EIC Object Properties
    }
}
