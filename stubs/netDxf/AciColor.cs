// Stand-in for netDxf (the DXF library by Daniel Carvajal) written for this project: AutoCAD colour index.
using System;

namespace netDxf
{
    public class AciColor
    {
        static readonly byte[][] PALETTE = buildPalette();

        internal AciColor(short index)
        {
            Index = index;
            // An index outside 1 to 255 leaves R, G and B at 0 with no exception in this stub.
            // netDxf's AciColor index constructor throws for such indexes.
            if (index > 0 && index < 256)
            {
                R = PALETTE[index][0];
                G = PALETTE[index][1];
                B = PALETTE[index][2];
            }
        }

        /// <summary>True colour; the index is the nearest one of the palette.</summary>
        public AciColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            Index = nearestIndex(r, g, b);
        }

        public static AciColor Default => new AciColor(7);
        internal static AciColor ByLayer => new AciColor(256);

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        internal short Index { get; }
        public bool IsByLayer => Index == 256;

        static short nearestIndex(byte r, byte g, byte b)
        {
            short best = 7;
            int bestDistance = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                int dr = PALETTE[i][0] - r, dg = PALETTE[i][1] - g, db = PALETTE[i][2] - b;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        // The AutoCAD palette: 1-9 named colours, 10-249 hues in 15 degree steps (five brightness
        // levels, odd indexes half saturated), 250-255 greys.
        static byte[][] buildPalette()
        {
            var p = new byte[256][];
            p[0] = new byte[] { 0, 0, 0 };
            int[][] named = { new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 }, new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            for (int i = 1; i <= 9; i++)
                p[i] = new[] { (byte)named[i - 1][0], (byte)named[i - 1][1], (byte)named[i - 1][2] };
            int[] levels = { 255, 204, 153, 127, 76 };
            for (int i = 10; i < 250; i++)
            {
                int hue = (i / 10 - 1) * 15;
                int v = levels[(i % 10) / 2];
                int m = i % 2 == 1 ? v / 2 : 0;
                double f = (hue % 60) / 60.0;
                int up = (int)Math.Floor(m + (v - m) * f), down = (int)Math.Floor(v - (v - m) * f);
                int[] rgb;
                switch (hue / 60)
                {
                    case 0: rgb = new[] { v, up, m }; break;
                    case 1: rgb = new[] { down, v, m }; break;
                    case 2: rgb = new[] { m, v, up }; break;
                    case 3: rgb = new[] { m, down, v }; break;
                    case 4: rgb = new[] { up, m, v }; break;
                    default: rgb = new[] { v, m, down }; break;
                }
                p[i] = new[] { (byte)rgb[0], (byte)rgb[1], (byte)rgb[2] };
            }
            int[] greys = { 51, 80, 105, 130, 190, 255 };
            for (int i = 250; i < 256; i++)
                p[i] = new[] { (byte)greys[i - 250], (byte)greys[i - 250], (byte)greys[i - 250] };
            return p;
        }
    }
}
