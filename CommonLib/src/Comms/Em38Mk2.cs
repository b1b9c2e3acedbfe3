using System;
using System.Collections.Generic;

namespace CommonLib.Comms;

/// <summary>
/// Rebuilds fixed-length frames from comma-separated hex byte text. A frame starts at "54" and
/// spans 16 bytes, and the final byte pair must be FFFF.
/// </summary>
public class Em38Mk2
{
    private readonly string[] dateTimeFormats = { "HHmmss", "HHmmss.ff", "HHmmss.fff" };
    private readonly System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
    private string cachedData = "";

    public delegate void Em38Mk2_EventHandler(object sender, Em38Mk2String em38Mk2String);

    public event Em38Mk2_EventHandler Em38Mk2StringEvent;

    public void AddData(string data)
    {
        if (cachedData.Length > 0)
        {
            // The buffer and new data are both comma-separated byte lists, so adding the comma
            // keeps the final byte of the old data separate from the first byte of the new data.
            cachedData += ","; // As we strip these out when processing, add back in to prevent attaching end of one string to beginning of next.
        }

        cachedData += data;

        byte tokenCount = 0;
        string foundString = "";

        List<string> stringsFound = new List<string>();

        string[] splitData = cachedData.Split(',');

        int tokenIndex = 0;
        int tokensUsed = 0;

        foreach (string c in splitData)
        {
            tokenIndex++;

            // Need: 1) '54' to signify the start, 2) The count to track, 3) The previous characters that are being caches to look backward to the preceding ','
            if (tokenCount == 0 && c != "54")
            {
                tokensUsed = tokenIndex;
                continue;
            }

            foundString += c;
            tokenCount++;

            if (tokenCount != 16)
            {
                continue;
            }

            // A 16-token run that does not end in FFFF is dropped, and the search starts again for
            // the next "54".
            if (foundString.Substring(foundString.Length - 4) == "FFFF")
            {
                stringsFound.Add(foundString); // More than one valid NMEA data string can be in the cache so store them all.
            }
            foundString = "";
            tokenCount = 0;
            tokensUsed = tokenIndex;
        }

        // Every token up to the end of the last complete 16-token run, and any leading bytes
        // that are not a frame start, are removed; a partial frame in progress is kept.
        cachedData = string.Join(",", splitData, tokensUsed, splitData.Length - tokensUsed);

        foreach (string s in stringsFound)
        {
            RetrieveNmeaString(s);
        }
    }

    private void RetrieveNmeaString(string nmeaData)
    {
        // 16 tokens of two hex characters each give 32 characters, so this skips any token that
        // was not exactly 2 characters.
        if (nmeaData.Length == 32)
        {
            ProcessEm38Mk2String(nmeaData, 1);
        }
    }

    private void ProcessEm38Mk2String(string sNMEAString, int index)
    {
        var em38Mk2String = new Em38Mk2String
        {
            ComputerTime = DateTime.Now,
            Reading1 = convertPhase(sNMEAString.Substring(4, 4)),
            Reading1Inphase = convertPhase(sNMEAString.Substring(8, 4)),
            Reading2 = convertPhase(sNMEAString.Substring(12, 4)),
            Reading2Inphase = convertPhase(sNMEAString.Substring(16, 4)),
            Marker = convertMarker(sNMEAString.Substring(2, 2)),
            Mode = convertMode(sNMEAString.Substring(2, 2)),
            Temperature = convertTemperature(sNMEAString.Substring(20, 4))
        };

        if (Em38Mk2StringEvent != null)
        {
            Em38Mk2StringEvent.Invoke(this, em38Mk2String);
        }
    }

    private string convertMarker(string rawData)
    {
        if ((System.Convert.ToByte(rawData, 16) & 0x02) == 0)
        {
            return "0";
        }
        else
        {
            return "1";
        }
    }

    private string convertMode(string rawData)
    {
        if ((System.Convert.ToByte(rawData, 16) & 0x04) == 0)
        {
            return "0";
        }
        else
        {
            return "1";
        }
    }

    private double convertPhase(string rawData)
    {
        return ((Convert.ToInt32(rawData, 16) - 0x8000) * 160.0 / 0x8000) * 8;
    }

    private double convertTemperature(string rawData)
    {
        // Temperature = raw/3.103 - 50. For example, 0x0100 (256) gives about 32.5.
        return (Convert.ToInt32(rawData, 16) / 3.103) - 50;
    }
}
