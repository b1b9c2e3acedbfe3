using System.Collections.Generic;
using TrimbleDotGpsLib.Trimble;

namespace TrimbleDotGpsLib.HelperCode
{
    /// <summary>
    /// Need to translate the contents of the file to something we can use... This holds the lay of the land.
    /// </summary>
    public class GpsFileContents
    {
        /// <summary>
        /// The filename.
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// is it a line 'survey'.
        /// </summary>
        public Card Card { get; set; }
        /// <summary>
        /// is it points
        /// </summary>
        public Field Field { get; set; }
        /// <summary>
        /// is it points...
        /// </summary>
        public List<Bench> Benches { get; set; }
        /// <summary>
        /// is this a line survey
        /// </summary>
        public List<List<Real_3D_Point>> Sections { get; set; }
        /// <summary>
        /// is this a line survey
        /// </summary>
        public List<List<Real_3D_Point>> Hinges { get; set; }
        /// <summary>
        /// or is it a grid we need to go through and adjust from grid to grid/ offset (cut-and-fill map)....
        /// </summary>
        public GridHelper Design { get; set; }
        /// <summary>
        /// or is it a grid we need to go through and adjust from grid to grid/ offset (cut-and-fill map)....
        /// </summary>
        public GridHelper Original { get; set; }

        /// <summary>
        /// In case the contents of the GPS/Multiplane file are being changed, keep track of it here.
        /// </summary>
        public string ConversionLog { get; set; }
    }
}
