/*
 * Builds a .gps card image in a byte buffer by appending blocks in call order, then saves the used
 * part to a file. Callers call setCard, then setField, then benchmarks, sections and the two
 * grids, and writeGps last; the later setters write offsets into the card and field objects, so
 * calling them out of order throws on a null reference. Index is the shared write cursor: each
 * setter reserves room, records its start offset in a header, and the put helpers advance it. The
 * card and field headers stay zeroed until writeGps rewinds and fills them with the gathered
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TrimbleDotGpsLib.Trimble
{
    /// <summary>
    /// Writes the .gps card image: card header, field, benchmarks, sections, then the design and
    /// original grids. Values are big-endian with the block layout that ReadDotGps reads.
    /// </summary>
    public class TrimbleStorage
    {
        /// <summary>
        /// Byte sizes of the fixed block headers, each matching the sum of the put calls for that
        /// header; the card's 72 is four UInt32, two UInt16, a 32-byte name, a UInt32, two UInt16
        /// and three UInt32.
        /// </summary>
        const int CARD_SIZE = 72;
        const int FIELD_SIZE = 132;
        const int BENCH_SIZE = 52;
        const int LINE_SIZE = 24;
        const int GRID_SIZE = 48;
        const int NAME_LENGTH = 32;

        /// <summary>
        /// 2 MB card; the export options window warns above 500 000 points per grid (two grids
        /// of two bytes per point).
        /// </summary>
        const int PCMCIA_SIZE = 2 * 1024 * 1024;

        private Card _card;
        private Field _field;
        /// <summary>
        /// Offset where the field header was reserved, so writeGps can return to it after later
        /// blocks are appended.
        /// </summary>
        private int _fieldStart;

        public byte[] Pcmcia { get; private set; } = new byte[PCMCIA_SIZE];

        /// <summary>
        /// Every put helper writes at Index and moves it forward, so after the last setter it marks
        /// the end of the used image.
        /// </summary>
        public int Index { get; private set; }

        public void setCard(Card card)
        {
            _card = card;
            // The header is written by writeGps once the other offsets are known.
            reserve(CARD_SIZE, false);
            // reserve does not move the cursor, so the header space is skipped here and left
            // zeroed until writeGps.
            Index += CARD_SIZE;
        }

        public void setField(Field field)
        {
            _field = field;
            _fieldStart = Index;
            // When setField directly follows setCard, this offset is 72.
            _card.first_field = (UInt32)Index;
            reserve(FIELD_SIZE, false);
            Index += FIELD_SIZE;
        }

        public void setBenchmarks(List<Bench> benches)
        {
            // An empty list leaves first_bench at whatever value the field already holds.
            if (benches.Count == 0)
            {
                return;
            }
            _field.first_bench = (UInt32)Index;
            for (int i = 0; i < benches.Count; i++)
            {
                Bench bench = benches[i];
                reserve(BENCH_SIZE, false);
                // Index is still at this block's start, so the next bench begins BENCH_SIZE later;
                // a first bench at 204 links to 256, and the last bench gets 0 to end the chain.
                bench.next_bench = i < benches.Count - 1 ? (UInt32)(Index + BENCH_SIZE) : 0;
                putUInt32(bench.next_block);
                putUInt32(bench.next_bench);
                putName(bench.name);
                putPoint(bench.benchmark ?? new Real_3D_Point());
                putUInt16(bench.unused_1);
                putUInt32(bench.unused_2);
            }
        }

        public void setSections(List<Section> sections)
        {
            if (sections.Count == 0)
            {
                return;
            }
            _field.first_section = (UInt32)Index;
            for (int i = 0; i < sections.Count; i++)
            {
                List<Real_3D_Point> points = sections[i].points;
                // A 24-byte header plus six bytes per point, so three points give 42 bytes.
                int blockSize = LINE_SIZE + 6 * points.Count;
                reserve(blockSize, false);
                putUInt32(0);
                // The first put already moved Index by four, so Index - 4 is the block start; a
                // section at 300 with three points links to 342, and the last section links to 0.
                putUInt32(i < sections.Count - 1 ? (UInt32)(Index - 4 + blockSize) : 0);
                putUInt32(0);
                putUInt32((UInt32)points.Count);
                putUInt16(0);
                // A freshly constructed point fills the header's six point bytes before the point
                // list.
                putPoint(new Real_3D_Point());
                foreach (Real_3D_Point point in points)
                {
                    putPoint(point);
                }
            }
        }

        public void setDesignGrid(Grid grid, Int16[] data, bool canExceedMaximumStorageSize)
        {
            // The offset is taken before putGrid moves Index, so it points at the grid header.
            _field.first_design = (UInt32)Index;
            putGrid(grid, data, canExceedMaximumStorageSize);
        }

        public void setOriginalGrid(Grid grid, Int16[] data, bool canExceedMaximumStorageSize)
        {
            _field.first_original = (UInt32)Index;
            putGrid(grid, data, canExceedMaximumStorageSize);
        }

        /// <summary>
        /// Fills in the card and field headers and writes the used part of the card image.
        /// </summary>
        public void writeGps(string filename)
        {
            // The cursor after the last block is both the free-space offset stored in the card and
            // the number of bytes saved.
            int end = Index;
            _card.first_free = (UInt32)end;

            // The card fields are written in this order to fill exactly the 72 bytes reserved by
            // setCard.
            Index = 0;
            putUInt32(_card.next_block);
            putUInt32(_card.first_field);
            putUInt32(_card.first_free);
            putUInt32(_card.id);
            putUInt16(_card.version);
            putUInt16(_card.revision);
            putName(_card.name);
            putUInt32(_card.date);
            putUInt16(_card.time);
            putUInt16(_card.flag);
            putUInt32(_card.checksum);
            putUInt32(_card.anti_checksum);
            putUInt32(_card.first_time);

            // Without a field there is no field header to fill, and the card's first_field keeps
            // its earlier value.
            if (_field != null)
            {
                // The field header is filled last because first_bench, first_section, first_design
                // and first_original are set by the later setters.
                Index = _fieldStart;
                putUInt32(_field.next_block);
                putUInt32(_field.first_field);
                putUInt32(_field.first_laser);
                putUInt32(_field.first_interior);
                putUInt32(_field.first_inc_border);
                putUInt32(_field.first_exc_border);
                putUInt32(_field.first_progress_interior);
                putUInt32(_field.first_progress_inc_border);
                putUInt32(_field.first_progress_exc_border);
                putUInt32(_field.first_section);
                putUInt32(_field.first_hinge);
                putUInt32(_field.first_design);
                putUInt32(_field.first_original);
                putName(_field.name);
                putUInt32(_field.date);
                putUInt16(_field.time);
                putUInt32(_field.north);
                putPoint(_field.benchmark ?? new Real_3D_Point());
                putUInt16((UInt16)_field.x_slope);
                putUInt16(_field.y_slope);
                putUInt16(_field.flags);
                putUInt32(_field.first_bench);
                putUInt32(_field.first_no_laser);
                putUInt32((UInt32)_field.bench_lat);
                putUInt32((UInt32)_field.bench_long);
                putUInt16(_field.border_offset);
                putUInt32((UInt32)_field.bench_alt);
                putUInt32(_field.unused_1);
            }
            // Restoring the cursor lets further setters append after the saved image.
            Index = end;

            // FileMode.Create replaces any existing file, and only bytes up to end are written,
            // not the whole 2 MB buffer.
            using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                stream.Write(Pcmcia, 0, end);
            }
        }

        private void putGrid(Grid grid, Int16[] data, bool canExceedMaximumStorageSize)
        {
            // Grids are the only blocks that may grow the buffer past the card size, and only when
            // the caller allows it.
            reserve(GRID_SIZE + 2 * data.Length, canExceedMaximumStorageSize);
            putUInt32(grid.next_block);
            putUInt32(grid.next_grid);
            putUInt32(grid.next_portion_left);
            putUInt32(grid.next_portion_right);
            putUInt32(grid.next_portion_up);
            putUInt32(grid.next_portion_down);
            putUInt16((UInt16)grid.origin.x);
            putUInt16((UInt16)grid.origin.y);
            putUInt16((UInt16)grid.size.x);
            putUInt16((UInt16)grid.size.y);
            putUInt16(grid.precision);
            putUInt16(grid.compressed);
            putUInt16((UInt16)(grid.smallest?.z ?? 0));
            putUInt32(grid.num_points);
            putUInt16(grid.unused_1);
            putUInt32(grid.unused_2);
            foreach (Int16 value in data)
            {
                // The cast keeps the 16-bit two's-complement pattern, so -1 is stored as FF FF.
                putUInt16((UInt16)value);
            }
        }

        /// <summary>
        /// The card image grows past the card size only when the caller allows it.
        /// </summary>
        private void reserve(int count, bool canExceedMaximumStorageSize)
        {
            // The put helpers write without bounds checks and rely on this call having been made
            // first.
            if (Index + count <= Pcmcia.Length)
            {
                return;
            }
            if (!canExceedMaximumStorageSize)
            {
                throw new InvalidOperationException("The .gps data exceeds the card storage size.");
            }
            byte[] pcmcia = Pcmcia;
            // The buffer grows to exactly Index + count bytes, with the existing image copied into
            // the larger array.
            Array.Resize(ref pcmcia, Index + count);
            Pcmcia = pcmcia;
        }

        private void putName(string name)
        {
            // Names are stored as UTF-8, cut to 32 bytes and zero-padded when shorter; a null name
            // becomes 32 zero bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(name ?? string.Empty);
            Array.Clear(Pcmcia, Index, NAME_LENGTH);
            Buffer.BlockCopy(bytes, 0, Pcmcia, Index, Math.Min(bytes.Length, NAME_LENGTH));
            Index += NAME_LENGTH;
        }

        private void putPoint(Real_3D_Point point)
        {
            // Each coordinate is cast to 16 bits, giving six bytes per point.
            putUInt16((UInt16)point.x);
            putUInt16((UInt16)point.y);
            putUInt16((UInt16)point.z);
        }

        private void putUInt32(UInt32 value)
        {
            // Most significant byte first: 0x12345678 is stored as 12 34 56 78.
            Pcmcia[Index++] = (byte)(value >> 24);
            Pcmcia[Index++] = (byte)(value >> 16);
            Pcmcia[Index++] = (byte)(value >> 8);
            Pcmcia[Index++] = (byte)value;
        }

        private void putUInt16(UInt16 value)
        {
            // High byte first, so 0x0102 is stored as 01 02.
            Pcmcia[Index++] = (byte)(value >> 8);
            Pcmcia[Index++] = (byte)value;
        }
    }
}
