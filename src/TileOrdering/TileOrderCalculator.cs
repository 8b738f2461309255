/*
 * Turns a grid size and an AcquisitionOrder into a list of tile indices, each a Point whose X is
 * the column and Y the row, counted from zero. OrderTiles hands the work to one of four private
 * builders. Raster and serpentine walk the rows in increasing order. The two spiral builders walk
 * rings of the grid and use List.Contains to drop tiles already placed. The class has no fields,
 * so each call builds a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.TileOrdering
{
    /// <summary>
    /// Calculates the orders in which tiles are acquired.
    /// </summary>
    public class TileOrderCalculator
    {
        /// <summary>
        /// Calculates the order of tiles to be acquired.
        /// </summary>
        /// <param name="nTilesInX">Number of tiles in x direction.</param>
        /// <param name="nTilesInY">Number of tiles in y direction.</param>
        /// <param name="acquisitionOrder">Indicates the order of the tiles to be acquired.</param>
        /// <returns>The indices of tiles to be acquired.</returns>
        public List<Point> OrderTiles(int nTilesInX, int nTilesInY, AcquisitionOrder acquisitionOrder)
        {
            // Any enum value without a case here, including an undefined cast value, reaches the
            // default branch and throws instead of returning a list.
            switch (acquisitionOrder)
            {
                case AcquisitionOrder.SpiralInward:
                    return AddTilesInSpiralInOrder(nTilesInX, nTilesInY);

                case AcquisitionOrder.SpiralOutward:
                    return AddTilesInSpiralOutOrder(nTilesInX, nTilesInY);

                case AcquisitionOrder.Serpentine:
                    return AddTilesInSerpentineOrder(nTilesInX, nTilesInY);

                case AcquisitionOrder.Raster:
                    return AddTilesInRasterOrder(nTilesInX, nTilesInY);
                default:
                    throw new NotImplementedException($"Implementation for acquisition order {acquisitionOrder} is missing.");
            }
        }

        /// <summary>
        /// Row-major walk with each row read left to right, so a 2 x 2 grid gives (0,0), (1,0),
        /// (0,1), (1,1); zero or negative counts give an empty list.
        /// </summary>
        private List<Point> AddTilesInRasterOrder(int nTilesInX, int nTilesInY)
        {
            var indices = new List<Point>();
            for (int i = 0; i < nTilesInY; i++)
            {
                for (int j = 0; j < nTilesInX; j++)
                {
                    indices.Add(new Point(j, i));
                }
            }

            return indices;
        }

        private List<Point> AddTilesInSerpentineOrder(int nTilesInX, int nTilesInY)
        {
            var indices = new List<Point>();
            for (int i = 0; i < nTilesInY; i++)
            {
                for (int j = 0; j < nTilesInX; j++)
                {
                    int index = j;
                    // Odd rows mirror the column, so with 3 columns row 1 visits 2, 1, 0 and the
                    // next row starts from column 0, where this one ended.
                    int modulus = i % 2;
                    if (modulus == 1)
                    {
                        index = (nTilesInX - 1) - j;
                    }
                    indices.Add(new Point(index, i));
                }
            }

            return indices;
        }

        /// <summary>
        /// Peels the grid ring by ring from the outside in, then shrinks all four bounds; a 3 x 3
        /// grid gives (0,0), (1,0), (2,0), (2,1), (2,2), (1,2), (0,2), (0,1), (1,1).
        /// </summary>
        private List<Point> AddTilesInSpiralInOrder(int nColumns, int nRows)
        { 
            var indices = new List<Point>();
            int startRow = 0;
            int endRow = nRows - 1;
            int startColumn = 0;
            int endColumn = nColumns - 1;
            while (startRow <= endRow && startColumn <= endColumn)
            {
                // Print top row
                for (int i = startColumn; i <= endColumn; i++)
                {
                    indices.Add(new Point(i, startRow));
                }

                // Print right column
                for (int i = startRow + 1; i < endRow; i++)
                {
                    indices.Add(new Point(endColumn, i));
                }

                // Print bottom row
                for (int i = endColumn; i > startColumn; i--)
                {
                    Point tile = new Point(i, endRow);
                    // When a ring is a single row, this walk retraces the top row, and the check
                    // stops those tiles from appearing twice.
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }

                // Print left column
                for (int i = endRow; i > startRow; i--)
                {
                    Point tile = new Point(startColumn, i);
                    // In a single-column ring the right-column loop already added the inner tiles,
                    // so only the bottom tile is new here.
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }

                startRow++;
                endRow--;
                startColumn++;
                endColumn--;
            }

            return indices;
        }

        /// <summary>
        /// Starts at the centre tile and moves right, down, left and up, with the side length
        /// growing by one after each pair of sides, until the list holds rows times columns tiles.
        /// </summary>
        private List<Point> AddTilesInSpiralOutOrder(int nColumns, int nRows)
        {
            int xstart = 0;
            int ystart = 0;
            int xEnd = nColumns;
            int yEnd = nRows;
            var indices = new List<Point>();
            
            int xcurrent = 1;
            int ycurrent;

            // Both branches equal (n - 1) / 2 in integer division, so an even count picks the
            // lower middle index: 4 columns start at column 1, and 5 start at column 2.
            if (nColumns % 2 == 0)
            {
                xcurrent = nColumns / 2 - 1;
            }
            else
            {
                xcurrent = (int)Math.Floor((double)nColumns / 2);
            }

            if (nRows % 2 == 0)
            {
                ycurrent = nRows / 2 - 1 ;
            }
            else
            {
                ycurrent = (int)Math.Floor((double)nRows / 2);
            }

            indices.Add(new Point(xcurrent, ycurrent));
            // For 3 x 3 the order is (1,1), (2,1), (2,2), (1,2), (0,2), (0,1), (0,0), (1,0),
            // (2,0).
            int sideLength = 1;

            // All four sides run before the count is checked again, so a final pass may only
            // revisit tiles, and Contains filters those out.
            while (indices.Count < (nRows * nColumns))
            {
                for (int i = 0; i < sideLength; i++)
                {
                    // xEnd is exclusive, so a step that would pass the last column ends this side,
                    // and the next side starts from the edge.
                    if (xcurrent + 1 == xEnd)
                    {
                        break;
                    }
                    xcurrent += 1;

                    Point tile = new Point(xcurrent, ycurrent);
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }
                for (int i = 0; i < sideLength; i++)
                {
                    if (ycurrent + 1 == yEnd)
                    {
                        break;
                    }
                    ycurrent += 1;
                    Point tile = new Point(xcurrent, ycurrent);
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }

                sideLength += 1;

                for (int i = 0; i < sideLength; i++)
                {
                    if (xcurrent - 1 < xstart)
                    {
                        break;
                    }
                    xcurrent -= 1;
                    Point tile = new Point(xcurrent, ycurrent);
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }

                for (int i = 0; i < sideLength; i++)
                {
                    if (ycurrent - 1 < ystart)
                    {
                        break;
                    }
                    ycurrent -= 1;
                    Point tile = new Point(xcurrent, ycurrent);
                    if (!indices.Contains(tile))
                        indices.Add(tile);
                }

                sideLength += 1;
            }
            return indices;
        }
    }
}
