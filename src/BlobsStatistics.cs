/*
 * Summarises a dictionary of blobs by taking each blob's size as its point count divided by the
 * image area. In one pass it records the blob count, the sum, the smallest and largest size, the
 * average, and the blob with the largest size. Instances come only from the static factory.
 */
using Common.SimpleImageProcessing;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    internal class BlobsStatistics
    {
        /// <summary>
        /// Private, so the factory is the only way to get an instance; an empty dictionary leaves
        /// these zeros and a null MaximalBlob.
        /// </summary>
        private BlobsStatistics()
        {
            MaximalBlob = null;
            Max_BlobSize = 0;
            Min_BlobSize = 0;
            Avg_BlobSize = 0;
            NumberOfBlobs = 0;
        }

        public Blob MaximalBlob { get; set; }
        public double Avg_BlobSize { get; set; }
        public double Max_BlobSize { get; set; }
        public double Min_BlobSize { get; set; }
        public double Sum_BlobSize { get; set; }
        public int NumberOfBlobs { get; set; }

        public static BlobsStatistics CreateBlobsStatistics(Dictionary<int, Blob> blobs, int Width, int Height)
        {
            var blobsStat = new BlobsStatistics();
            blobsStat.NumberOfBlobs = blobs.Count;
            double total = Width * Height;
            double totalBlobSizes = 0.0;

            int count = 0;
            foreach (Blob blob in blobs.Values)
            {
                count++;
                // Size is a fraction of the image: 250 points in a 100 by 100 image gives 0.025.
                double blobSize = blob.Points.Count / total;
                totalBlobSizes += blobSize;
                // The first blob seeds both maximum and minimum, so later comparisons start from a
                // real value.
                if (count == 1)
                {
                    blobsStat.MaximalBlob = blob;
                    blobsStat.Max_BlobSize = blobSize;
                    blobsStat.Min_BlobSize = blobSize;
                }
                else
                {
                    // The comparison is strict, so the earliest of several equally large blobs
                    // stays MaximalBlob.
                    if (blobSize > blobsStat.Max_BlobSize)
                    {
                        blobsStat.MaximalBlob = blob;
                        blobsStat.Max_BlobSize = blobSize;
                    }

                    if (blobSize < blobsStat.Min_BlobSize)
                    {
                        blobsStat.Min_BlobSize = blobSize;
                    }
                }
            }
            blobsStat.Sum_BlobSize = totalBlobSizes;
            // With an empty dictionary the average stays zero instead of dividing by zero.
            if (blobsStat.NumberOfBlobs != 0)
            {
                blobsStat.Avg_BlobSize = totalBlobSizes / blobsStat.NumberOfBlobs;
            }

            return blobsStat;
        }
    }
}
