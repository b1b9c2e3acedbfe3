/*
 * Holds one decoded frame: the decode time, two readings with their inphase parts, a temperature,
 * and marker and mode flags stored as "0" or "1".
 */
using System;

namespace CommonLib.Comms;

public class Em38Mk2String
{
    public DateTime ComputerTime { get; set; }
    public int MessageTime { get; set; }
    public double Reading1 { get; set; }
    public double Reading1Inphase { get; set; }
    public double Reading2 { get; set; }
    public double Reading2Inphase { get; set; }
    public int StringIndex { get; set; }
    public string Marker { get; set; }
    public string Mode { get; set; }
    public double Temperature { get; set; }
}
