using System;

namespace MapLib
{
    /// <summary>
    /// A colour ramp of 256 red, green and blue entries. Values are scaled onto entries 1 to 255;
    /// entry 0 is kept for transparent cells.
    /// </summary>
    [Serializable]
    public class ContinuousColorTables
    {
        public ContinuousColorTables()
        {
        }

        public ContinuousColorTables(int[] red, int[] green, int[] blue)
        {
            ColorTableRed = red;
            ColorTableGreen = green;
            ColorTableBlue = blue;
        }

        public int[] ColorTableRed { get; set; }
        public int[] ColorTableGreen { get; set; }
        public int[] ColorTableBlue { get; set; }
    }
}
