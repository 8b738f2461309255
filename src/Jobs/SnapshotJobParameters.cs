/*
 * Parameters for a single snapshot that uses the microscope: quad, acquisition and optical
 * settings, beam, cut index, an optional stage position and a field of view. It also gives an
 * estimate of the data space the image needs.
 */
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Rendario.Common.Metadata;
using Maps.Plugin.SEM.API;
using Maps.Plugins.DataTypes;
using System.Threading;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	public class SnapshotJobParameters : JobParameters, ISnapshotJob
	{
		public SnapshotJobParameters()
		{
			DisplayName = "Snapshot Job";
			UsesMicroscope = true;
		}
		public Quad Quad { get; set; }
		public AqSetting AcquisitionSettings { get; set; }
		public AbsoluteOpticalSettings OpticalSettings { get; set; }
		public BeamType BeamType { get; set; }

		public int CutIndex { get; set; }
		public Position? Position { get; set; }
		public FovRectangle Fov { get; set; }

		/// <summary>
		/// The middle value is bit depth times width times height divided by 8, computed in long
		/// after casting the bit depth; for example 16 bits at 1024 by 768 gives 16*1024*768/8 =
		/// 1,572,864. The method awaits nothing, so it finishes synchronously.
		/// </summary>
		public override async Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken)
		{
			return
				new DataSize(
					0,
					(long)AcquisitionSettings.BitDepth *
					AcquisitionSettings.Resolution.X *
					AcquisitionSettings.Resolution.Y / 8,
					0);
		}
	}
}
