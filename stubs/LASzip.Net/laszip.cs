// Stand-in for LASzip.Net (the C# port of the LASzip library) written for this project: reads
// uncompressed LAS 1.0-1.4 files (header, variable length records, point formats 0-10 as far as the
// project uses them: X, Y, Z and classification). It has no LAZ codec: compressed files are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LASzip.Net
{
    public class laszip_vlr
    {
        public ushort reserved;
        public byte[] user_id = new byte[16];
        public ushort record_id;
        public byte[] description = new byte[32];
        /// <summary>
        /// LASzip's laszip_vlr also has a record_length_after_header field; this stub has none, so
        /// a record's length is known only from data.Length.
        /// </summary>
        public byte[] data;
    }

    /// <summary>
    /// This holds only part of LASzip's header. Fields such as the version, the system identifier
    /// and the LAS 1.4 extended point counts are absent. The point data format, record length,
    /// point count and offset to point data are internal here, whereas LASzip exposes them.
    /// </summary>
    public class laszip_header
    {
        public uint[] number_of_points_by_return = new uint[5];
        public double x_scale_factor;
        public double y_scale_factor;
        public double z_scale_factor;
        public double x_offset;
        public double y_offset;
        public double z_offset;
        public double max_x;
        public double min_x;
        public double max_y;
        public double min_y;
        public double max_z;
        public double min_z;
        public List<laszip_vlr> vlrs = new List<laszip_vlr>();

        internal uint offset_to_point_data;
        internal byte point_data_format;
        internal ushort point_data_record_length;
        internal ulong number_of_point_records;
    }

    /// <summary>
    /// LASzip's point also carries intensity, return numbers, GPS time, colour and the extended
    /// attributes. This stub fills only X, Y, Z and classification, so the other values cannot be
    /// read from it.
    /// </summary>
    public class laszip_point
    {
        public int X;
        public int Y;
        public int Z;
        public byte classification;
    }

    public class laszip
    {
        public laszip_header header = new laszip_header();
        public laszip_point point = new laszip_point();
        public string error = "";

        BinaryReader _reader;
        ulong _pointsRead;

        public static laszip create() => new laszip();

        public int clean()
        {
            close_reader();
            header = new laszip_header();
            point = new laszip_point();
            error = "";
            return 0;
        }

        /// <summary>
        /// Reads the header and the variable length records and positions the reader at the first
        /// point. is_compressed is set from the file. Returns 0 on success, 1 with error set otherwise;
        /// a compressed (LAZ) file throws NotSupportedException because this stand-in has no LAZ codec.
        /// </summary>
        public int open_reader(string file_name, ref bool is_compressed)
        {
            if (_reader != null)
                return fail("reader is already open");
            BinaryReader reader;
            try
            {
                reader = new BinaryReader(File.OpenRead(file_name));
            }
            catch (Exception e)
            {
                return fail($"cannot open file '{file_name}': {e.Message}");
            }

            try
            {
                var h = new laszip_header();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LASF")
                    return failAndClose(reader, $"'{file_name}' is not a LAS file (no LASF signature)");
                reader.BaseStream.Position = 24;
                byte versionMajor = reader.ReadByte(), versionMinor = reader.ReadByte();
                reader.BaseStream.Position = 94;
                ushort headerSize = reader.ReadUInt16();
                h.offset_to_point_data = reader.ReadUInt32();
                uint numberOfVlrs = reader.ReadUInt32();
                h.point_data_format = reader.ReadByte();
                h.point_data_record_length = reader.ReadUInt16();
                h.number_of_point_records = reader.ReadUInt32();
                for (int i = 0; i < 5; i++)
                    h.number_of_points_by_return[i] = reader.ReadUInt32();
                h.x_scale_factor = reader.ReadDouble();
                h.y_scale_factor = reader.ReadDouble();
                h.z_scale_factor = reader.ReadDouble();
                h.x_offset = reader.ReadDouble();
                h.y_offset = reader.ReadDouble();
                h.z_offset = reader.ReadDouble();
                h.max_x = reader.ReadDouble();
                h.min_x = reader.ReadDouble();
                h.max_y = reader.ReadDouble();
                h.min_y = reader.ReadDouble();
                h.max_z = reader.ReadDouble();
                h.min_z = reader.ReadDouble();
                if (versionMajor == 1 && versionMinor >= 4 && headerSize >= 375 && h.number_of_point_records == 0)
                {
                    // LAS 1.4: the 64-bit point count follows the waveform and extended VLR fields.
                    reader.BaseStream.Position = 247;
                    h.number_of_point_records = reader.ReadUInt64();
                }

                is_compressed = (h.point_data_format & 0xC0) != 0;
                if (is_compressed)
                {
                    reader.Dispose();
                    throw new NotSupportedException($"'{Path.GetFileName(file_name)}' is a compressed LAZ file. This build's LASzip stand-in has no LAZ codec and reads only uncompressed LAS files; decompress the file to LAS first.");
                }
                if (h.point_data_format > 10)
                    return failAndClose(reader, $"point data format {h.point_data_format} is not supported");

                reader.BaseStream.Position = headerSize;
                for (uint i = 0; i < numberOfVlrs; i++)
                {
                    var vlr = new laszip_vlr { reserved = reader.ReadUInt16() };
                    vlr.user_id = reader.ReadBytes(16);
                    vlr.record_id = reader.ReadUInt16();
                    ushort length = reader.ReadUInt16();
                    vlr.description = reader.ReadBytes(32);
                    vlr.data = reader.ReadBytes(length);
                    h.vlrs.Add(vlr);
                }

                reader.BaseStream.Position = h.offset_to_point_data;
                header = h;
                _reader = reader;
                _pointsRead = 0;
                return 0;
            }
            catch (EndOfStreamException)
            {
                return failAndClose(reader, $"'{file_name}' ends inside its header");
            }
        }

        public int get_number_of_point(ref long npoints)
        {
            if (_reader == null)
                return fail("getting count before reader was opened");
            npoints = (long)header.number_of_point_records;
            return 0;
        }

        public int read_point()
        {
            if (_reader == null)
                return fail("reading points before reader was opened");
            if (_pointsRead >= header.number_of_point_records)
                return fail("no more points to read");
            var record = _reader.ReadBytes(header.point_data_record_length);
            if (record.Length < header.point_data_record_length || record.Length < 20)
                return fail($"point {_pointsRead} is truncated");
            point.X = BitConverter.ToInt32(record, 0);
            point.Y = BitConverter.ToInt32(record, 4);
            point.Z = BitConverter.ToInt32(record, 8);
            if (header.point_data_format >= 6)
            {
                // Extended formats: a full byte of class; as LASzip, classes above 31 show as 0 here.
                byte extended = record[16];
                point.classification = extended < 32 ? extended : (byte)0;
            }
            else
            {
                point.classification = (byte)(record[15] & 0x1F);
            }
            _pointsRead++;
            return 0;
        }

        public int close_reader()
        {
            _reader?.Dispose();
            _reader = null;
            return 0;
        }

        public int destroy() => close_reader();

        int fail(string message)
        {
            error = message;
            return 1;
        }

        int failAndClose(BinaryReader reader, string message)
        {
            reader.Dispose();
            return fail(message);
        }
    }
}
