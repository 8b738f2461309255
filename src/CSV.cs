/*
 * Collects the latest stabilization values for one acquisition in shared static fields and appends
 * them as one comma-separated row to stabilization.csv. Callers record values through the Log
 * methods in any order, and each call overwrites the previous value. They then call WriteLine to
 * write a row, which needs SetPath to have run first so the file location is known. WriteLine does
 * not reset the fields, so values not logged again since the last row are written unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;


namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class CSV
    {
        private static string delimiter = ",";
        private static DateTime acquisitionStart;
        private static DateTime acquisitionEnd;
        private static DoublePair shift;
        private static StageXYPosition stagePosition;
        private static string path;
        private static Pair<double> beamShift;

        public static void LogAcquisitionStart(DateTime date)
        {
            acquisitionStart = date;
        }

        public static void LogAcquisitionEnd(DateTime date)
        {
            acquisitionEnd = date;
        }

        public static void LogDrift(DoublePair shiftInReal)
        {
            shift = shiftInReal;
        }
        public static void LogActualPosition(StageXYPosition stageXYPosition)
        {
            stagePosition = stageXYPosition;
        }

        internal static void LogBeamShift(Pair<double> value)
        {
            beamShift = value;
        }

        public static void WriteLine()
        {
            // Opening with append set to true creates the file if absent and otherwise adds to its
            // end. No header row is ever written, so column meaning comes only from the write
            // order below.
            using (StreamWriter file = new StreamWriter(path, true))
            {
                // Times keep only the time of day to the millisecond, for example 14:03:07.250, so
                // rows carry no date.
                file.Write(acquisitionStart.ToString("HH:mm:ss.fff"));
                file.Write(delimiter);
                file.Write(acquisitionEnd.ToString("HH:mm:ss.fff"));
                file.Write(delimiter);
                // Invariant culture forces a period as the decimal separator; a culture that uses
                // a comma would split one number across two columns.
                file.Write(shift.X.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);
                file.Write(shift.Y.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);

                file.Write(stagePosition.X.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);
                file.Write(stagePosition.Y.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);

                file.Write(beamShift.X.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);
                file.Write(beamShift.Y.ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);

                // The last two columns are stage position minus beam shift per axis, e.g. stage X
                // 0.002 and beam shift X 0.0005 give 0.0015.
                file.Write((stagePosition.X - beamShift.X).ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);
                file.Write((stagePosition.Y - beamShift.Y).ToString(CultureInfo.InvariantCulture));
                file.Write(delimiter);

                file.WriteLine();
            }
        }

        public static void SetPath(string tilesetPath)
        {
            path = Path.Combine(tilesetPath, "stabilization.csv");
        }
    }
}
