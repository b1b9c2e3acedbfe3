namespace TrimbleDotGpsLib.Multiplane
{
    /// <summary>
    /// One line of a Multiplane file: its offsets from the master benchmark and, once converted,
    /// its latitude, longitude and altitude. A master benchmark starts with its own location.
    /// </summary>
    public class MultiplanePoint
    {
        public MultiplanePoint(int number, double easting, double northing, double height, MultiplanePointType type,
            double benchmarkLat, double benchmarkLon, double benchmarkElev, string name)
        {
            Number = number;
            XOffset = easting;
            YOffset = northing;
            ZOffset = height;
            PointType = type;
            Latitude = benchmarkLat;
            Longitude = benchmarkLon;
            Altitude = benchmarkElev;
            Name = name;
        }

        public int Number { get; set; }
        public string Name { get; set; }
        public MultiplanePointType PointType { get; set; }
        public double XOffset { get; set; }
        public double YOffset { get; set; }
        public double ZOffset { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
    }
}
