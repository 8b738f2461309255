/*
 * Base for jobs that act on exactly one tile layer. It stores the layer Guid given at construction
 * and the permissions on that layer while the job runs and after it ends. Contains matches only
 * that Guid, and ContainsAnotherLayerExcept always returns false because no second layer is held.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using System.Runtime.Serialization;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	[DataContract(IsReference = true)]
	[KnownType(typeof(JobParameters))]
	public abstract class SemTileLayerJobParameters : JobParameters, ISingleAcquisitionJob
	{
		public LayerPermission RunningJobPermission { get; protected set; }
		public LayerPermission AfterJobPermission { get; protected set; }

		protected SemTileLayerJobParameters(Guid tileLayerGuid, LayerPermission runningJobDiscardedPermission, LayerPermission afterJobPermissions)
			: base()
		{
			TileLayerGuid = tileLayerGuid;
			RunningJobPermission = runningJobDiscardedPermission;
			AfterJobPermission = afterJobPermissions;
		}
		/// <summary>
		/// This public constructor grants no permission in either phase.
		/// </summary>
		public SemTileLayerJobParameters(Guid tileLayerGuid) : this(tileLayerGuid, LayerPermission.None, LayerPermission.None)
		{ }

		/// <summary>
		/// Only this Guid carries DataMember here; the two permission properties do not.
		/// </summary>
		[DataMember]
		public Guid TileLayerGuid { get; private set; }

		public bool Contains(Guid layerGuid)
		{
			return TileLayerGuid == layerGuid;
		}

		public bool ContainsAnotherLayerExcept(Guid layerGuid)
		{
			return false;
		}

		/// <summary>
		/// Read-transfer, read-process and write-data; the parameter types shown pass this value
		/// for both the running and after-job permissions.
		/// </summary>
		public static readonly LayerPermission DefaultJobPermissions = (LayerPermission.ReadTransfer | LayerPermission.ReadProcess | LayerPermission.WriteData);

	}
}
