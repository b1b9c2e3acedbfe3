using System;

namespace MapLib
{
    /// <summary>
    /// One class of a thematic colour table: values from Minimum up to (not including) Maximum
    /// are drawn in this colour; an entry with Minimum equal to Maximum matches that value only.
    /// </summary>
    [Serializable]
    public class DiscreteColorTableEntry
    {
        public DiscreteColorTableEntry()
        {
        }

        public DiscreteColorTableEntry(double minimum, double maximum, int red, int green, int blue, int opacity)
        {
            Minimum = minimum;
            Maximum = maximum;
            Red = red;
            Green = green;
            Blue = blue;
            Opacity = opacity;
        }

        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Opacity { get; set; }
    }
}
