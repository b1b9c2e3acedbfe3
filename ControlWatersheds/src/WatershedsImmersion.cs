/*
 * Segments an elevation grid into labelled basins by immersion: cells are grouped by height and
 * processed from the lowest level up. At each level the cells are first masked, then cells next to
 * already labelled basins are grown outward one distance step at a time through a FIFO queue, and
 * masked cells that no basin reaches become new basins. The pixel objects in _gridCells carry the
 * working label and distance, and the queue, label counter and distance are reset at the start of
 * each GetWatersheds call, so one instance can segment several grids in turn.
 */
using System;
using System.Collections.Generic;

namespace ControlWatersheds
{
    public class WatershedsImmersion : IWatershedSegmentation
    {
        #region Constants

        /// <summary>
        /// Labels above WSHED number basins and the negative values are working states, so the test
        /// Label &gt; WSHED || Label == WSHED picks out exactly the cells already assigned to a
        /// basin or to a watershed line.
        /// </summary>
        public const int INIT = -1;         // Initial state
        public const int MASK = -2;         // Marker set
        public const int TRANSPARENT = -3;  // Equal to null value
        public const int WSHED = 0;         // Watershed

        #endregion

        #region Fields

        double[,] _grid;
        double _nullValue;

        /// <summary>
        /// For the breadth first search
        /// </summary>
        private WatershedPixel FictitiousPixel = new WatershedPixel();
        /// <summary>
        /// Distance step of the breadth-first growth within the current level; a cell's Distance of
        /// 0 means it has not yet been queued at this level.
        /// </summary>
        private int _currentDistance;
        /// <summary>
        /// Shared by all phases of Segment; each phase leaves it empty when done.
        /// </summary>
        private FifoQueue _fifoQueue = new FifoQueue();

        /// <summary>
        /// One list per distinct height, in ascending order; each list holds references to the same
        /// objects stored in _gridCells.
        /// </summary>
        List<List<WatershedPixel>> _heightSortedList;
        /// <summary>
        /// Member for easy lookup of pixels
        /// </summary>
        WatershedPixel[,] _gridCells;
        private int _numberOfNeighbours = 8;
        private int _pictureWidth;
        private int _pictureHeight;

        #endregion

        #region Constructors

        public WatershedsImmersion()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the number of neighbour pixels to use in calculations. Valid values are 4 and 8.
        /// </summary>
        public int NumberOfNeighbours
        {
            get
            {
                return this._numberOfNeighbours;
            }
            set
            {
                // Any value other than 4 or 8 is rejected, so GetNeighbouringPixels can treat
                // everything that is not 8 as 4.
                if (value != 8 && value != 4)
                {
                    throw new Exception("Invalid number of neighbour pixels to check. Valid values are 4 and 8.");
                }
                this._numberOfNeighbours = value;
            }
        }

        /// <summary>
        /// Gets the number of labels after segmentation
        /// </summary>
        public int LabelCount { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Create watersheds using the pixel immersion method 
        /// described by Vincent and Soille in 1991
        /// </summary>
        /// <param name="grid"></param>
        /// <returns></returns>
        public double[,] GetWatersheds(double[,] grid, double nullValue, int startZone = 0)
        {
            if (grid == null)
            {
                throw new ArgumentException("Grid is null?!", "grid");
            }

            _grid = grid;
            _nullValue = nullValue;
            // Uses the neighbourhood set through NumberOfNeighbours (8 unless changed).
            _numberOfNeighbours = NumberOfNeighbours;

            // The first array dimension is taken as width (x) and the second as height (y), so the
            // grid is read as grid[x, y].
            _pictureWidth = grid.GetUpperBound(0) + 1;
            _pictureHeight = grid.GetUpperBound(1) + 1;

            // Per-call state is reset here so a cached instance can segment a new grid.
            _fifoQueue.Clear();
            LabelCount = 0;
            _currentDistance = 0;


            // Labelling begins after startZone.
            CreatePixelMapAndHeightSortedArray(startZone);
            Segment();

            int width = _pictureWidth;
            int height = _pictureHeight;

            double[,] newPicturePixels = new double[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float currPixelLabel = _gridCells[x, y].Label;
                    // Null cells come back as the caller's null value; watershed cells come back
                    // as 0 and basin cells as their label.
                    if (currPixelLabel == TRANSPARENT) // transparent pixel
                    {
                        newPicturePixels[x, y] = _nullValue;
                    }
                    else
                    {
                        newPicturePixels[x, y] = currPixelLabel;
                    }
                }
            }

            return newPicturePixels;
        }


