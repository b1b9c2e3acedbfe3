/*
 * A grid cell's column, row and height, compared by height alone so a sorted list runs low to
 * high.
 */
using System;

namespace ControlWetnessIndex
{
    public class Cell: IComparable
    {
        public int X;
        public int Y;
        public float Height;

        public int CompareTo(object obj)
        {
            if(!(obj is Cell)) {
                throw new NotImplementedException();
            }
            Cell c = (Cell)obj;
            return Height.CompareTo(c.Height);
        }
    }
}
