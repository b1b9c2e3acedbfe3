/*
 * Plain data holders for drain designs, with no logic between them. DrainDesign and DrainHeights
 * each carry an XYZPoint path, and DrainWithProfile combines client, farm, field and name with a
 * two-dimensional curve and two elevation lists. DrainDesign and DrainWithProfile share one
 * DrainDesignParams type. All three carry DitchTrackDataSetID and DitchTrackID, so records for the
 * same track can be matched on those values.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;


namespace JdEicHelpers
{
    public class DrainDesign
    {
        public Guid ID { get; set; }

        public Guid DitchDataID { get; set; }

        public Guid DitchTrackDataSetID { get; set; }

        public Guid DitchTrackID { get; set; }

        public DrainDesignParams Params { get; set; }

        public List<XYZPoint> Path { get; set; }
    }

    public class DrainDesignParams
    {
        public double CutVolume { get; set; }

        public double EquipmentWidth { get; set; }

        public DrainDesignType DrainType { get; set; }

        //Best fit
        public double? LinearFitDrainOffset { get; set; }

        /// <summary>
        /// The best-fit values are nullable, so a design can leave any of them unset instead of
        /// storing zero.
        /// </summary>
        public double? LinearFitDrainSlope { get; set; }

        public double? MaxBestFitDrainCutDepth { get; set; }

        public double? MaxBestFitDrainSlope { get; set; }

        public double? MinBestFitDrainCutDepth { get; set; }

        public double? MinBestFitDrainSlope { get; set; }
    }

    public class DrainHeights
    {
        public Guid ID { get; set; }

        public Guid DitchTrackDataSetID { get; set; }

        public Guid DitchTrackID { get; set; }

        public List<XYZPoint> Path { get; set; }
    }

    public class DrainWithProfile
    {
        public Guid DitchTrackDataSetID { get; set; }

        public Guid DitchTrackID { get; set; }

        public Guid ID { get; set; }

        public string Client { get; set; }

        public string Farm { get; set; }

        public string Field { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// System.Windows.Point holds only X and Y, so this curve carries no altitude, unlike the
        /// XYZPoint paths of the other classes.
        /// </summary>
        public List<Point> Curve { get; set; }

        public List<double> SurfaceElevation { get; set; }

        public List<double> DesignElevation { get; set; }

        public DrainDesignParams Params { get; set; }
    }
}
