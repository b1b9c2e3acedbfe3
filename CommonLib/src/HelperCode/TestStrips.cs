using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Layout of replicated test strips. The defaults give 3 treatments, 1 pass each, 12-unit
    /// passes and 3 replicates.
    /// </summary>
    [Serializable]
    public class TestStrips : NotifyPropertyChanged
    {
        /// <summary>
        /// How many different treatments we are setting up
        /// </summary>
        public int TreatmentCount
        {
            get { return _treatmentCount; }
            set { setValue(ref _treatmentCount, value); }
        }
        private int _treatmentCount = 3;

        /// <summary>
        /// How many passes for each treatment is recommended
        /// </summary>
        public int PassesPerTreatment
        {
            get { return _passesPerTreatment;}
            set { setValue(ref _passesPerTreatment,value); }
        }
        private int _passesPerTreatment = 1;

        /// <summary>
        /// How many passes between each different treatment
        /// </summary>
        public int PassesBetweenTreatments { 
            get { return _passesBetweenTreatments; }
            set { setValue(ref _passesBetweenTreatments, value); }
        }
        private int _passesBetweenTreatments;

        /// <summary>
        /// How wide is a single pass in real world units
        /// </summary>
        public double PassWidth
        {
            get { return _passWidth; }
            set { setValue(ref _passWidth, value); }
        }
        private double _passWidth = 12;

        /// <summary>
        /// How many replicates for each Treatment
        /// </summary>
        public int ReplicateCount { 
            get { return _replicateCount;}
            set { setValue(ref _replicateCount, value); }
            }
        private int _replicateCount = 3;

        /// <summary>
        /// How many passes in between each replicate
        /// they may just be normal farming passes
        /// </summary>
        public int PassesBetweenReplicates
        {
            get { return _passesBetweenReplicates; }
            set { setValue(ref _passesBetweenReplicates, value); }
        }
        private int _passesBetweenReplicates;

        /// <summary>
        /// How long do we want our strips to be
        /// </summary>
        public double MaxTreatmentLength
        {
            get { return _maxTreatmentLength; }
            set { setValue(ref _maxTreatmentLength, value); }
        }
        private double _maxTreatmentLength = 300;

        /// <summary>
        /// Test Strips will be perpendicular to this angle
        /// </summary>
        public double AlignmentAngle { 
            get { return _alignmentAngle; }
            set { setValue(ref _alignmentAngle, value); }
        }
        private double _alignmentAngle = 45;

        /// <summary>
        /// This value will be used to update the screen with the screen overall size
        /// </summary>
        public double TestStripsTotalWidth
        {
            get
            {
                // Replicates plus the ReplicateCount - 1 gaps between them. With the defaults, a
                // replicate width of 36 and 2 passes between replicates, this is 108 + 12 * 2 * 2
                // = 156. A ReplicateCount of 0 makes the gap term negative.
                return ReplicateWidth * ReplicateCount + (PassWidth * PassesBetweenReplicates * (ReplicateCount - 1));
            }
        }

        /// <summary>
        /// Replicate Size
        /// </summary>
        public double ReplicateWidth
        {
            get
            {
                // Treatment passes plus the TreatmentCount - 1 gaps between treatments. The
                // defaults give 12 * 1 * 3 = 36, and 1 pass between treatments gives 36 + 12 * 1 *
                // 2 = 60. Both widths are recomputed on every read.
                return (PassWidth * PassesPerTreatment * TreatmentCount) + (PassWidth * PassesBetweenTreatments * (TreatmentCount - 1));
            }
        }
        /// <summary>
        /// Will identify the UTM Zone we are using for all our layers/polygons
        /// </summary>
        public int UTMZone { get; set; } = -1;
        /// <summary>
        /// Will identify the UTM Hemisphere we are using for all our layers/polygons
        /// </summary>
        public string UTMNS { get; set; } = "N";

        /// <summary>
        /// Must track the point we have selected for the center of the treatments
        /// </summary>
        public Point TreatmentsCenter
        {
            get { return _treatmentsCenter; }
            set { setValue(ref _treatmentsCenter, value); }
        }
        private Point _treatmentsCenter;
        /// <summary>
        /// A plain auto-property with no change notification. Nothing here keeps it in step with
        /// TreatmentsCenter.
        /// </summary>
        public Point TreatmentsCenterUtm { get; set; }
    }


}
