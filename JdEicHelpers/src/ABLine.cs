using CommonLib.HelperCode;
using System;

namespace JdEicHelpers
{
    /// <summary>
    /// Pairs a tram line offset with its spacing. Both are plain integers that the constructor
    /// stores unchecked, so zero or negative values are kept as given.
    /// </summary>
    public class TramLineAttribute
    {
        public TramLineAttribute(int tramOffset, int tramSpacing)
        {
            TramOffset = tramOffset;
            TramSpacing = tramSpacing;
        }

        public int TramOffset
        {
            get;
            set;
        }

        public int TramSpacing
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Represents an AB Line object.
    /// </summary>
    public class ABLine : IAbLine, IGuidancePath, IEicObject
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
        /// Gets or sets the A point of the AB line.
        /// </summary>
        public XYZPoint APoint
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the B point of the AB line.
        /// </summary>
        public XYZPoint BPoint
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the heading of the AB line between points A and B.
        /// </summary>
        public double Heading
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the east shift of the AB line in decimal degrees.
        /// </summary>
        public double EastShiftComponent
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the north shift of the AB line in decimal degrees.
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

        #region EIC Object properties
        /// <summary>
        /// Gets the type of the EIC object
        /// </summary>
        public string EicObjectType
        {
            // Fixed type label that identifies this class as an EIC object. It cannot be set, so
            // every ABLine reports the same value.
            get { return "AB Line"; }
        }
        /// <summary>
        /// Gets or sets the date and time when the AB Line was last modified.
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
            // Stored as the enum member's name in text form, so only the member names of that enum
            // round-trip.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the signal type of the coordinates. 
        /// Type values defined by RallaRia.EIC.Models.RCD.Enums.DtiSignalType
        /// </summary>
        public string SignalType
        {
            // Holds an enum member's name as text, like GeometryType. The factory methods in this
            // code fill it with the unknown signal type.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the guidance path is currently active.
        /// </summary>
        public bool Active
        {
            get;
            set;
        }
        /// <summary>
        /// Denotes wither save method during creation. '0' is legacy XML format, '1' is GeoJSON
        /// </summary>
        public string SaveMethod
        {
            // Kept as text rather than an enum, so any value other than '0' or '1' passes through
            // unchanged.
            get;
            set;
        }

        #endregion EIC Object properties
    }
}
