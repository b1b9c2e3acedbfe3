/*
 * Captures this computer's hardware identifiers through SystemProfile and exposes them as
 * notifying properties. Generate fills every field at once. MachineId is computed on every read
 * from only the CPU and baseboard IDs and is left out of JSON, so a deserialised instance
 * recomputes it from its stored parts.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnlockLib.HelperCode;

namespace UnlockLib
{
  public class ComputerDetails : NotifyPropertyChanged
  {
    private string _cpuId = "";
    private string _biosId = "";
    private string _baseId = "";
    private string _videoId = "";
    private string _macId = "";
    /// <summary>
    /// Starts as an empty list, not null, so a new instance can be enumerated before Generate or
    /// deserialisation fills it.
    /// </summary>
    private List<string> _disks = new List<string>();

    /// <summary>
    /// Determine this systems hardware details
    /// </summary>
    /// <returns></returns>
    public static ComputerDetails Generate()
    {
      return new ComputerDetails
      {
        CpuId = SystemProfile.CpuId(),
        BiosId = SystemProfile.BiosId(),
        BaseId = SystemProfile.BaseId(),
        MacId = SystemProfile.MacId(),
        VideoId = SystemProfile.VideoId(),
        Disks = SystemProfile.GetDiskList()
      };
    }

    /// <summary>
    /// CPU ID
    /// </summary>
    public string CpuId
    {
      get => _cpuId;
      set => setValue(ref _cpuId, value);
    }

    /// <summary>
    /// Bios ID
    /// </summary>
    public string BiosId
    {
      get => _biosId;
      set => setValue(ref _biosId, value);
    }

    /// <summary>
    /// Mother Board Base ID
    /// </summary>
    public string BaseId
    {
      get => _baseId;
      set => setValue(ref _baseId, value);
    }

    /// <summary>
    /// Video card ID
    /// </summary>
    public string VideoId
    {
      get => _videoId;
      set => setValue(ref _videoId, value);
    }

    /// <summary>
    /// Network MAC ID
    /// </summary>
    public string MacId
    {
      get => _macId;
      set => setValue(ref _macId, value);
    }

    /// <summary>
    /// Disk volume list
    /// </summary>
    public List<string> Disks
    {
      get => _disks;
      set => setValue(ref _disks, value);
    }

    /// <summary>
    /// This is the hardware ID that unlock codes are tied to
    /// </summary>
    [JsonIgnore]
    public string MachineId
    {
      // Only CpuId and BaseId feed this ID, so changes to the BIOS, video, MAC or disk values
      // leave MachineId the same.
      get => SystemProfile.StableValue(CpuId, BaseId);
    }
  }
}
