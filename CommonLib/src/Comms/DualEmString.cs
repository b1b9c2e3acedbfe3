using System;

namespace CommonLib.Comms
{
    /// <summary>
    /// One checked sentence from a DualEM sensor.
    /// </summary>
    public abstract class DualEmString
    {
        public DateTime ComputerTime { get; set; }
    }

    /// <summary>
    /// PDLM1 or PDLM2 (StringIndex 1 or 2): the message time and two readings with their in-phase
    /// parts.
    /// </summary>
    public class DualEmPdlmString : DualEmString
    {
        public int MessageTime { get; set; }
        public double Reading1 { get; set; }
        public double Reading1Inphase { get; set; }
        public double Reading2 { get; set; }
        public double Reading2Inphase { get; set; }
        public int StringIndex { get; set; }

        public override string ToString()
        {
            return "PDLM" + StringIndex + "," + MessageTime + "," + Reading1 + "," + Reading1Inphase + "," + Reading2 + "," + Reading2Inphase;
        }
    }

    /// <summary>
    /// PDLMA: the auxiliary values.
    /// </summary>
    public class DualEmPdlmAString : DualEmString
    {
        public double Voltage { get; set; }
        public double Temperature { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }

        public override string ToString()
        {
            return "PDLMA," + Voltage + "," + Temperature + "," + Pitch + "," + Roll;
        }
    }

    /// <summary>
    /// A complete DualEM reading: PDLM1 (Reading1, Reading2) and, for types other than 1, PDLM2
    /// (Reading3, Reading4), plus the PDLMA values when the sensor sends them.
    /// </summary>
    public class PdlmReading
    {
        public PdlmReading(int dualEmType)
        {
            DualEmType = dualEmType;
        }

        public int DualEmType { get; }
        public DateTime ComputerTime { get; set; }
        public int MessageTime { get; set; }
        public double Reading1 { get; set; }
        public double Reading1Inphase { get; set; }
        public double Reading2 { get; set; }
        public double Reading2Inphase { get; set; }
        public double Reading3 { get; set; }
        public double Reading3Inphase { get; set; }
        public double Reading4 { get; set; }
        public double Reading4Inphase { get; set; }
        public double Voltage { get; set; }
        public double Temperature { get; set; }
        public double Pitch { get; set; }
        public double Roll { get; set; }
    }

    /// <summary>
    /// One EM38-MK2 reading.
    /// </summary>
    public class Em38Mk2Reading
    {
        public DateTime ComputerTime { get; set; }
        public double Reading1 { get; set; }
        public double Reading1Inphase { get; set; }
        public double Reading2 { get; set; }
        public double Reading2Inphase { get; set; }
        public double Temperature { get; set; }
        public string Marker { get; set; }
        public string Mode { get; set; }
    }
}
