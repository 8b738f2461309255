using System;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.JobsParameters;
using Rendario.Common.Metadata;
using Maps.Common.PerseusBase;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Impl;
using Maps.Plugins.Data.Job;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Rendario.Applications.Perseus.Base.Types;
using System.Timers;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.AligningEnergies;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Infrastructure;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Aligning.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.AligningEnergies.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces.Json;
using Newtonsoft.Json;
using Maps.Common.Extensions;
using Maps.LoggingService;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using MAts.Plugin.SEM.MEA.DataHandlers.DataStructures;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	[DataContract(IsReference = true)]
	[KnownType(typeof(JobBase))]
	public abstract class JobParameters : JobBase, ISemJobParameters, IJob
	{
		public event EventHandler DisplayNameChanged;
		
		protected void OnDisplayNameChanged()
		{
			DisplayNameChanged?.Invoke(this, EventArgs.Empty);
		}

		public JobParameters()
		{
			DisplayName = "Unknown Job";
		}
	}
}
