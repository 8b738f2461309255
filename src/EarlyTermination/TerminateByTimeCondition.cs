/*
 * Decides whether a tiled acquisition job should stop early because it would run past a maximum
 * run time. Without the rectangular option it only compares elapsed time with the limit. With it,
 * each check rebuilds a map from the job's tile list that groups consecutive tiles into straight
 * runs, keyed by the tile that starts each run. It then asks whether finishing the run that starts
 * at the current tile would exceed the limit. The grouping relies on GetDirection, which
 * recognises only unit steps between neighbouring grid positions.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.EarlyTermination
{
    using global::Plugin.SEM.Interfaces;
    using global::Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public class TerminateByTimeCondition : IEarlyTerminationCondition
    {
        /// <summary>
        /// Assigned on every rectangular-mode check and read only right after that assignment, so
        /// no state carries over between calls.
        /// </summary>
        private Dictionary<Point, List<Point>> makeRectDict;
        private bool makeRectangularTs;
        private TimeSpan maxRunTime;

        public TerminateByTimeCondition(bool makeRectangularTs, TimeSpan maxRunTime)
        {
            this.makeRectangularTs = makeRectangularTs;
            this.maxRunTime = maxRunTime;
        }

        public bool ConditionMet(ITerminatableJob job)
        {
            if (this.makeRectangularTs)
            {
                // Rebuilt from the job's tile list at each check, so the map always reflects the
                // list as it is at that moment.
                makeRectDict = GenerateMakeRectTilesDictionary(job.Tiles, job.IsInitialRun);
                Point currentTeParent = new Point(job.CurrentTileCoord.X, job.CurrentTileCoord.Y);

                // this is a bit hacky: if the (current) parent is not a key in the make rect dictionary then make
                // rect has been deactivated in between so we simply skip this check; otherwise we compare the
                // remaining time with the time needed for the next make rect tile set
                if (makeRectDict != null && makeRectDict.Count > 0 && makeRectDict.ContainsKey(currentTeParent))
                {
                    int makeRectTsLength = makeRectDict[currentTeParent].Count;
                    // Each run list includes its starting tile. Example: 2.5 s per tile, a run of
                    // 4 tiles and 50 s already passed give 60 s; with a 55 s limit the condition
                    // is met.
                    if (TimeSpan.FromSeconds(job.EstimatedTimeForSingleTile * makeRectTsLength) + job.PassedRunTime
                        > this.maxRunTime)
                    {
                        return true;
                    }
                }
            }
            else
            {
                // Met only once elapsed time strictly exceeds the limit; elapsed time equal to the
                // limit does not terminate.
                if (job.PassedRunTime > this.maxRunTime)
                {
                    return true;
                }
            }

            // Also reached in rectangular mode when the current tile starts no run in the map, so
            // the check passes silently.
            return false;
        }

        /// <summary>
        /// Create a dictionary for parent to tiles that need to be added to that parent to form a rectangular tile set
        /// </summary>
        public Dictionary<Point, List<Point>> GenerateMakeRectTilesDictionary(List<Point> tilesList, bool isInitialRun = false)
        {
            Dictionary<Point, List<Point>> result = new Dictionary<Point, List<Point>>();
    
            int i = 0;
            // An empty list throws ArgumentOutOfRangeException here. The first tile always becomes
            // the first key, and every key's list starts with the key itself.
            Point currentParent = tilesList[0];
    
            while (i < tilesList.Count)
            {
                Point currentPoint = tilesList[i];
    
                if (!result.ContainsKey(currentParent))
                {
                    result.Add(currentParent, new List<Point>() { currentParent });
                }
                else
                {
                    // Compares the step into the current tile with the step out of it; the tile
                    // extends the run only while both steps point the same way.
                    var currentParentAlreadyAssigned = result[currentParent].Last();
                    if (i < tilesList.Count - 1)
                    {
                        var nextPoint = tilesList[i + 1];
                        Direction directionCurrentNext = GetDirection(currentParentAlreadyAssigned, currentPoint);
                        Direction directionNextNext = GetDirection(currentPoint, nextPoint);
        
                        // Only the first comparison can take this branch. If that step is to the
                        // right, the current tile joins the first run and the next tile is forced
                        // to start a new key. The continue skips the increment at the loop end, so
                        // i advances by exactly one and the next tile is handled by the
                        // key-creation branch.
                        if (isInitialRun)
                        {
                            isInitialRun = false;
                            if (directionCurrentNext == Direction.Right)
                            {
                                result[currentParent].Add(currentPoint);
                                currentParent = nextPoint;
                                i++;
                                continue;
                            }
                        }
                        
                        // Example: tiles (0,0),(1,0),(2,0),(2,1) give (0,0)->[(0,0),(1,0)] and
                        // (2,0)->[(2,0),(2,1)], because at (2,0) the step changes from Right to
                        // Down. A tile is also kept in the run when only the step after it is
                        // Unknown.
                        if (directionCurrentNext == directionNextNext && directionNextNext != Direction.Unknown
                            || (directionCurrentNext != Direction.Unknown && directionNextNext == Direction.Unknown))
                        {
                            result[currentParent].Add(currentPoint);
                        }
                        else
                        {
                            // A position that is already a key keeps its earlier list instead of
                            // being reset.
                            if (!result.ContainsKey(currentPoint))
                            {
                                result.Add(currentPoint, new List<Point> { currentPoint });
                            }
                            currentParent = currentPoint;
                        }
                    }
                    else
                    {
                        // The last tile has no successor to compare with, so it always joins the
                        // current run.
                        result[currentParent].Add(currentPoint);
                    }
                }
                i++;
            }
            
            return result;
        }
        
        /// <summary>
        /// Y grows downward, so (0,1) is Down. Any step other than the four unit steps, including
        /// diagonals and jumps, yields Unknown.
        /// </summary>
        private Direction GetDirection(Point currentPoint, Point nextPoint)
        {
            var vector = nextPoint - currentPoint;
            Point v = new Point(vector.X, vector.Y);
            Direction result = Direction.Unknown;
            if (v == new Point(0, 1))
            {
                result = Direction.Down;
            }
    
            if (v == new Point(1, 0))
            {
                result = Direction.Right;
            }
    
            if (v == new Point(-1, 0))
            {
                result = Direction.Left;
            }
            if (v == new Point(0, -1))
            {
                result = Direction.Up;
            }
    
            return result;
        }
        
        private enum Direction
        {
            Left,
            Right,
            Up,
            Down,
            Unknown,
        }
    }
}
