/*
 * Reads and writes the fixed-size binary header at the front of a project file, and offers SHA-256
 * helpers for a hash kept in the file's last 32 bytes. WriteTo lays out the format tag, version,
 * compression code and three fixed 128-byte UTF-8 name fields, then zero-pads to HEADER_LENGTH.
 * Read checks the tag, reads the fields back in the same order, and ignores the rest of the padded
 * block. Integers use BitConverter, so they are in the machine's byte order, and the reader and
 * writer must agree on field order and widths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace GradeDesignProjectVariables
{
  public class ProjectFileHeader : INotifyPropertyChanged
  {
    /// <summary>
    /// Total header size in bytes. Fields take 6 + 4 + 4 + 3 × 128 = 398 bytes, and the rest is
    /// zero padding.
    /// </summary>
    public const int HEADER_LENGTH = 32768;
    public static string FORMAT_STRING = "PCTGDP";
    public const int MAX_STRING_LENGTH = 128;
    public const int HASH_LENGTH = 32;

    private readonly ProjectVariables _projVars;
    /// <summary>
    /// Grows as needed and is reused across readString calls instead of being allocated per read.
    /// </summary>
    private byte[] _stringBuffer;
    private string _grower;
    private string _farm;
    private string _field;
    private readonly byte[] _intBuffer = new byte[4];

    public enum CompressionModes
    {
      None,
      Zip,
    }

    private int _version = 100;
    private CompressionModes _compressionMode = CompressionModes.Zip;


    public ProjectFileHeader()
    {
    }

    public ProjectFileHeader(ProjectVariables projVars)
    {
      _projVars = projVars;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public int Version
    {
      get { return _version; }
      set
      {
        if (_version != value) {
          _version = value;
          OnPropertyChanged("Version");
        }
      }
    }

    public CompressionModes CompressionMode
    {
      get { return _compressionMode; }
      set
      {
        if (_compressionMode != value) {
          _compressionMode = value;
          OnPropertyChanged("CompressionMode");
        }
      }
    }

    public string Grower
    {
      get { return _grower; }
      set
      {
        if (_grower != value) {
          _grower = value;
          OnPropertyChanged("Grower");
        }
      }
    }

    public string Farm
    {
      get { return _farm; }
      set
      {
        if (_farm != value) {
          _farm = value;
          OnPropertyChanged("Farm");
        }
      }
    }

    public string Field
    {
      get { return _field; }
      set
      {
        if (_field != value) {
          _field = value;
          OnPropertyChanged("Field");
        }
      }
    }

    public void WriteTo(Stream stream)
    {
      // The tag is written with maxLength 0, so it has no padding and takes exactly its UTF-8 byte
      // count, which Read expects to equal FORMAT_STRING.Length.
      write(stream, FORMAT_STRING);
      write(stream, Version);
      write(stream, (int)CompressionMode);
      var globalProperties = CommonLib.HelperCode.GlobalProperties.Instance;
      // The names are copied from the global last-used values before writing, replacing whatever
      // the header held and raising change events.
      Grower = globalProperties.LastGrower;
      Farm = globalProperties.LastFarm;
      Field = globalProperties.LastField;
      write(stream, Grower, MAX_STRING_LENGTH);
      write(stream, Farm, MAX_STRING_LENGTH);
      write(stream, Field, MAX_STRING_LENGTH);

      // Pad with nulls to the header length
      var extraBytes = HEADER_LENGTH - (int)stream.Position;
      writeNull(stream, extraBytes);
    }

    public bool Read(Stream stream)
    {
      try {
        // The tag is read using its character count as the byte count, which matches only while
        // the tag is single-byte text.
        var formatString = readString(stream, FORMAT_STRING.Length);
        if (formatString != FORMAT_STRING)
          return false;
        Version = readInt(stream);
        // Codes outside CompressionModes, such as 2, throw, and the catch below turns that into
        // false.
        CompressionMode = readEnum<CompressionModes>(stream);
        Grower = readString(stream, MAX_STRING_LENGTH);
        Farm = readString(stream, MAX_STRING_LENGTH);
        Field = readString(stream, MAX_STRING_LENGTH);
        // Ignore the rest of the header, allow for new uses of the header
        return true;
      }
      catch (Exception) {
        // Fail if the leading bits can't be read
        return false;
      }
    }

    private void write(Stream stream, string value, int maxLength = 0)
    {
      // Null or empty values become all zeros across the whole field width. With maxLength 0 they
      // write nothing at all.
      if (string.IsNullOrEmpty(value)) {
        writeNull(stream, maxLength);
        return;
      }
      if (maxLength > 0) {
        // Characters are trimmed from the end until the UTF-8 form fits, so a 130-byte name is cut
        // to at most 128 bytes.
        while (Encoding.UTF8.GetByteCount(value) > maxLength)
          value = value.Substring(0, value.Length - 1);
      }
      var bytes = Encoding.UTF8.GetBytes(value);
      stream.Write(bytes, 0, bytes.Length);
      // The field is padded to exactly maxLength so that the next field starts at a fixed offset.
      if (maxLength > 0)
        writeNull(stream, maxLength - bytes.Length);
    }

    private void write(Stream stream, int value)
    {
      var bytes = BitConverter.GetBytes(value);
      stream.Write(bytes, 0, bytes.Length);
    }

    private void writeNull(Stream stream, int count)
    {
      while (count > 0) {
        stream.WriteByte(0);
        count--;
      }
    }

    private string readString(Stream stream, int maxLength)
    {
      if (_stringBuffer == null || _stringBuffer.Length < maxLength)
        _stringBuffer = new byte[maxLength];
      // A short read is not an error here: only the bytes actually read are decoded, and the
      // trailing zero padding is trimmed off.
      var nread = stream.Read(_stringBuffer, 0, maxLength);
      // Will leave trailing nulls, so trim them off
      return Encoding.UTF8.GetString(_stringBuffer, 0, nread).TrimEnd('\0');
    }

    private int readInt(Stream stream)
    {
      // Four bytes must arrive, or the read fails; the caller catches this.
      if (stream.Read(_intBuffer, 0, 4) != 4)
        throw new Exception("No data");
      return BitConverter.ToInt32(_intBuffer, 0);
    }

    private T readEnum<T>(Stream stream)
    {
      if (stream.Read(_intBuffer, 0, 4) != 4)
        throw new Exception("No data");
      var value = BitConverter.ToInt32(_intBuffer, 0);
      if (!Enum.IsDefined(typeof(T), value))
        throw new Exception("Bad enum code");
      return (T)Enum.ToObject(typeof(T), value);
    }

    public static ProjectFileHeader ReadHeader(Stream stream)
    {
      var header = new ProjectFileHeader();
      if (header.Read(stream))
        return header;
      return null;
    }

    /// <summary>
    /// The file is opened read-only, and other readers may share it while it is open.
    /// </summary>
    public static ProjectFileHeader ReadHeader(string filename)
    {
      using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
        return ReadHeader(stream);
    }

    /// <summary>
    /// Hashes from the current position to the end of the stream, then restores the position so the
    /// caller can go on reading from where it was.
    /// </summary>
    public static byte[] CalculateHash(Stream stream)
    {
      using (var sha256 = System.Security.Cryptography.SHA256.Create()) {
        var currentStreamPosition = stream.Position;
        var hash = sha256.ComputeHash(stream);
        stream.Position = currentStreamPosition;
        return hash;
      }
    }

    public static byte[] CalculateHash(byte[] data, int length)
    {
      using (var sha256 = System.Security.Cryptography.SHA256.Create())
        return sha256.ComputeHash(data, 0, length);
    }

    /// <summary>
    /// Treats the last HASH_LENGTH bytes as a SHA-256 of everything before them. For 100 bytes of
    /// data, bytes 0–67 are hashed and compared with bytes 68–99. Data shorter than 32 bytes fails.
    /// </summary>
    public static bool CheckHash(byte[] data)
    {
      if (data.Length < HASH_LENGTH)
        return false;
      var hashStart = data.Length - HASH_LENGTH;
      var hash = CalculateHash(data, hashStart);
      for (int i = 0; i < HASH_LENGTH; i++)
        if (hash[i] != data[i + hashStart])
          return false;
      return true;
    }

    protected virtual void OnPropertyChanged(string propName)
    {
      // Without subscribers, no event args are created.
      if (PropertyChanged != null) {
        var args = new PropertyChangedEventArgs(propName);
        PropertyChanged(this, args);
      }
    }
  }
}
