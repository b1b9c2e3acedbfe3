/*
 * Signals, when thrown from UpdateToBest, that the best quality is RTK.
 */
using System;

namespace CommonLib.Comms;

public class NmeaPortExplorerFoundRTK : Exception { }
