/*
 * Describes a pivot setup as a tree of data objects. PivotDefinition is a DependencyObject whose
 * eight dependency properties each hold one section object. Every other type except
 * PivotSpeedDepthRelationship derives from NotifyPropertyChanged and routes its setters through
 * setValue. Several sections expose computed IsValid properties that have no backing field, so the
 * setters name them again whenever an input they read changes. Numeric defaults live in field
 * initializers, so a section created with no arguments already holds a usable starting
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    [Serializable]
    public class PivotDefinition : DependencyObject
    {
        /// <summary>
        /// Creates every section up front because each registration below defaults to null. This
        /// way all eight properties are non-null after construction. No registration has a change
        /// callback, so the order of these assignments has no effect.
        /// </summary>
        public PivotDefinition()
        {
            FieldInfo = new FieldInformation();
            PivotId = new PivotIdentification();
            Footprint = new GeographicFootprint();
            Towers = new TowerLocations();
            Sprinklers = new SprinklerLocations();
            VRIZones = new VRIZoneInfo();
            IrrigationChars = new IrrigationCharacteristics();
            TelemetryInfo = new TelemetryInformation();
        }

        /// <summary>
        /// Each wrapper only casts what GetValue returns, and a cast of null succeeds, so a
        /// property set to null reads back as null without throwing. All reads and writes go
        /// through the DependencyObject, so they must run on the thread that owns it.
        /// </summary>
        public PivotIdentification PivotId { get { return (PivotIdentification)GetValue(PivotIdProperty); } set { SetValue(PivotIdProperty, value); } }
        public GeographicFootprint Footprint { get { return (GeographicFootprint)GetValue(FootprintProperty); } set { SetValue(FootprintProperty, value); } }
        public TowerLocations Towers { get { return (TowerLocations)GetValue(TowersProperty); } set { SetValue(TowersProperty, value); } }
        public SprinklerLocations Sprinklers { get { return (SprinklerLocations)GetValue(SprinklersProperty); } set { SetValue(SprinklersProperty, value); } }
        public VRIZoneInfo VRIZones { get { return (VRIZoneInfo)GetValue(VRIZonesProperty); } set { SetValue(VRIZonesProperty, value); } }
        public IrrigationCharacteristics IrrigationChars { get { return (IrrigationCharacteristics)GetValue(IrrigationCharsProperty); } set { SetValue(IrrigationCharsProperty, value); } }
        public FieldInformation FieldInfo { get { return (FieldInformation)GetValue(FieldInfoProperty); } set { SetValue(FieldInfoProperty, value); } }
        public TelemetryInformation TelemetryInfo {  get { return (TelemetryInformation)GetValue(TelemetryInfoProperty); } set { SetValue(TelemetryInfoProperty, value); } }

        #region Dependency Properties
        /// <summary>
        /// Registered names must match the wrapper property names for bindings to resolve them.
        /// Each registration uses null as its default, with no change callback or coercion.
        /// </summary>
        public static readonly DependencyProperty PivotIdProperty = DependencyProperty.Register("PivotId", typeof(PivotIdentification), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty FootprintProperty = DependencyProperty.Register("Footprint", typeof(GeographicFootprint), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty TowersProperty = DependencyProperty.Register("Towers", typeof(TowerLocations), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty SprinklersProperty = DependencyProperty.Register("Sprinklers", typeof(SprinklerLocations), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty VRIZonesProperty = DependencyProperty.Register("VRIZones", typeof(VRIZoneInfo), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty IrrigationCharsProperty = DependencyProperty.Register("IrrigationChars", typeof(IrrigationCharacteristics), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty FieldInfoProperty = DependencyProperty.Register("FieldInfo", typeof(FieldInformation), typeof(PivotDefinition), new UIPropertyMetadata(null));
        public static readonly DependencyProperty TelemetryInfoProperty = DependencyProperty.Register("TelemetryInfo", typeof(TelemetryInformation), typeof(PivotDefinition), new UIPropertyMetadata(null));

        #endregion
    }

    /// <summary>
    /// Holds a coordinate pair whose validity ranges are those of longitude (X) and latitude (Y) in
    /// degrees.
    /// </summary>
    [Serializable]
    public class PivotCenter : NotifyPropertyChanged
    {
        double _x = 0;
        public double X
        {
            get => _x;
            // Passes XIsValid and CenterPointIsValid along with X, because both are computed from
            // X and have no setter of their own to announce a change.
            set => setValue(ref _x, value, nameof(X), nameof(XIsValid), nameof(CenterPointIsValid));
        }
        public bool XIsValid => X >= -180 && X <= 180;

        double _y = 0;
        public double Y
        {
            get => _y;
            set => setValue(ref _y, value, nameof(Y), nameof(YIsValid), nameof(CenterPointIsValid));
        }

        public bool YIsValid => Y >= -90 && Y <= 90;
        /// <summary>
        /// Built anew on each read from the current X and Y, so changing the returned Point leaves
        /// this object unchanged.
        /// </summary>
        public Point CenterPoint => new Point(X, Y);
        public bool CenterPointIsValid => XIsValid && YIsValid;
    }

    [Serializable]
    public class GeographicFootprint : NotifyPropertyChanged
    {
        /// <summary>
        /// Starts with a center at 0,0 so Center is non-null on a new footprint. Editing X or Y
        /// inside it goes through PivotCenter's setters, not this one, which only runs when the
        /// whole object is replaced.
        /// </summary>
        PivotCenter _center = new PivotCenter() { X = 0, Y = 0 };
        public PivotCenter Center
        {
            get => _center;
            set => setValue(ref _center, value);
        }

        double _wettedRadius = 0;
        public double WettedRadius
        {
            get => _wettedRadius;
            set
            {
                // Both validity flags read WettedRadius and PivotLength, so a change to either
                // must announce both. The extra notifications are sent only when setValue returns
                // true.
                if (setValue(ref _wettedRadius, value))
                {
                    onPropertyChanged(nameof(WettedRadiusIsValid));
                    onPropertyChanged(nameof(PivotLengthIsValid));
                }
            }
        }
        /// <summary>
        /// Valid only when the radius is positive and not shorter than the pivot. For example,
        /// WettedRadius 400 with PivotLength 420 makes this and PivotLengthIsValid both false, and
        /// the starting values of 0 fail the &gt; 0 test.
        /// </summary>
        public bool WettedRadiusIsValid => WettedRadius > 0 && WettedRadius >= PivotLength;


        double _pivotLength = 0;
        public double PivotLength
        {
            get => _pivotLength;
            set
            {
                if (setValue(ref _pivotLength, value))
                {
                    onPropertyChanged(nameof(PivotLengthIsValid));
                    onPropertyChanged(nameof(WettedRadiusIsValid));
                }
            }
        }
        /// <summary>
        /// Shares the WettedRadius &gt;= PivotLength test with WettedRadiusIsValid, so the two
        /// flags differ only in which value must be positive.
        /// </summary>
        public bool PivotLengthIsValid => PivotLength > 0 && WettedRadius >= PivotLength;


        double _pivotStartAngle = 0;
        public double PivotStartAngle
        {
            get => _pivotStartAngle;
            set
            {
                if (setValue(ref _pivotStartAngle, value))
                    onPropertyChanged(nameof(PivotStartAngleIsValid));
            }
        }
        /// <summary>
        /// Requires an even value in 0..360. The % 2 test works on the double, so 3 gives 1 and 2.5
        /// gives 0.5, and both are rejected, while 0, 2 and 360 pass.
        /// </summary>
        public bool PivotStartAngleIsValid => PivotStartAngle >= 0 && PivotStartAngle <= 360 && PivotStartAngle % 2 == 0;


        double _pivotStopAngle = 360;
        public double PivotStopAngle
        {
            get => _pivotStopAngle;
            set
            {
                if (setValue(ref _pivotStopAngle, value))
                    onPropertyChanged(nameof(PivotStopAngleIsValid));
            }
        }
        /// <summary>
        /// Follows the same even-degree rule as the start angle; its default of 360 passes.
        /// </summary>
        public bool PivotStopAngleIsValid => PivotStopAngle >= 0 && PivotStopAngle <= 360 && PivotStopAngle % 2 == 0;


        double _pivotPositionAngle = 0;
        /// <summary>
        /// angle of tower 1 in compass orientation, where 0 is north.
        /// </summary>
        public double PivotPositionAngle
        {
            get => _pivotPositionAngle;
            set
            {
                if (setValue(ref _pivotPositionAngle, value))
                    onPropertyChanged(nameof(PivotPositionAngleIsValid));
            }
        }
        /// <summary>
        /// Unlike the start and stop angles, any value in 0..360 is accepted here, fractions
        /// included.
        /// </summary>
        public bool PivotPositionAngleIsValid => PivotPositionAngle >= 0 && PivotPositionAngle <= 360;


        /// <summary>
        /// The -1 marker lies inside the range accepted by PivotRoadAngleIsValid, so a road angle
        /// that was never set still reports valid.
        /// </summary>
        double _pivotRoadAngle = -1; // -1 signifies uninitialized value
        /// <summary>
        /// angle road is relative to compass orientation, where 0 is north.
        /// </summary>
        public double PivotRoadAngle
        {
            get => _pivotRoadAngle;
            set
            {
                if (setValue(ref _pivotRoadAngle, value))
                    onPropertyChanged(nameof(PivotRoadAngleIsValid));
            }
        }
        public bool PivotRoadAngleIsValid => PivotRoadAngle >= -1 && PivotRoadAngle <= 360;


        /// <summary>
        /// Defaults to 360 rather than 0; both lie in the 0..360 range that PivotNorthAngleIsValid
        /// accepts.
        /// </summary>
        double _pivotNorthAngle = 360;
        /// <summary>
        /// angle of north relative to parent coordinate system. For static background coordinate system this is input defintion. FieldOrder is rotated -90 because 0 is East. (assumes North axis up) For Field coordinates, 
        /// this is the angle field northcompared to the background coordinate system.
        /// </summary>
        public double PivotNorthAngle
        {
            get => _pivotNorthAngle;
            set
            {
                if (setValue(ref _pivotNorthAngle, value))
                    onPropertyChanged(nameof(PivotNorthAngleIsValid));
            }
        }
        public bool PivotNorthAngleIsValid => PivotNorthAngle >= 0 && PivotNorthAngle <= 360;
    }

    [Serializable]
    public class TowerLocations : NotifyPropertyChanged
    {
        /// <summary>
        /// 20 * 3.048 evaluates to 60.96, the same as 200 * 0.3048. TowerDistance has its own copy
        /// of this expression and never reads this property, so changing it does not alter the
        /// starting value of new entries.
        /// </summary>
        double _defaultTowerDistance = 20 * 3.048;
        public double DefaultTowerDistance
        {
            get => _defaultTowerDistance;
            set => setValue(ref _defaultTowerDistance, value);
        }

        /// <summary>
        /// Adding or removing items raises the collection's own change events. The setValue call
        /// below covers only replacing the whole collection.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<TowerDistance> _towerDistances = new System.Collections.ObjectModel.ObservableCollection<TowerDistance>();
        public System.Collections.ObjectModel.ObservableCollection<TowerDistance> TowerDistances
        {
            get => _towerDistances;
            set => setValue(ref _towerDistances, value);
        }
    }

    [Serializable]
    public class SprinklerLocations : NotifyPropertyChanged
    {
        /// <summary>
        /// 30 * 0.3048 evaluates to 9.144. SprinklerDistance entries use their own initializer and
        /// never read this value.
        /// </summary>
        double _defaultSprinklerDistance = 30 * 0.3048;
        public double DefaultSprinklerDistance
        {
            get => _defaultSprinklerDistance;
            set => setValue(ref _defaultSprinklerDistance, value);
        }

        System.Collections.ObjectModel.ObservableCollection<SprinklerDistance> _sprinklerDistances = new System.Collections.ObjectModel.ObservableCollection<SprinklerDistance>();
        public System.Collections.ObjectModel.ObservableCollection<SprinklerDistance> SprinklerDistances
        {
            get => _sprinklerDistances;
            set => setValue(ref _sprinklerDistances, value);
        }

        int _sprinklerCountToAdd = 1;
        /// <summary>
        /// XmlIgnore keeps this count out of XmlSerializer output, so after loading it is back to
        /// its initializer value of 1.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int SprinklerCountToAdd
        {
            get => _sprinklerCountToAdd;
            set => setValue(ref _sprinklerCountToAdd, value);
        }

        int _sprinklerCountToDelete = 1;
        /// <summary>
        /// Also skipped by XmlSerializer, so it is back to 1 after loading.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int SprinklerCountToDelete
        {
            get => _sprinklerCountToDelete;
            set => setValue(ref _sprinklerCountToDelete, value);
        }
    }
    [Serializable]
    public class FieldInformation : NotifyPropertyChanged
    {
        /// <summary>
        /// Text fields here and in the telemetry and identification sections start as empty
        /// strings, not null.
        /// </summary>
        string _grower = string.Empty;
        public string Grower
        {
            get => _grower;
            set => setValue(ref _grower, value);
        }

        string _farm = string.Empty;
        public string Farm
        {
            get => _farm;
            set => setValue(ref _farm, value);
        }

        string _field = string.Empty;
        public string Field
        {
            get => _field;
            set => setValue(ref _field, value);
        }
    }
    [Serializable]
    public class TelemetryInformation : NotifyPropertyChanged
    {
        string _unitId = string.Empty;
        public string UnitId
        {
            get => _unitId;
            set => setValue(ref _unitId, value);
        }

        string _deviceType = string.Empty;
        public string DeviceType
        {
            get => _deviceType;
            set => setValue(ref _deviceType, value);
        }

    }

    [Serializable]
    public class PivotIdentification : NotifyPropertyChanged
    {
        string _pivotName = string.Empty;
        public string PivotName
        {
            get => _pivotName;
            set => setValue(ref _pivotName, value);
        }

        string _pivotMake = string.Empty;
        public string PivotMake
        {
            get => _pivotMake;
            set => setValue(ref _pivotMake, value);
        }
        string _pivotModel = string.Empty;
        public string PivotModel
        {
            get => _pivotModel;
            set => setValue(ref _pivotModel, value);
        }
        string _pivotSerialNumber = string.Empty;
        public string PivotSerialNumber
        {
            get => _pivotSerialNumber;
            set => setValue(ref _pivotSerialNumber, value);
        }
    }

    [Serializable]
    public class IrrigationCharacteristics : NotifyPropertyChanged
    {
        double _baseWalkSpeed = 30; // ft/hr
        public double BaseWalkSpeed
        {
            get => _baseWalkSpeed;
            set => setValue(ref _baseWalkSpeed, value);
        }
        double _baseApplicationDepth = 1; // in
        public double BaseApplicationDepth
        {
            get => _baseApplicationDepth;
            set => setValue(ref _baseApplicationDepth, value);
        }

        double _baseRotationTime = 24;
        /// <summary>
        /// Rotation time in hours
        /// </summary>
        public double BaseRotationTime
        {
            get => _baseRotationTime;
            set => setValue(ref _baseRotationTime, value);

        }

    }

    [Serializable]
    public class TowerDistance : NotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 60.96, the same as the TowerLocations default spacing, but it is a separate
        /// literal and not read from there.
        /// </summary>
        double _distance = 20 * 3.048;
        public double Distance
        {
            get => _distance;
            set => setValue(ref _distance, value);
        }
    }

    [Serializable]
    public class SprinklerDistance : NotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 60.96 from the same expression as TowerDistance, not from
        /// DefaultSprinklerDistance.
        /// </summary>
        double _distance = 20 * 3.048;
        public double Distance
        {
            get => _distance;
            set => setValue(ref _distance, value);
        }
    }

    [Serializable]
    public class VRIZoneInfo: NotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty list. List raises no change events, so adding or removing pairs
        /// bypasses setValue; only assigning a new list goes through it.
        /// </summary>
        List<SerializableKeyValuePair<int,int>> _zones = new List<SerializableKeyValuePair<int, int>>();
        public List<SerializableKeyValuePair<int,int>> Zones
        {
            get => _zones;
            set => setValue(ref _zones, value);
        }
    }


    /// <summary>
    /// Plain data holder with no change notification, so edits to its properties are not announced
    /// to bindings.
    /// </summary>
    [Serializable]
    public class PivotSpeedDepthRelationship
    {
        /// <summary>
        /// Keeps a public parameterless constructor, which XmlSerializer needs to create the type;
        /// the properties then keep their 0 defaults.
        /// </summary>
        public PivotSpeedDepthRelationship() { }

        public PivotSpeedDepthRelationship(double baseWalkSpeed, double speed2ApplicationFactor, double speed2TimeFactor)
        {
            this.BaseWalkSpeed = baseWalkSpeed;
            this.Speed2ApplicationFactor = speed2ApplicationFactor;
            this.Speed2TimeFactor = speed2TimeFactor;
        }

        public double BaseWalkSpeed { get; set; } = 0;
        public double Speed2ApplicationFactor { get; set; } = 0;
        public double Speed2TimeFactor { get; set; } = 0;
    }
}
