namespace MapLib
{
    /// <summary>
    /// A colour as four bytes, for filling pixel buffers without the WPF colour type.
    /// </summary>
    public struct ByteColor
    {
        public ByteColor(int a, int r, int g, int b)
        {
            A = (byte)a;
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }
}
