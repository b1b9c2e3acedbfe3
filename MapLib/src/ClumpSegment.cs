namespace MapLib
{
    /// <summary>
    /// A run of Length cells of one clump, starting at the row-major cell index StartIndex.
    /// </summary>
    public class ClumpSegment
    {
        public ClumpSegment(uint startIndex, int length)
        {
            StartIndex = startIndex;
            Length = length;
        }

        public uint StartIndex { get; set; }
        public int Length { get; set; }
    }
}
