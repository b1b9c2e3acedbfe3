/*
 * Provides a plain integer point and a fixed-size two-dimensional bit grid stored as one flat
 * BitArray; every single-cell access checks both coordinates against the grid size and throws
 * ArgumentException when either is out of range.
 */
using System;
using System.Collections;

namespace ControlWatersheds
{
    public struct PointI
    {
        public int X;
        public int Y;

        public PointI(int x, int y)
        {
            X = x;
            Y = y;
        }
    };

    /// <summary>
    /// Cells are laid out row by row, so cell (x, y) maps to bit y * sizeX + x; with sizeX 4 the
    /// point (1, 2) uses bit 9. The size is fixed at construction.
    /// </summary>
    public class PointBitArray
    {
        BitArray _bitArray;
        int _sizeX;
        int _sizeY;


        public PointBitArray(int sizeX, int sizeY)
        {
            _sizeX = sizeX;
            _sizeY = sizeY;
            _bitArray = new BitArray(sizeX * sizeY);
        }

        public void SetAll(bool value = true)
        {
            _bitArray.SetAll(value);
        }

        public void Set(PointI point, bool value = true)
        {
            Set(point.X, point.Y, value);
        }

        public void Set(int x, int y, bool value = true)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = y * _sizeX + x;
            _bitArray.Set(index, value);
        }

        public void Clear(PointI point)
        {
            Clear(point.X, point.Y);
        }

        public void Clear(int x, int y)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = y * _sizeX + x;
            _bitArray.Set(index, false);
        }

        public bool Get(int x, int y, bool value = true)
        {
            if (x < 0 || x >= _sizeX || y < 0 || y >= _sizeY)
            {
                throw new ArgumentException("Point out of range");
            }
            int index = y * _sizeX + x;
            return _bitArray[index];
        }

        /// <summary>
        /// The indexer goes through Get and Set, so it has the same range checks and exceptions.
        /// </summary>
        public bool this[int x, int y]
        {
            get { return Get(x, y); }
            set { Set(x, y, value); }
        }
    }
}
