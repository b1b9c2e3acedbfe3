/*
 * Tracks the best result of a scan over serial ports for a GPS data stream and turns it into a
 * score and a user message. Each probe result goes through UpdateToBest, which keeps progress from
 * falling and replaces the stored port only on better quality or, at equal quality, a higher ASCII
 * share. It also collects ports that reported access denied. The extra names passed to setValue
 * are the derived properties computed from the changed value. When the best quality becomes RTK,
 * UpdateToBest throws NmeaPortExplorerFoundRTK after updating state, so whoever catches it can
 * still read the RTK port.
 */
using System;
using System.Linq;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace CommonLib.Comms;

public class NmeaPortExplorationStatus : NotifyPropertyChanged
{
    private string _deniedPorts = string.Empty;
    private string _portName;
    private int _baud;

    public string PortName
    {
        get => _portName;
        set => setValue(ref _portName, value);
    }

    public int Baud
    {
        get => _baud;
        set => setValue(ref _baud, value);
    }

    /// <summary>
    /// Returns how many COM ports to be scanned
    /// </summary>
    public int PortCount
    {
        get => _portCount;
        set => setValue(ref _portCount, value);
    }

    private GpsNmeaStreamQuality _quality;
    private int _portCount;
    private double _asciiPercentage;
    private double _progress;

    public GpsNmeaStreamQuality Quality
    {
        get => _quality;
        set => setValue(ref _quality, value, nameof(HasRtk), nameof(UserSummary), nameof(ResultGoodness));
    }

    public bool HasRtk => Quality == GpsNmeaStreamQuality.HasRTK;

    public double AsciiPercentage
    {
        get => _asciiPercentage;
        set => setValue(ref _asciiPercentage, value, nameof(CorruptionPercentage));
    }

    public string DeniedPorts
    {
        get => _deniedPorts;
        set => setValue(ref _deniedPorts, value);
    }

    public double Progress
    {
        get => _progress;
        set => setValue(ref _progress, value, nameof(Finished), nameof(IsScanning),
            nameof(CanTryAgain), nameof(Active), nameof(UserSummary), nameof(ResultGoodness));
    }

    /// <summary>
    /// Any progress from 99.99999 up counts as done, so a value a hair below 100 still finishes the
    /// scan.
    /// </summary>
    public bool Finished => Progress >= 99.99999;

    /// <summary>
    /// False both before any progress and once finished.
    /// </summary>
    public bool IsScanning => 0 < Progress && !Finished;

    public bool CanTryAgain => Finished && !HasRtk;

    public bool Active => Progress > 0;

    /// <summary>
    /// Maps the ASCII share onto a corruption estimate scaled by 0.6171875. For example, 100% ASCII
    /// gives 0%, and 90% ASCII gives 10/0.6171875 ≈ 16.2%. Below about 38.3% ASCII the result
    /// goes above 100.
    /// </summary>
    public double CorruptionPercentage => (100 - AsciiPercentage) / 0.6171875;

    public string PortSummary => Translation._("Port: {0}, baud rate: {1}", PortName, Baud);

    /// <summary>
    /// Ranks the final result from 100 (RTK) down to 0, using the same branch order as UserSummary,
    /// and gives -1 while the scan is still running. For example, a finished scan whose best
    /// quality is ASCII at 95% gives 20, and at 100% gives 40.
    /// </summary>
    public int ResultGoodness
    {
        get
        {
            if (!Finished) return -1;
            if (HasRtk) return 100;
            if (Quality == GpsNmeaStreamQuality.HasGGA) return 80;
            if (Quality == GpsNmeaStreamQuality.HasNMEA) return 60;
            if (Quality == GpsNmeaStreamQuality.HasASCII && AsciiPercentage > 99.9999) return 40;
            if (Quality == GpsNmeaStreamQuality.HasASCII || Quality == GpsNmeaStreamQuality.HasData) return 20;
            if (!String.IsNullOrEmpty(DeniedPorts)) return 10;
            if (PortCount > 0) return 0;
            return 0;
        }
    }

    public string UserSummary
    {
        get
        {
            if (!Finished) return Translation._("Scanning...") ?? "";

            if (HasRtk) return Translation._("RTK GPS found! Connect to it?") + "\n" + PortSummary;
            if (Quality == GpsNmeaStreamQuality.HasGGA)
                return Translation._("Found a GPS without RTK fix. You may want to check it.") + "\n" + PortSummary;
            if (Quality == GpsNmeaStreamQuality.HasNMEA)
                return Translation._(
                    "Found a GPS without GGA enabled. You may want to configure the GPS.") + "\n" + PortSummary;
            if (Quality == GpsNmeaStreamQuality.HasASCII && AsciiPercentage > 99.9999)
                return Translation._(
                    "Found a potential GPS, but it's not outputting valid NMEA sentences.") + "\n" + PortSummary;
            // Both ASCII and raw-data results land here, with the CorruptionPercentage estimate
            // rounded to a whole number.
            if (Quality == GpsNmeaStreamQuality.HasASCII || Quality == GpsNmeaStreamQuality.HasData)
                return Translation._("Port(s) have corrupt data - Check GPS cable and connections.") + " " +
                       Translation._("It appears that {0}% of the data is corrupted.",
                           CorruptionPercentage.ToString("F0")) + "\n" + PortSummary + "\n" +
                       Translation._("Note: We only recommend the FTDI USB to Serial adapter for USB connections.");
            if (!String.IsNullOrEmpty(DeniedPorts))
                return Translation._(
                    "Ports may be open elsewhere - Close any open in other programs and try again.") + "\n" +
                       DeniedPorts;
            if (PortCount > 0)
                return Translation._("No data found! Check the GPS cable and connections.") + "\n" +
                       Translation._("Note: We only recommend the FTDI USB to Serial adapter for USB connections.");
            return Translation._("No ports found. Connect your USB to serial cable.") + "\n" +
                   Translation._("Note: We only recommend the FTDI USB to Serial adapter for USB connections.");
        }
    }

    /// <exception cref="NmeaPortExplorerFoundRTK">Throws when RTK found</exception>
    public void UpdateToBest(string port, int baud, GpsNmeaStreamQuality newQuality, double newAsciiPercentage, int progressPercentage)
    {
        // progress is only allowed to go up!
        Progress = Math.Max(Progress, progressPercentage);

        // Qualities are compared by the enum's underlying numeric order. At equal quality, 95%
        // ASCII replaces 90%, but an equal share does not.
        if (newQuality > Quality || (newQuality == Quality && newAsciiPercentage > AsciiPercentage))
        {
            PortName = port;
            Baud = baud;
            AsciiPercentage = newAsciiPercentage;
            // Quality is set last, so when its dependants are recomputed, PortName, Baud and
            // AsciiPercentage already hold the new port's values.
            Quality = newQuality;
        }

        // Denied ports build up whether or not they became the best result, giving a list like
        // "COM3, COM7" that UserSummary shows.
        if (newQuality == GpsNmeaStreamQuality.AccessDenied && !DeniedPorts.Contains(port))
        {
            if (!String.IsNullOrEmpty(DeniedPorts)) DeniedPorts += ", ";

            DeniedPorts += port;
        }

        // if rtk found, the explorer should abort the rest of the scans.
        if (HasRtk) throw new NmeaPortExplorerFoundRTK();
    }
}