        /// <summary>
        /// Builds a WatershedPixel for every cell, keeps them in _gridCells for lookup by position,
        /// and groups the same objects into height levels through a sort by Height.
        /// </summary>
        private void CreatePixelMapAndHeightSortedArray(int startZone = 0)
        {
            int index = 0;
            int totalPixelCount = _pictureWidth * _pictureHeight;

            WatershedPixel[] sortedArray = new WatershedPixel[totalPixelCount];
            _gridCells = new WatershedPixel[_pictureWidth, _pictureHeight];

            float largeFloatValue = float.MaxValue;

            //Fill the gridCellArray with new cells, give each cell the correct greyValue and fill the sortedArray
            //with references to the gridCells
            for (int y = 0; y < _pictureHeight; y++)
            {
                for (int x = 0; x < _pictureWidth; x++)
                {
                    WatershedPixel newGridCell = new WatershedPixel(x, y);
                    double gridValue = _grid[x, y];
                    // Null cells get float.MaxValue, which sorts them into the last level and lets
                    // Segment and GetNeighbouringPixels recognise them; heights are narrowed to
                    // float, so values that differ only beyond float precision fall into one
                    // level.
                    newGridCell.Height = gridValue == _nullValue ? largeFloatValue : (float)gridValue;
                    sortedArray[index++] = newGridCell;
                    _gridCells[x, y] = newGridCell;
                }
            }
            //sort the sortedArray small to big, the comparison is implemented in the CompareTo method
            Array.Sort(sortedArray);

            //Create a multidimensional List based on the sortedArray.
            //Each inner array contains references to gridCells that have the same greyvalue

            //First create the shell for the matrix
            _heightSortedList = new List<List<WatershedPixel>>();

            //Loop through the sortedArray and fill the heightSortedList with the correct elements
            List<WatershedPixel> tempWatershedPixelList = null;      //a temporary list
            float previousHeight = 0;       //compare variable to determine if the next pixel has the same greyvalue
            index = 0;
            for (int i = 0; i < totalPixelCount; i++)
            {
                // A new level starts whenever the height differs from the previous cell's; i > 0
                // keeps the first cell from being added to a list that does not exist yet when its
                // height is 0. Sorted heights 2, 2, 5 give the levels [2, 2] and [5].
                if (sortedArray[i].Height == previousHeight && i > 0)
                {
                    tempWatershedPixelList.Add(sortedArray[i]);
                    continue;
                }

                tempWatershedPixelList = new List<WatershedPixel>();
                tempWatershedPixelList.Add(sortedArray[i]);
                previousHeight = sortedArray[i].Height;
                _heightSortedList.Add(tempWatershedPixelList);
            }

            // Labels continue after startZone: with startZone 0 the first basin is 1, with 10 it
            // is 11.
            LabelCount = startZone;
        }


        #endregion

        #region Private methods



        /// <summary>
        /// Processes each height level in three phases, relying on labels already set at lower
        /// levels: mask the level and queue cells that touch a labelled or watershed cell, grow
        /// labels through the masked cells in distance order, then turn every masked cell left over
        /// into a new basin.
        /// </summary>
        private void Segment()
        {
            for (int h = 0; h < _heightSortedList.Count; h++)
            {
                foreach (WatershedPixel CurrentPixel in _heightSortedList[h])
                {
                    // Null cells are only marked transparent; they are never queued and never
                    // appear as neighbours.
                    if (CurrentPixel.Height == float.MaxValue)
                    {
                        CurrentPixel.Label = TRANSPARENT;
                        continue;
                    }
                    CurrentPixel.Label = MASK;
                    List<WatershedPixel> neighbouringPixelList = GetNeighbouringPixels(CurrentPixel);
                    foreach (WatershedPixel NeighbourPixel in neighbouringPixelList)
                    {
                        // Only cells bordering an existing basin or watershed start at distance 1;
                        // other cells of the level keep Distance 0 until reached.
                        if (NeighbourPixel.Label > WSHED || NeighbourPixel.Label == WSHED)
                        {
                            CurrentPixel.Distance = 1;
                            _fifoQueue.AddToEnd(CurrentPixel);
                            break;
                        }
                    }
                }
                _currentDistance = 1;
                // The fictitious pixel marks the end of each distance ring in the queue; its X and
                // Y of -1 match no grid cell under Equals, which compares only coordinates.
                _fifoQueue.AddToEnd(FictitiousPixel);
                while (true)
                {
                    WatershedPixel p = _fifoQueue.RemoveAtFront();
                    // Reaching the marker with nothing behind it ends the level; when no cell of
                    // the level touched a basin, the marker is the only entry and the loop stops
                    // at once. Otherwise the marker goes back behind the next ring and the
                    // distance grows by one.
                    if (p.Equals(FictitiousPixel))
                    {
                        if (_fifoQueue.IsEmpty)
                        {
                            break;
                        }
                        _fifoQueue.AddToEnd(FictitiousPixel);
                        _currentDistance++;
                        p = _fifoQueue.RemoveAtFront();
                    }
                    List<WatershedPixel> neighbouringPixelList = GetNeighbouringPixels(p);
                    foreach (WatershedPixel NeighbourPixel in neighbouringPixelList)
                    {
                        // Neighbours already labelled and no farther than the current ring decide
                        // this cell's label.
                        if (NeighbourPixel.Distance <= _currentDistance && (NeighbourPixel.Label > WSHED || NeighbourPixel.Label == WSHED))
                        {
                            if (NeighbourPixel.Label > WSHED)
                            {
                                // The first labelled neighbour gives its label; a neighbour from a
                                // different basin turns the pixel into a watershed.
                                if (p.Label == MASK)
                                {
                                    p.Label = NeighbourPixel.Label;
                                }
                                else if (p.Label != NeighbourPixel.Label)
                                {
                                    // For example, neighbours labelled 1 and then 2 set the cell
                                    // to 1 and then to WSHED; once WSHED it stays so, since 0
                                    // differs from every basin label.
                                    p.Label = WSHED;
                                }
                            }
                            else if (p.Label == MASK)
                            {
                                // A masked cell whose qualifying neighbour is a watershed line
                                // becomes part of that line.
                                p.Label = WSHED;
                            }
                        }
                        else if (NeighbourPixel.Label == MASK && NeighbourPixel.Distance == 0)
                        {
                            // Unreached masked neighbours join the next ring, one step farther
                            // out.
                            NeighbourPixel.Distance = _currentDistance + 1;
                            _fifoQueue.AddToEnd(NeighbourPixel);
                        }
                    }
                }//End while
                // Resets distances for the next level, then floods each masked cell still
                // unreached into a new basin with the next label; the flood spreads only through
                // masked cells, which all belong to this level.
                foreach (WatershedPixel CurrentPixel in _heightSortedList[h])
                {
                    CurrentPixel.Distance = 0;
                    if (CurrentPixel.Label == MASK)
                    {
                        // new regional minima! 
                        LabelCount++;
                        CurrentPixel.Label = LabelCount;
                        _fifoQueue.AddToEnd(CurrentPixel);
                        while (!_fifoQueue.IsEmpty)
                        {
                            WatershedPixel p = _fifoQueue.RemoveAtFront();
                            List<WatershedPixel> neighbouringPixelList = GetNeighbouringPixels(p);
                            foreach (WatershedPixel NeighbourPixel in neighbouringPixelList)
                            {
                                if (NeighbourPixel.Label == MASK)
                                {
                                    NeighbourPixel.Label = LabelCount;
                                    _fifoQueue.AddToEnd(NeighbourPixel);
                                }
                            }
                        }

                    }
                } //end inner foreach  

            }  //end outher foreach 
        }

