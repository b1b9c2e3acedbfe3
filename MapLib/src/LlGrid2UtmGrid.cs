/*
 * Resamples a regular latitude/longitude grid onto a UTM grid whose square cells are pixelSize
 * wide. When utmZone is not positive, it first picks the zone and hemisphere from the grid's
 * center. It projects the corner cell centers (plus two equator points when the grid straddles it)
 * to find a pixel-aligned UTM box, then fills a new grid with nullValue. Each output cell center
 * is projected back to lat/lon, and cells inside the source extent take the mean of the non-null
 * values among the four surrounding source cells. Progress is reported per output column, and the
 * zone plus hemisphere string is returned.
 */
using CommonLib.HelperCode;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MapLib
{
    public class LlGrid2UtmGrid
    {
        public static string ReprojectLlToUtm(double[,] llGrid, Rect llBBox, double nullValue, out double[,] utmGrid, out Rect utmBBox, double pixelSize, int utmZone, string utmNs, ProgressChangedEventHandler progressCallback = null)
        {
            var nArrX = llGrid.GetLength(1);
            var nArrY = llGrid.GetLength(0);
            var dy    = llBBox.Height/nArrX;
            var dx    = llBBox.Width/nArrY;
            // Center of the top-left source cell (minimum X plus half a cell, maximum Y minus half
            // a cell); every later source position is an offset from this point.
            var ur    = new Point(llBBox.X + dx/2, llBBox.Y + llBBox.Height - dy/2);
            if (utmZone <= 0)
            {
                // Center of the whole grid, halfway between the first and last cell centers on
                // each axis.
                var ca  = new Point(ur.X + dx*(nArrY - 1)/2, ur.Y - dy*(nArrX - 1)/2);
                utmZone = CoordsConvert.GetUtmZone(ca);
                utmNs   = ca.Y < 0 ? "S" : "N";
            }
            // When the top and bottom cell-center rows differ in latitude sign, two equator points
            // at both edge longitudes are added, so the projected box also covers the equator
            // crossing.
            bool isCrossNs    = Math.Sign(ur.Y) != Math.Sign(ur.Y - dy*(nArrX - 1));
            var  utmArrCorners = isCrossNs ? new Point[6] : new Point[4];
            utmArrCorners[0] = new Point(ur.X, ur.Y);
            utmArrCorners[1] = new Point(ur.X + dx*(nArrY - 1), ur.Y);
            utmArrCorners[2] = new Point(ur.X + dx*(nArrY - 1), ur.Y - dy*(nArrX - 1));
            utmArrCorners[3] = new Point(ur.X, ur.Y - dy*(nArrX - 1));
            if (isCrossNs)
            {
                utmArrCorners[4] = new Point(ur.X, 0);
                utmArrCorners[5] = new Point(ur.X + dx*(nArrY - 1), 0);
            }
            var utmArrPoints = CoordsConvert.ConvertArrayLlToUtm(utmArrCorners, utmZone);
            utmBBox = new Rect
            {
                X = Math.Floor(utmArrPoints.Min(c => c.X)/pixelSize)*pixelSize, 
                Y = Math.Floor(utmArrPoints.Min(c => c.Y)/pixelSize)*pixelSize,
            };
            utmBBox.Width  = Math.Ceiling(utmArrPoints.Max(c => c.X)/pixelSize)*pixelSize - utmBBox.X;
            utmBBox.Height = Math.Ceiling(utmArrPoints.Max(c => c.Y)/pixelSize)*pixelSize - utmBBox.Y;
            var   nUtmY    = Convert.ToInt32(utmBBox.Height/pixelSize);
            var   nUtmX    = Convert.ToInt32(utmBBox.Width/pixelSize);
            utmGrid = GridHelpers.InitializeGridWithValue(nUtmX, nUtmY, nullValue);
            progressCallback?.Report(0, "Reprojecting");
            var    nOutx    = utmGrid.GetLength(0);
            var    nOuty    = utmGrid.GetLength(1);
            int    progress = 0;
            double xmin     = ur.X;
            double xmax     = ur.X + (nArrY - 1)*dx;
            double ymin     = ur.Y - (nArrX - 1)*dy;
            double ymax     = ur.Y;
            for (var ix = 0; ix < nOutx; ix++)
            {
                var px = utmBBox.X + ix*pixelSize + pixelSize/2;
                for (var iy = 0; iy < nOuty; iy++)
                {
                    // Rows count down from the top, so iy 0 is the northernmost output row.
                    var py   = utmBBox.Y + utmBBox.Height - iy*pixelSize - pixelSize/2;
                    var coor = CoordsConvert.ConvertUtmToLl(new Point(px, py), utmZone + utmNs);
                    // Points outside the span of source cell centers keep nullValue.
                    if (coor.X >= xmin && coor.X <= xmax && coor.Y >= ymin && coor.Y <= ymax)
                    {
                        // Floor and ceiling of the fractional cell offset; an offset of 2.3 gives
                        // 2 and 3, and an exact cell center gives the same index twice.
                        int   n1  = (int)Math.Floor((coor.X - ur.X)/dx), n2 = (int)Math.Ceiling((coor.X - ur.X)/dx);
                        int   m1  = (int)Math.Floor((ur.Y - coor.Y)/dy), m2 = (int)Math.Ceiling((ur.Y - coor.Y)/dy);
                        var z11 = llGrid[n1, m1];
                        var z22 = llGrid[n1, m2];
                        var z33 = llGrid[n2, m2];
                        var z44 = llGrid[n2, m1];
                        // If all four neighbours are null, the cell stays nullValue. Otherwise
                        // iCount is at least 1, and the plain mean of the non-null neighbours is
                        // stored.
                        if (z11 != nullValue || z22 != nullValue || z33 != nullValue || z44 != nullValue)
                        {
                            double sum    = 0;
                            int    iCount = 0;
                            if (z11 != nullValue)
                            {
                                sum += z11;
                                iCount++;
                            }
                            if (z22 != nullValue)
                            {
                                sum += z22;
                                iCount++;
                            }
                            if (z33 != nullValue)
                            {
                                sum += z33;
                                iCount++;
                            }
                            if (z44 != nullValue)
                            {
                                sum += z44;
                                iCount++;
                            }
                            utmGrid[ix, iy] = sum/iCount;
                        }
                    }
                }
                if (progressCallback != null)
                {
                    // Integer percent of columns done; the callback fires only when this rises,
                    // and the last column reports 99 rather than 100.
                    var pr = (int)(100.0*ix/nOutx);
                    if (pr > progress)

                    {
                        progressCallback(null, new ProgressChangedEventArgs(pr, "Reprojecting"));
                        progress = pr;
                    }
                }
            }
            // Zone number followed by hemisphere letter, for example "33N".
            return utmZone + utmNs;
        }
    }
}