        /// <summary>
        /// Returns the in-bounds neighbours of a cell, eight or four depending on
        /// _numberOfNeighbours, leaving out null cells, which carry float.MaxValue as height; edge
        /// and corner cells get fewer entries.
        /// </summary>
        private List<WatershedPixel> GetNeighbouringPixels(WatershedPixel centerPixel)
        {
            List<WatershedPixel> neighbours = new List<WatershedPixel>();

            if (_numberOfNeighbours == 8)
            {
                //NorthWest
                if (centerPixel.X - 1 >= 0 && centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y - 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X - 1, centerPixel.Y - 1]);
                }
                //North
                if (centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X, centerPixel.Y - 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X, centerPixel.Y - 1]);
                }
                //NorthEast
                if (centerPixel.X + 1 < _pictureWidth && centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X + 1, centerPixel.Y - 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X + 1, centerPixel.Y - 1]);
                }
                //West
                if (centerPixel.X - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X - 1, centerPixel.Y]);
                }
                //East
                if (centerPixel.X + 1 < _pictureWidth && _gridCells[centerPixel.X + 1, centerPixel.Y].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X + 1, centerPixel.Y]);
                }
                //SouthWest
                if (centerPixel.X - 1 >= 0 && centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X - 1, centerPixel.Y + 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X - 1, centerPixel.Y + 1]);
                }
                //South
                if (centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X, centerPixel.Y + 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X, centerPixel.Y + 1]);
                }
                //SouthEast
                if (centerPixel.X + 1 < _pictureWidth && centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X + 1, centerPixel.Y + 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X + 1, centerPixel.Y + 1]);
                }
            }
            else                          //must be 4, we already checked
            {
                //West
                if (centerPixel.X - 1 >= 0 && _gridCells[centerPixel.X - 1, centerPixel.Y].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X - 1, centerPixel.Y]);
                }
                //North
                if (centerPixel.Y - 1 >= 0 && _gridCells[centerPixel.X, centerPixel.Y - 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X, centerPixel.Y - 1]);
                }
                //East
                if (centerPixel.X + 1 < _pictureWidth && _gridCells[centerPixel.X + 1, centerPixel.Y].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X + 1, centerPixel.Y]);
                }
                //South
                if (centerPixel.Y + 1 < _pictureHeight && _gridCells[centerPixel.X, centerPixel.Y + 1].Height != Single.MaxValue)
                {
                    neighbours.Add(_gridCells[centerPixel.X, centerPixel.Y + 1]);
                }
            }

            return neighbours;
        }

        #endregion

    }
}
